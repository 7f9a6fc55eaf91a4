/*
 * Tracks whether the app is under remote control and holds the static callback delegates that a
 * remote client registers, keeping callbacks to a single client. Reading a callback property, or
 * setting one to non-null, first calls every registered validation callback. If any client is
 * unreachable, all callbacks are cleared. If more clients remain than allowed,
 * ClientCallbackErrorException is thrown. MakeLocationInfoString builds the text for that error
 * from the server address and from what each client reports.
 */
using System;
using System.Collections.Generic;
using Agilent.Infiniium.AppFW.Remote.Advanced;
using Agilent.Infiniium.AppFW.Remote;
using Agilent.Infiniium.AppFW.Remote.Exceptions;
using System.Runtime.Remoting;

namespace RalroTra {
	public class RemoteAppUtils {
		#region Message Boxes/Remote Handling

		/// <summary>
		/// A nesting count, not a flag: each true adds one and each false removes one, so two
		/// remote sessions stay remote until both end; a false at zero is reported instead of going
		/// negative.
		/// </summary>
		private static int sIsRemote = 0;
		public static bool IsRemote {
			get {
				return sIsRemote > 0;
			}
			set {
				if (value) {
					sIsRemote++;
				} else if (sIsRemote > 0) {
					sIsRemote--;
				} else {
					UserMsg.Tell("Attempted to set sIsRemote < 0", UserMsg.EMsgType.Event);
				}
			}
		}

		// Callback set up
		public static EventHandler<RemoteAteEventArgs> ValidateClientsEventHandlers {
			get {
				return sValidateClientsEventHandlers;
			}
			set {
				// Checked with a limit of 0 before the new value is stored, so registering while
				// any reachable client is already attached throws; the other properties allow one
				// client.
				if (value != null) {
					CheckForClientsWithCallbacks(0);
				}

				sValidateClientsEventHandlers = value;
			}
		}
		public static EventHandler<MessageEventArgs> AppMessageEventHandlers {
			get {
				// Even a read runs the check, so raising an event through this property can throw
				// when more than one reachable client is registered.
				CheckForClientsWithCallbacks();
				return sAppMessageEventHandlers;
			}
			set {
				if (value != null) {
					CheckForClientsWithCallbacks();
				}

				sAppMessageEventHandlers = value;
			}
		}

		public static EventHandler<TestListChangedEventArgs> TestListChangedEventHandlers {
			get {
				CheckForClientsWithCallbacks();
				return sTestListChangedEventHandlers;
			}
			set {
				if (value != null) {
					CheckForClientsWithCallbacks();
				}

				sTestListChangedEventHandlers = value;
			}
		}

		public static EventHandler<RemoteAteEventArgs> PingEventHandlers {
			get {
				CheckForClientsWithCallbacks();
				return sPingEventHandlers;
			}
			set {
				if (value != null) {
					CheckForClientsWithCallbacks();
				}

				sPingEventHandlers = value;
			}
		}

		public static EventHandler<RemoteAteEventArgs> RunStoppingEventHandlers {
			get {
				CheckForClientsWithCallbacks();
				return sRunStoppingEventHandlers;
			}
			set {
				if (value != null) {
					CheckForClientsWithCallbacks();
				}

				sRunStoppingEventHandlers = value;
			}
		}

		public static EventHandler<RemoteAteEventArgs> AppClosingEventHandlers {
			get {
				CheckForClientsWithCallbacks();
				return sAppClosingEventHandlers;
			}
			set {
				if (value != null) {
					CheckForClientsWithCallbacks();
				}

				sAppClosingEventHandlers = value;
			}
		}

		private static EventHandler<RemoteAteEventArgs> sValidateClientsEventHandlers = null;
		private static EventHandler<RemoteAteEventArgs> sPingEventHandlers = null;
		private static EventHandler<MessageEventArgs> sAppMessageEventHandlers = null;
		private static EventHandler<TestListChangedEventArgs> sTestListChangedEventHandlers = null;
		private static EventHandler<RemoteAteEventArgs> sRunStoppingEventHandlers = null;
		private static EventHandler<RemoteAteEventArgs> sAppClosingEventHandlers = null;

		public static void AssertLocal() {
			if (IsRemote) {
				throw new InvalidOperationException("This action is not allowed while the application is under remote control.");
			}
		}

		/// <summary>
		/// Builds a server heading, the server address, a blank line and a client heading, then one
		/// line per client from GetClientLocationInfo.
		/// </summary>
		public static string MakeLocationInfoString() {
			string rval = String.Format("{0}\n{1}\n\n{2}", "Server (Hostname: IP address)",
				RemoteAteUtilities.GetIPAddress(),  // server
				"Client (Hostname: IP address)");  // client
			
			foreach (string location in GetClientLocationInfo()) {
				rval += "\n" + location;
			}
			return rval;
		}

		public static void CheckForClientsWithCallbacks() {
			CheckForClientsWithCallbacks(1);
		}

		private static void RemoveUnreachableClients() {
			// test the ability to reach a client so we can remove it if
			// it is no longer around.  The likely case for this is that there
			// was a strange shutdown of the client, which of course should never
			// happen.
			foreach (Delegate del in ValidateClientsEventHandlers.GetInvocationList()) {
				EventHandler<RemoteAteEventArgs> eventHandler = (EventHandler<RemoteAteEventArgs>)del;
				try {
					eventHandler(null, new RemoteAteEventArgs());
				} catch (RemotingException) {
					NukeDeadClientCallbacks();
				} catch (System.Net.Sockets.SocketException) {
					NukeDeadClientCallbacks();
				}
			}
		}

		private static void NukeDeadClientCallbacks() {
			sValidateClientsEventHandlers = null;
			sPingEventHandlers = null;
			sAppMessageEventHandlers = null;
			sTestListChangedEventHandlers = null;
			sRunStoppingEventHandlers = null;
			sAppClosingEventHandlers = null;
		}

		private static List<string> GetClientLocationInfo() {
			List<string> locations = new List<string>();
			// Each client fills MessageFromClient during the call; a client that fails adds no
			// entry and clears only the validation callbacks.
			foreach (Delegate validateClientDelegate in ValidateClientsEventHandlers.GetInvocationList()) {
				EventHandler<RemoteAteEventArgs> eventHandler = (EventHandler<RemoteAteEventArgs>)validateClientDelegate;
				try {
					RemoteAteEventArgs ea = new RemoteAteEventArgs();
					eventHandler(null, ea);
					locations.Add(ea.MessageFromClient);
				} catch (RemotingException) {
					sValidateClientsEventHandlers = null;
				} catch (System.Net.Sockets.SocketException) {
					sValidateClientsEventHandlers = null;
				}
			}
			return locations;
		}

		private static string MakeMultipleClientMessage() {
			string rval = "Multiple clients have enabled server->client callback capability. Please disable this setting on all other clients before continuing." + "\n\n" + MakeLocationInfoString();
			return rval;
		}

		private static void CheckForClientsWithCallbacks(int maxNumClients) {
			// Unreachable clients are dropped first so a dead client does not count toward the
			// limit; after that, more than maxNumClients throws with the location text that lists
			// each client.
			if (ValidateClientsEventHandlers != null) {
				RemoveUnreachableClients();
			}

			// only one person should have attached a client callback
			if (ValidateClientsEventHandlers != null && ValidateClientsEventHandlers.GetInvocationList().Length > maxNumClients) {
				throw new ClientCallbackErrorException(MakeMultipleClientMessage());
			}
		}

		#endregion
	}
}
