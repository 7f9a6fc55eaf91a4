/*
 * Writes an instrument list of VISA addresses, aliases and local endpoints, points
 * VISA_INSTRUMENTS at it, and checks what Visa.FindConnectedDevices returns. Only INSTR entries
 * whose endpoint answers should come back, in file order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace RalroTra.Tests {
	public class VisaTests {
		[Fact]
		public void FindsTheInstrumentsThatAnswerWithTheirAddresses() {
			// Different identification strings show which listener each entry reached; the USB and
			// serial entries reuse these ports.
			int scopeA = Scopes.Port("Stand-in,Scope A,1,1.0");
			int scopeB = Scopes.Port("Stand-in,Scope B,2,1.0");
			// Port 0 lets the system pick a free port, read back from LocalEndpoint.
			TcpListener hangsUp = new TcpListener(IPAddress.Loopback, 0);
			hangsUp.Start();
			string list = Path.Combine(Scopes.TempDir(), "instruments.txt");
			File.WriteAllLines(list, new[] {
				"TCPIP0::scope-a::inst0::INSTR ScopeA 127.0.0.1:" + scopeA,
				"GPIB0::7::INSTR ScopeB 127.0.0.1:" + scopeB,
				"USB0::0x0957::0x1790::MY1234::INSTR ScopeAUsb 127.0.0.1:" + scopeA,
				"ASRL1::INSTR ScopeBSerial 127.0.0.1:" + scopeB,
				"TCPIP0::scope-c::inst0::INSTR Absent 127.0.0.1:" + Scopes.UnusedPort(),
				"TCPIP0::scope-a::5025::SOCKET NotAnInstr 127.0.0.1:" + scopeA,
				"TCPIP0::scope-d::inst0::INSTR HangsUp 127.0.0.1:" + ((IPEndPoint)hangsUp.LocalEndpoint).Port,
			});
			// a device that opens but hangs up without an answer
			bool sessionClosed = false;
			Thread device = new Thread(() => {
				using (Socket socket = hangsUp.AcceptSocket()) {
					// The client sees end-of-stream at once, while the loop below waits for it to
					// close.
					socket.Shutdown(SocketShutdown.Send);
					socket.ReceiveTimeout = 5000;
					while (socket.Receive(new byte[100]) > 0) {
					}
					// Reached when Receive returns 0, after the searched session closes.
					sessionClosed = true;
				}
			}) { IsBackground = true };
			device.Start();
			Environment.SetEnvironmentVariable("VISA_INSTRUMENTS", list);
			try {
				List<Visa.ExternalDeviceInfo> found = Visa.FindConnectedDevices();
				// The absent, SOCKET and hang-up entries must not appear.
				Assert.Equal(new[] {
					"Stand-in,Scope A,1,1.0\n|TCPIP0::scope-a::inst0::INSTR|ScopeA|lan[scope-a]:inst0",
					"Stand-in,Scope B,2,1.0\n|GPIB0::7::INSTR|ScopeB|gpib0,7",
					"Stand-in,Scope A,1,1.0\n|USB0::0x0957::0x1790::MY1234::INSTR|ScopeAUsb|usb0[0x0957::0x1790::MY1234::INSTR]",
					"Stand-in,Scope B,2,1.0\n|ASRL1::INSTR|ScopeBSerial|com1,488",
				}, found.ConvertAll(i => i.IDN + "|" + i.VisaAddress + "|" + i.VisaAlias + "|" + i.SiclAddress));
				Assert.True(device.Join(10000) && sessionClosed);

				// no instrument at all
				File.WriteAllLines(list, new[] { "TCPIP0::scope-a::5025::SOCKET NotAnInstr 127.0.0.1:" + scopeA });
				// A list with only a SOCKET entry gives an empty result.
				Assert.Empty(Visa.FindConnectedDevices());
			} finally {
				// Cleared so later code does not read this list.
				Environment.SetEnvironmentVariable("VISA_INSTRUMENTS", null);
			}
		}
	}
}
