using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RalroTra.Tests {
	public class VisaTests {
		[Fact]
		public void FindsTheInstrumentsThatAnswerWithTheirAddresses() {
			int scopeA = Scopes.Port("Stand-in,Scope A,1,1.0");
			int scopeB = Scopes.Port("Stand-in,Scope B,2,1.0");
			string list = Path.Combine(Scopes.TempDir(), "instruments.txt");
			File.WriteAllLines(list, new[] {
				"TCPIP0::scope-a::inst0::INSTR ScopeA 127.0.0.1:" + scopeA,
				"GPIB0::7::INSTR ScopeB 127.0.0.1:" + scopeB,
				"USB0::0x0957::0x1790::MY1234::INSTR ScopeAUsb 127.0.0.1:" + scopeA,
				"ASRL1::INSTR ScopeBSerial 127.0.0.1:" + scopeB,
				"TCPIP0::scope-c::inst0::INSTR Absent 127.0.0.1:" + Scopes.UnusedPort(),
				"TCPIP0::scope-a::5025::SOCKET NotAnInstr 127.0.0.1:" + scopeA,
			});
			Environment.SetEnvironmentVariable("VISA_INSTRUMENTS", list);
			try {
				List<Visa.ExternalDeviceInfo> found = Visa.FindConnectedDevices();
				Assert.Equal(new[] {
					"Stand-in,Scope A,1,1.0\n|TCPIP0::scope-a::inst0::INSTR|ScopeA|lan[scope-a]:inst0",
					"Stand-in,Scope B,2,1.0\n|GPIB0::7::INSTR|ScopeB|gpib0,7",
					"Stand-in,Scope A,1,1.0\n|USB0::0x0957::0x1790::MY1234::INSTR|ScopeAUsb|usb0[0x0957::0x1790::MY1234::INSTR]",
					"Stand-in,Scope B,2,1.0\n|ASRL1::INSTR|ScopeBSerial|com1,488",
				}, found.ConvertAll(i => i.IDN + "|" + i.VisaAddress + "|" + i.VisaAlias + "|" + i.SiclAddress));
			} finally {
				Environment.SetEnvironmentVariable("VISA_INSTRUMENTS", null);
			}
		}
	}
}
