/*
 * Tests UserMsg, which shows, logs or forwards messages and questions, and RemoteAppUtils, which
 * tracks remote sessions and client callbacks. Local dialogs are answered by a DialogAnswerer
 * whose timer ticks inside their modal loops; remote clients are lambdas on
 * AppMessageEventHandlers that answer through UserMsg.ReceiveRemoteResponse. Each test initializes
 * UserMsg on a fresh temporary directory, and Dispose resets the static flags and handlers the
 * tests change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Agilent.Infiniium.AppFW.Basics;
using Agilent.Infiniium.AppFW.Remote;
using Agilent.Infiniium.AppFW.Remote.Advanced;
using Agilent.Infiniium.AppFW.Remote.Exceptions;
using Xunit;

namespace RalroTra.Tests
{
	public class UserMsgTests : IDisposable
	{
		private readonly string mDir = Scopes.TempDir();
		private readonly List<MessageEventArgs> mToClient = new List<MessageEventArgs>();

		public UserMsgTests()
		{
			// xUnit creates an instance for each test, so each test logs into a fresh directory,
			// starting with message_1.log.
			UserMsg.Initialize("App", mDir, mDir, null);
		}

		public void Dispose()
		{
			// IsRemote counts nested sessions, so it is set false until the count reaches zero.
			while (RemoteAppUtils.IsRemote)
			{
				RemoteAppUtils.IsRemote = false;
			}
			RemoteAppUtils.ValidateClientsEventHandlers = null;
			RemoteAppUtils.AppMessageEventHandlers = null;
			UserMsg.RemoteSuppressAllMessages = false;
			UserMsg.RemoteSuppressSimpleMessages = false;
			UserMsg.RemoteSuppressDataInputMessages = false;
			UserMsg.ShowInformationDialogs = true;
			UserMsg.LogEvents = false;
			InternalSettingsMgr.I.NoScope = false;
		}

		/// <summary>
		/// Long enough to wrap over several lines, which tests whether the dialog's label is tall
		/// enough for it.
		/// </summary>
		private static readonly string sLongInstructions = "Enter the serial number of the probe that is connected to channel one. " +
			"It is printed on the label on the side of the probe body, after the letters SN, and it has ten characters in all.";

		private string mLog()
		{
			return File.ReadAllText(Path.Combine(mDir, "message_1.log"));
		}

		// A remote client that answers each message with the response given.
		private void mRemoteClient(DialogResult response, string data)
		{
			// Answers synchronously inside the handler: the response and data are set on the same
			// args and handed straight back.
			RemoteAppUtils.IsRemote = true;
			RemoteAppUtils.AppMessageEventHandlers = (sender, args) =>
			{
				mToClient.Add(args);
				args.Response = response;
				args.Data = data;
				UserMsg.ReceiveRemoteResponse(args);
			};
		}

		[Fact]
		public void TheLogRotatesOverTenFilesAndPastItsSizeLimit()
		{
			// Eleven initializations keep at most ten log files, message_1 to message_10.
			for (int i = 0; i < 11; i++)
			{
				UserMsg.Initialize("App", mDir, mDir, null);
			}
			Assert.True(File.Exists(Path.Combine(mDir, "message_10.log")));
			Assert.False(File.Exists(Path.Combine(mDir, "message_11.log")));

			// A 10,000,000-character entry pushes the log past its size limit, so the next write
			// starts a new message_1.log and the large entry moves into message_2.log.
			UserMsg.WriteToLog(new string('x', 10000000));
			UserMsg.WriteToLog("after the limit");
			Assert.Contains("after the limit", mLog());
			Assert.DoesNotContain("xxx", mLog());
			Assert.Contains("xxx", File.ReadAllText(Path.Combine(mDir, "message_2.log")));
		}

		[Fact]
		public void TellShowsEnabledTypesAndLogsTheRest()
		{
			using (DialogAnswerer answerer = new DialogAnswerer(DialogAnswerer.Click("OK", form =>
			{
				// The caption combines the application name, the message type and the caption
				// passed to Tell.
				Assert.Equal("App Warning: Careful", form.Text);
				Assert.NotNull(DialogAnswerer.Find<Label>(form, l => l.Text == "Voltage high")); 
			})))
			{
				UserMsg.Tell("Voltage high", "Careful", UserMsg.EMsgType.Warning);
				// Left being 0 shows that the dialog appeared and was answered before Tell
				// returned.
				Assert.Equal(0, answerer.Left);
			}
			UserMsg.ShowInformationDialogs = false;
			// The log prefix marks how each message went: TLCL is shown locally, TDSB is not shown
			// because information dialogs are off.
			UserMsg.Tell("Not shown", UserMsg.EMsgType.Info);
			// An Event is logged only while TraceTestStepFlow is nonzero or LogEvents is on.
			UserMsg.Tell("Event not logged", UserMsg.EMsgType.Event);
			InternalSettingsMgr.I.TraceTestStepFlow = 1;
			UserMsg.Tell("Event traced", UserMsg.EMsgType.Event);
			InternalSettingsMgr.I.TraceTestStepFlow = 0;
			UserMsg.LogEvents = true;
			UserMsg.Tell("Event logged", UserMsg.EMsgType.Event);

			string log = mLog();
			Assert.Contains("TLCL Warning Voltage high", log);
			Assert.Contains("TDSB Information Not shown", log);
			Assert.DoesNotContain("Event not logged", log);
			Assert.Contains("TLCL Event Event traced", log);
			Assert.Contains("TLCL Event Event logged", log);
		}

		[Fact]
		public void AskReturnsTheClickedButton()
		{
			using (new DialogAnswerer(DialogAnswerer.Click("No", form =>
			{
				Assert.Equal("App: Overwrite", form.Text);
				// Button2 as the default makes No the accept button.
				Assert.Equal("No", ((Button)form.AcceptButton).Text);
			}), DialogAnswerer.Click("Retry", form =>
			{
				// The help link keeps only the part of the old path after its Help folder and
				// places it under this directory's Help folder.
				DialogAnswerer.ShowsAll(form, DialogAnswerer.Find<LinkLabel>(form, l => l.Text == Path.Combine(mDir, "Help", "Tests/Probes/Differential/Calibration/ConnectTheProbeToChannelOne.htm")));
			})))
			{
				Assert.Equal(DialogResult.No, UserMsg.Ask("Overwrite the file?", "Overwrite", MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button2));
				MessageEventArgs args = new MessageEventArgs { Message = "Probe missing", Buttons = MessageBoxButtons.RetryCancel,
					Url = "C:\\Old\\Help\\Tests\\Probes\\Differential\\Calibration\\ConnectTheProbeToChannelOne.htm" };
				Assert.Equal(DialogResult.Retry, UserMsg.Ask(args));
			}
			Assert.Contains("ALCL 'Overwrite the file?' Response=No(YesNo)", mLog());
		}

		[Fact]
		public void AskForNumbersRetriesUntilANumberAndCancelStops()
		{
			// The answers are used in order: "abc" is refused and its error box closed with OK,
			// 2.5 is accepted, then 12, then "text", and Cancel ends the last question.
			using (DialogAnswerer answerer = new DialogAnswerer(DialogAnswerer.Enter("abc"), DialogAnswerer.Click("OK"),
				DialogAnswerer.Enter("2.5"), DialogAnswerer.Enter("12"), DialogAnswerer.Enter("text", form =>
				DialogAnswerer.ShowsAll(form, DialogAnswerer.Find<Label>(form, l => l.Text == sLongInstructions))),
				DialogAnswerer.Click("Cancel")))
			{
				Assert.Equal(2.5, UserMsg.AskForDouble("Enter the gain", "Gain"));
				Assert.Equal(12, UserMsg.AskForLong("Enter the count", "Count"));
				Assert.Equal("text", UserMsg.AskForString(sLongInstructions, "Name"));
				// Cancel on a data dialog throws TestCancelledException instead of returning.
				Assert.Throws<TestCancelledException>(() => UserMsg.AskForString("Enter a name", "Name"));
				Assert.Equal(0, answerer.Left);
			}
			Assert.Contains("TLCL Error Please enter a numeric value.", mLog());
			Assert.Contains("DLCL 'Enter the gain' Response=2.5 (OK)", mLog());
		}

		[Fact]
		public void RemoteStopCancelsTheDataInput()
		{
			// The timer calls RemoteStop while the data dialog is showing, and that cancels it.
			using (new DialogAnswerer(form => UserMsg.RemoteStop()))
			{
				Assert.Throws<TestCancelledException>(() => UserMsg.AskForData(null, "Enter a name", "Name"));
			}
		}

		[Fact]
		public void RemoteMessagesGoToTheClientAndItsAnswerComesBack()
		{
			// Every message goes to the client callback, which answers OK with the data "42".
			mRemoteClient(DialogResult.OK, "42");
			UserMsg.Tell("Done", UserMsg.EMsgType.Info);
			Assert.Equal("42", UserMsg.AskForString("Enter a name", "Name"));
			// Captions sent to a client carry a "[Remote]" prefix, and the log marks the entries
			// with RMT.
			Assert.Equal("[Remote]App Information", mToClient[0].Caption);
			Assert.Equal("[Remote]App: Name", mToClient[1].Caption);
			Assert.Contains("TRMT Information Done", mLog());
			Assert.Contains("DRMT 'Enter a name' Response=42 (OK)", mLog());

			MessageEventArgs wrong = new MessageEventArgs { Buttons = MessageBoxButtons.YesNo, Response = DialogResult.OK };
			// OK doesn't belong to YesNo, so the response is refused.
			Assert.Throws<UserMessageResponseErrorException>(() => UserMsg.ReceiveRemoteResponse(wrong));
			// a client whose answer is wrong fails in its callback
			Assert.Throws<ClientCallbackErrorException>(() => UserMsg.Ask("Continue?", "", MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button1));

			mRemoteClient(DialogResult.Yes, null);
			MessageEventArgs args = new MessageEventArgs { Message = "Continue?", Buttons = MessageBoxButtons.YesNo, Url = "Tests/Probe.htm" };
			Assert.Equal(DialogResult.Yes, UserMsg.Ask(args));
			// A relative help URL is turned into an absolute file URI under this directory's Help
			// folder and written back into the args.
			Assert.Equal(new Uri(Path.Combine(mDir, "Help", "Tests/Probe.htm")).AbsoluteUri, args.Url);
			Assert.Contains("ARMT 'Continue?' Response=Yes(YesNo)", mLog());
		}

		[Fact]
		public void SuppressedMessagesGetTheirAutoResponses()
		{
			RemoteAppUtils.IsRemote = true;
			UserMsg.RemoteSuppressAllMessages = true;
			// With all messages suppressed, each one is answered by the first auto-response whose
			// pattern matches its text, and is added to SuppressedMessages.
			UserMsg.RegisterAutoResponse("^Overwrite", DialogResult.Yes);
			UserMsg.RegisterAutoResponse("^Enter the serial", DialogResult.OK, "SN42");
			try
			{
				Assert.Equal(DialogResult.Yes, UserMsg.Ask("Overwrite the file?", "", MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button1));
				Assert.Equal("SN42", UserMsg.AskForString("Enter the serial number", ""));
				UserMsg.Tell("Done", UserMsg.EMsgType.Info);
				Assert.Equal("Done", UserMsg.SuppressedMessages[0].Message);
				Assert.Equal("Enter the serial number", UserMsg.SuppressedMessages[1].Message);
				Assert.Contains("TSPR Information Done", mLog());
				Assert.Contains("ASPR 'Overwrite the file?' Response=Yes(YesNo)", mLog());

				// No pattern matches "Delete?", and the OK registered next doesn't fit YesNo, so
				// both attempts are refused; after the pattern is unregistered, "Overwrite" is
				// refused too.
				Assert.Throws<UserMessageResponseErrorException>(() => UserMsg.Ask("Delete?", "", MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button1));
				UserMsg.RegisterAutoResponse("^Delete", DialogResult.OK);
				Assert.Throws<UserMessageResponseErrorException>(() => UserMsg.Ask("Delete?", "", MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button1));
				UserMsg.UnregisterRemoteAutoResponse("^Overwrite");
				Assert.Throws<UserMessageResponseErrorException>(() => UserMsg.Ask("Overwrite the file?", "", MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button1));

				// data that is no number can't change on a retry
				AggregateException thrown = Assert.Throws<AggregateException>(() => Task.Run(() => UserMsg.AskForDouble("Enter the serial number", "")).Wait(5000));
				Assert.IsType<UserMessageResponseErrorException>(thrown.InnerException);
				thrown = Assert.Throws<AggregateException>(() => Task.Run(() => UserMsg.AskForLong("Enter the serial number", "")).Wait(5000));
				Assert.IsType<UserMessageResponseErrorException>(thrown.InnerException);

				// PreRemoteRun empties the record of suppressed messages.
				UserMsg.PreRemoteRun();
				Assert.Null(UserMsg.SuppressedMessages[0]);
			}
			finally
			{
				// Registrations are static, so they are removed even when an assertion fails.
				UserMsg.UnregisterRemoteAutoResponse("^Overwrite");
				UserMsg.UnregisterRemoteAutoResponse("^Enter the serial");
				UserMsg.UnregisterRemoteAutoResponse("^Delete");
			}
		}

		[Fact]
		public void RemoteCloseRedirectsAShownMessageToTheClient()
		{
			// The handler doesn't set IsRemote; the test expects IsRemote to be false once the
			// redirects are done.
			RemoteAppUtils.AppMessageEventHandlers = (sender, args) =>
			{
				mToClient.Add(args);
				args.Response = DialogResult.OK;
			};
			// a remote server calls RemoteClose from its own thread
			Action<Form> close = form => new Thread(UserMsg.RemoteClose).Start();
			using (new DialogAnswerer(Enumerable.Repeat(close, 10).ToArray()))
			{
				for (int i = 0; i < 10; i++)
				{
					UserMsg.Tell("Connect the probe", UserMsg.EMsgType.Info);
					Assert.Equal(UserMsgDlg.EDlgStatus.redirected, UserMsg.CurrentMessage.DlgStatus);
				}
			}
			Assert.Equal(10, mToClient.Count);
			Assert.Equal("Connect the probe", mToClient[9].Message);
			Assert.False(RemoteAppUtils.IsRemote);
		}

		[Fact]
		public void ReportInternalSettingsTellsTheActiveOnes()
		{
			mRemoteClient(DialogResult.OK, null);
			UserMsg.ReportInternalSettings();
			// With no internal setting active, nothing is reported.
			Assert.Empty(mToClient);
			InternalSettingsMgr.I.NoScope = true;
			UserMsg.ReportInternalSettings();
			Assert.Contains("NoScope True", Assert.Single(mToClient).Message);
		}

		[Fact]
		public void ShowLogOpensTheLogInNotepad()
		{
			string shown = Path.Combine(mDir, "shown.txt");
			// A shell script named notepad.exe, placed first on PATH with ':' as the separator,
			// records the arguments it is started with.
			File.WriteAllText(Path.Combine(mDir, "notepad.exe"), "#!/bin/sh\necho \"$*\" > " + shown + "\n");
			System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(mDir, "notepad.exe")).WaitForExit();
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", mDir + ":" + path);
			try
			{
				UserMsg.ShowLog();
				// Opening the log runs on its own, so the file is polled for up to 5 seconds (50 ×
				// 100 ms).
				for (int i = 0; i < 50 && !File.Exists(shown); i++)
				{
					Thread.Sleep(100);
				}
				Assert.Equal(Path.Combine(mDir, "message_1.log"), File.ReadAllText(shown).Trim());
			}
			finally
			{
				// PATH belongs to the whole process, so it is restored even when the assertion
				// fails.
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}
	}

	/// <summary>
	/// Tests the session count of RemoteAppUtils and its checks on client callbacks; Dispose runs
	/// the count down to zero and drops the handlers.
	/// </summary>
	public class RemoteAppUtilsTests : IDisposable
	{
		public void Dispose()
		{
			while (RemoteAppUtils.IsRemote)
			{
				RemoteAppUtils.IsRemote = false;
			}
			RemoteAppUtils.ValidateClientsEventHandlers = null;
			RemoteAppUtils.AppMessageEventHandlers = null;
		}

		private static EventHandler<RemoteAteEventArgs> mClient(string location)
		{
			return (sender, args) => args.MessageFromClient = location;
		}

		[Fact]
		public void IsRemoteCountsNestedSessionsAndAssertLocalRefusesThem()
		{
			// Worked: true, true, false leaves a count of 1, so the session is still remote and
			// AssertLocal throws; two more falses stop at 0 and do not go below it, so the next
			// true makes it remote again.
			RemoteAppUtils.AssertLocal();
			RemoteAppUtils.IsRemote = true;
			RemoteAppUtils.IsRemote = true;
			RemoteAppUtils.IsRemote = false;
			Assert.True(RemoteAppUtils.IsRemote);
			Assert.Throws<InvalidOperationException>(() => RemoteAppUtils.AssertLocal());
			RemoteAppUtils.IsRemote = false;
			RemoteAppUtils.IsRemote = false;
			RemoteAppUtils.IsRemote = true;
			Assert.True(RemoteAppUtils.IsRemote);
		}

		[Fact]
		public void OnlyOneReachableClientMayRegisterCallbacks()
		{
			// A second client may not replace the first validation handler, but the first client
			// can then register its message handler.
			RemoteAppUtils.ValidateClientsEventHandlers = mClient("client-a: 10.1.1.1");
			Assert.Throws<ClientCallbackErrorException>(() => RemoteAppUtils.ValidateClientsEventHandlers = mClient("client-b: 10.1.1.2"));
			RemoteAppUtils.AppMessageEventHandlers = delegate { };
			RemoteAppUtils.ValidateClientsEventHandlers = null;

			// Two clients in one validation handler make registering a message handler fail, with
			// a message listing the server and each client.
			RemoteAppUtils.ValidateClientsEventHandlers = mClient("client-a: 10.1.1.1") + mClient("client-b: 10.1.1.2");
			ClientCallbackErrorException thrown = Assert.Throws<ClientCallbackErrorException>(() => RemoteAppUtils.AppMessageEventHandlers = delegate { });
			Assert.EndsWith("Server (Hostname: IP address)\n" + RemoteAteUtilities.GetIPAddress() +
				"\n\nClient (Hostname: IP address)\nclient-a: 10.1.1.1\nclient-b: 10.1.1.2", thrown.Message);
		}

		[Fact]
		public void UnreachableClientsAreDropped()
		{
			bool reachable = true;
			RemoteAppUtils.ValidateClientsEventHandlers = (sender, args) =>
			{
				if (!reachable)
				{
					throw new System.Net.Sockets.SocketException();
				}
			};
			// Getting the handler runs the validation; while it succeeds, the handler stays.
			RemoteAppUtils.AppMessageEventHandlers = delegate { };
			Assert.NotNull(RemoteAppUtils.AppMessageEventHandlers);
			reachable = false;
			// Once validation throws a SocketException, both handlers are dropped and read as
			// null.
			Assert.Null(RemoteAppUtils.AppMessageEventHandlers);
			Assert.Null(RemoteAppUtils.ValidateClientsEventHandlers);
		}
	}
}
