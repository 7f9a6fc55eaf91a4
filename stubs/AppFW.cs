/*
 * Stand-in for the application framework that the library imports (its Basics, Remote,
 * Remote.Advanced and Remote.Exceptions namespaces): only the types and members that the library
 * uses. The internal settings are plain values that a caller sets.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Agilent.Infiniium.AppFW.Basics {
	public class InternalSettingsMgr {
		public static readonly InternalSettingsMgr I = new InternalSettingsMgr();

		public bool NoScope { get; set; }
		public bool AnalyzeTimeouts { get; set; }
		public int TraceTestStepFlow { get; set; }

		/// <summary>The settings in force, one pair each.</summary>
		public List<NameValuePair> ActiveSettings {
			get {
				List<NameValuePair> settings = new List<NameValuePair>();
				if (NoScope) {
					settings.Add(new NameValuePair("NoScope", NoScope.ToString()));
				}
				if (AnalyzeTimeouts) {
					settings.Add(new NameValuePair("AnalyzeTimeouts", AnalyzeTimeouts.ToString()));
				}
				if (TraceTestStepFlow != 0) {
					settings.Add(new NameValuePair("TraceTestStepFlow", TraceTestStepFlow.ToString()));
				}
				return settings;
			}
		}

		public class NameValuePair {
			public NameValuePair(string name, string value) {
				Name = name;
				Value = value;
			}
			public string Name { get; private set; }
			public string Value { get; private set; }
		}
	}
}

namespace Agilent.Infiniium.AppFW.Remote {
	public class MessageEventArgs : EventArgs {
		public string Message { get; set; }
		public string Caption { get; set; }
		public MessageBoxButtons Buttons { get; set; }
		public MessageBoxIcon Icon { get; set; }
		public MessageBoxDefaultButton DefaultButton { get; set; }
		public DialogResult Response { get; set; }
		public string Data { get; set; }
		public bool DataRequired { get; set; }
		public string Url { get; set; }
	}

	public class RemoteAteEventArgs : EventArgs {
		/// <summary>Filled by the client during the call, e.g. with its location.</summary>
		public string MessageFromClient { get; set; }
	}

	public class TestListChangedEventArgs : EventArgs {
	}
}

namespace Agilent.Infiniium.AppFW.Remote.Advanced {
	public class RemoteAteUtilities {
		/// <summary>Returns this machine's "hostname: IP address".</summary>
		public static string GetIPAddress() {
			string host = Dns.GetHostName();
			IPAddress address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
			return host + ": " + address;
		}
	}
}

namespace Agilent.Infiniium.AppFW.Remote.Exceptions {
	public class ClientCallbackErrorException : Exception {
		public ClientCallbackErrorException(string message) : base(message) { }
	}

	public class UserMessageResponseErrorException : Exception {
		public UserMessageResponseErrorException(string message) : base(message) { }
	}

	public class TestCancelledException : Exception {
		public TestCancelledException(string message) : base(message) { }
	}
}
