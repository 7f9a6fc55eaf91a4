/*
 * Lists the instruments that the VISA resource manager finds, asking each one for its identity and
 * reporting its VISA address, its alias and an equivalent SICL-style address. Instruments that
 * fail to open or to answer are left out of the list without error.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ivi.Visa.Interop;

namespace RalroTra {
	public class Visa {
		private const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);

		public struct ExternalDeviceInfo {
			public string IDN;
			public string SiclAddress;
			public string VisaAddress;
			public string VisaAlias;
		}

		public static List<ExternalDeviceInfo> FindConnectedDevices() {
			ResourceManager resourceManager = new ResourceManager();
			// The pattern asks for every INSTR-class resource on all interfaces; VISA reports a
			// search that finds none as an error.
			string[] resourceStrings = new string[0];
			try {
				resourceStrings = resourceManager.FindRsrc("?*INSTR");
			} catch (COMException ex) when (ex.ErrorCode == VI_ERROR_RSRC_NFOUND) {}
			List<ExternalDeviceInfo> rval = new List<ExternalDeviceInfo>();

			foreach (string resource in resourceStrings) {
				IVisaSession hDevice = null;
				try {
					// Each device gets up to 10000 ms to open; any exception up to the identity
					// read skips that device.
					hDevice = resourceManager.Open(resource, AccessMode.NO_LOCK, 10000, null);
					FormattedIO488 ioDevice = new FormattedIO488();
					ioDevice.IO = (IMessage)hDevice;
					ioDevice.WriteString("*IDN?", true);

					ExternalDeviceInfo info;
					info.IDN = ioDevice.ReadString();
					info.VisaAddress = resource;
					info.VisaAlias = mGetVisaAlias(resourceManager, resource);
					info.SiclAddress = ConvertVisaResourceToSicl(resource);
					rval.Add(info);
				} catch {
				} finally {
					if (hDevice != null) {
						hDevice.Close();
					}
				}
			}
			return rval;
		}

		private static string mGetVisaAlias(IResourceManager3 resourceManager, string visaAddress) {
			short interfaceNumber = 0;
			short resourceClass = 0;
			string expandedUnaliasedName = String.Empty;
			string aliasIfExists = String.Empty;
			string expandedAliasIfExists = String.Empty;
			resourceManager.ParseRsrcEx(visaAddress, ref interfaceNumber, ref resourceClass, ref expandedUnaliasedName, ref aliasIfExists, ref expandedAliasIfExists);
			return expandedAliasIfExists;
		}

		/// <summary>
		/// Rewrites the known prefixes and returns other strings unchanged: ASRL1::INSTR becomes
		/// com1,488, GPIB0::7::INSTR becomes gpib0,7, TCPIP0::host::inst0::INSTR becomes
		/// lan[host]:inst0, and USB0::a::b::c::INSTR becomes usb0[a::b::c::INSTR].
		/// </summary>
		private static string ConvertVisaResourceToSicl(string visaResource) {
			string rval = visaResource;
			string[] splitUpVisaString = visaResource.Split(new string[] { "::" }, StringSplitOptions.None);

			if (visaResource.StartsWith("ASRL")) {
				rval = string.Format("com{0},488", splitUpVisaString[0].Substring(4, splitUpVisaString[0].Length - 4));
			} else if (visaResource.StartsWith("GPIB")) {
				rval = string.Format("{0},{1}", splitUpVisaString[0].ToLower(), splitUpVisaString[1]);
			} else if (visaResource.StartsWith("TCPIP")) {
				rval = string.Format("lan[{0}]:{1}", splitUpVisaString[1], splitUpVisaString[2]);
			} else if (visaResource.StartsWith("USB")) {
				rval = string.Format("{0}[{1}::{2}::{3}::{4}]", splitUpVisaString[0].ToLower(), splitUpVisaString[1],
					splitUpVisaString[2], splitUpVisaString[3], splitUpVisaString[4]);
			}
			return rval;
		}
	}
}
