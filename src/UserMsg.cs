using System;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections;
using Agilent.Infiniium.AppFW.Remote;
using Agilent.Infiniium.AppFW.Remote.Exceptions;
using System.Collections.Generic;
using System.Reflection;
using Agilent.Infiniium.AppFW.Basics;

namespace RalroTra
{
	public class UserMsg
	{
		private const string s_strPathPrefix = "message_" ;
		private const int NUM_LOG_FILES = 10 ;
		
		//membership
		private static Form mMainDlg ;
		private static UserMsgDlg mCurrentMessage ;
		private static bool mRemoteSuppressAllMessages=false;
	    private static bool mRemoteSuppressSimpleMessages = false;
	    private static bool mSuppressDataInputMessages = false;
        private static bool mSuppressCustomMessages = false;
		private static readonly int mMaxNumSuppressedMessages = 5;
		private static readonly MessageEventArgs[] mSuppressedMessages = new MessageEventArgs[mMaxNumSuppressedMessages];
	    private static readonly ArrayList mMessageAutoResponseMap = new ArrayList();
	    private static string sInstallDirectory;

		private static readonly string LOG_CODE_TELL_SUPPRESSED = "TSPR";
		private static readonly string LOG_CODE_TELL_TYPE_DISABLED = "TDSB";
		private static readonly string LOG_CODE_TELL_DISPLAYED_LOCALLY = "TLCL";
		private static readonly string LOG_CODE_TELL_REDIRECTED_TO_REMOTE_MACHINE = "TRMT";
		private static readonly string LOG_CODE_ASK_SUPPRRESSED = "ASPR";
		private static readonly string LOG_CODE_ASK_DISPLAYED_LOCALLY = "ALCL";
		private static readonly string LOG_CODE_ASK_REDIRECTED_TO_REMOTE_MACHINE = "ARMT";
		private static readonly string LOG_CODE_ASKFORDATA_SUPPRRESSED = "DSPR";
		private static readonly string LOG_CODE_ASKFORDATA_DISPLAYED_LOCALLY = "DLCL";
		private static readonly string LOG_CODE_ASKFORDATA_REDIRECTED_TO_REMOTE_MACHINE = "DRMT";
		public static readonly string LOG_CODE_REMOTE_PROGRAMMING_INTERFACE_CALL = "RPIC";
		public static readonly string LOG_CODE_REMOTE_PROGRAMMING_INTERFACE_RESPONSE = "RPIR";

        /// <summary>
        /// Prevents all message box and dlg popups.
        /// </summary>
        public static bool RemoteSuppressAllMessages 
		{
			get { return mRemoteSuppressAllMessages; }
			set { mRemoteSuppressAllMessages = value; }
		}

	    /// <summary>
	    /// Prevents only the simple message boxes (E.g. "Tell") from poping up.  Other dlgs
	    /// (E.g. the data input dialog and the custom message dialog) still pop up to the user.
	    /// </summary>
	    public static bool RemoteSuppressSimpleMessages
		{
			get { return RemoteSuppressAllMessages ? true : mRemoteSuppressSimpleMessages; }
            set
            {
                mRemoteSuppressSimpleMessages = value;
                if (mRemoteSuppressSimpleMessages)
                {
                    RemoteClose();
                }
            }
		}


		/// <summary>
		/// Prevents the data input pop ups from appearing to the user.
		/// </summary>
		public static bool RemoteSuppressDataInputMessages
		{
			get { return RemoteSuppressAllMessages ? true : mSuppressDataInputMessages; }
			set
			{
				mSuppressDataInputMessages = value;
			}
		}

        /// <summary>
        /// Prevents the custom message pop ups from appearing to the user.
        /// </summary>
        [Obsolete]
        public static bool RemoteSuppressCustomMessages
        {
            get { return RemoteSuppressAllMessages ? true : mSuppressCustomMessages; }
            set
            {
                mSuppressCustomMessages = value;
            }
        }

		public static MessageEventArgs[] SuppressedMessages
		{
			get { return mSuppressedMessages; }
		}

        public static bool RedirectMessagesToRemoteClient
        {
            get { return RemoteAppUtils.AppMessageEventHandlers != null; }
        }

	    private static readonly object sSyncObject = new object();
		public enum EMsgType 
		{InternalError=0,Event,Info,Warning,Error};

		//messages of type "Information" will appear if this flag is true
		private static bool mShowInformationDialogs = true ;
		public static bool ShowInformationDialogs { get { return mShowInformationDialogs; } set { mShowInformationDialogs = value; } }
		
		//messages of type Warning will appear if this flag is true
		private static bool mShowWarningDialogs = true ;
		public static bool ShowWarningDialogs { get { return mShowWarningDialogs; } set { mShowWarningDialogs = value; } }

		//messages of type Error will appear if this flag is true
		private static bool mShowErrorDialogs = true ;
		public static bool ShowErrorDialogs { get { return mShowErrorDialogs; } set { mShowErrorDialogs = value; } }

		public static UserMsgDlg CurrentMessage { get { return mCurrentMessage; } set { mCurrentMessage = value; } }
		
		//messages of type Event will appear and be logged only if this flag is true
        private static bool mLogEvents = false;
        public static bool LogEvents { get { return mLogEvents; } set { mLogEvents = value; } }

		private static string s_strPath = "" ; // log file path
		private static string s_strPathFile = "" ; // log file path + name
		private static string s_strAppName = "" ;

		//here to solve misdirected message box messages
		private static MessageEventArgs s_MessageArgs = null ;

		// return string corresponding to message type, used by Tell and the log
		public static string ToString(EMsgType eMsgType)
		{
			switch (eMsgType)
			{
				case EMsgType.Event: return "Event" ;
				case EMsgType.Info: return "Information" ; 
				case EMsgType.Warning: return "Warning" ; 
				case EMsgType.Error: return "Error" ; 
				case EMsgType.InternalError:return "Internal Error" ;
				default: return "" ;
			}
		}
		// return MessageBoxIcon corresponding to message type, used by Tell
		public static MessageBoxIcon ToIcon(EMsgType eMsgType)
		{
			switch (eMsgType)
			{
				case EMsgType.Info: return MessageBoxIcon.Information ; 
				case EMsgType.Warning: return MessageBoxIcon.Exclamation ; 
				case EMsgType.Error: return MessageBoxIcon.Error ; 
				default: return MessageBoxIcon.None ;
			}
		}

		//utility functions

	    /// <summary>
        /// Initializes the UserMsg class. Must call once before use.
        /// </summary>
        /// <param name="strAppName">The name of the application, used to prefix message captions. </param>
		/// <param name="installBaseDirectory">The full path of the directory where the application
		/// is installed. </param>
        /// <param name="strLogPath">The full path to the directory where the log files should
        /// be written to.</param>
        /// <param name="mainDlg">The application's main window. </param>
        public static void Initialize(string strAppName, string installBaseDirectory, string strLogPath, Form mainDlg)
		{
			s_strAppName = strAppName;
		    sInstallDirectory = installBaseDirectory;
			s_strPath = strLogPath;
			NewLog(strLogPath);
			mMainDlg = mainDlg;
		}

		//create a new log file, moving the old files out of the way
		public static void NewLog(string strPath)
		{
			s_strPathFile = System.IO.Path.Combine(strPath, s_strPathPrefix + "1.log");

			//move all the old files out of the way
			for(int n=NUM_LOG_FILES ; n>1 ; n--)
			{
				string f1 = System.IO.Path.Combine(strPath, s_strPathPrefix + (n-1) + ".log");
				string f2 = System.IO.Path.Combine(strPath, s_strPathPrefix + n + ".log");
				if(File.Exists(f2))
					File.Delete(f2);
				
				if(File.Exists(f1))
					File.Move(f1, f2);
			}

			// create a new log file
            StreamWriter streamWriter = new StreamWriter(s_strPathFile, true);
            streamWriter.WriteLine(s_strAppName + " Message Log, version 1.00");
            streamWriter.WriteLine("");
            streamWriter.Close();
		}

		// Write text out to log file

		//arbitrary value picked so that all the main log files are about 10MB
		readonly private static double MAX_LOGFILE_SIZE = 1 * 10E6; // 10MB

		public static void WriteToLog(string strMessage)
        {
            lock(sSyncObject)
            {
                string datedStrMessage = DateTime.Now + " " + strMessage;

                try
                {
                    if (!File.Exists(s_strPathFile))
                    {
                        if (s_strPath == "")
                            return;
                        NewLog(s_strPath);
                    }

                    if (new FileInfo(s_strPathFile).Length >= MAX_LOGFILE_SIZE)
                    {
                        NewLog(s_strPath);
                    }

                    StreamWriter streamWriter = new StreamWriter(s_strPathFile, true);
                    streamWriter.WriteLine(datedStrMessage);
                    streamWriter.Close();

                    return;
                }
                    // According to MSDN, UnauthorizedAccessExceptions are getting tossed here
                    // on 64-bit systems, we just want to ignore the error.
                catch (UnauthorizedAccessException)
                {
                    return;
                }
            }
		}

		// Show the application's log file
		public static void ShowLog()
        {
            Utils.Launch("notepad.exe", s_strPathFile, false, true, true);
		}

		//utility functions

		private static bool mMessageTypeEnabled(EMsgType messageType)
		{
			if (RemoteAppUtils.IsRemote)
			{
				//we don't care what the message type is when we are remote
				//we will always want the message to get back to the client
				//so they can see what the state of the remote instrument is
				return true;
			}

			switch (messageType)
			{
				case EMsgType.InternalError:
					return true;

				case EMsgType.Event:
                    if (InternalSettingsMgr.I.AnalyzeTimeouts)
                        return true;
				    if (InternalSettingsMgr.I.TraceTestStepFlow > 0)
				        return true;
					return LogEvents;

				case EMsgType.Info:
					return ShowInformationDialogs;

				case EMsgType.Warning:
					return mShowWarningDialogs;

				case EMsgType.Error:
					return mShowErrorDialogs;

				default:
					throw new ArgumentOutOfRangeException("messageType");
			}
		}

		public static void Tell(string strMessage, EMsgType messageType)
		{
			Tell(strMessage, "", messageType);
		}

		public static void Tell(string strMessage, string strCaption, EMsgType messageType)
		{
			Tell(null, strMessage, strCaption, messageType);
		}

		public static void Tell(Form owner, string strMessage, string strCaption, EMsgType messageType)
		{
			bool local = true;

			if(mMessageTypeEnabled(messageType))
			{
				//////////////////////////////////////////////////////////////////
				//
				// args
				//
				MessageEventArgs args = new MessageEventArgs();
				args.Message = strMessage;
				string caption = s_strAppName + " " + ToString(messageType) + 
					(((strCaption!=null)&&(!strCaption.Equals(String.Empty)))?": ":"") + 
					strCaption;
				args.Caption = caption;
				args.Buttons = MessageBoxButtons.OK;
				args.Icon = ToIcon(messageType);
				args.DefaultButton = MessageBoxDefaultButton.Button1;

				if (messageType != EMsgType.Event)
				{
					if ((RemoteAppUtils.IsRemote)&&(RemoteSuppressSimpleMessages))
					{
						args.Response = DialogResult.OK;
						PushSuppressedUserMessage(args);
					}
					else
					{
						if (RemoteAppUtils.IsRemote)
						{
							EventHandler<MessageEventArgs> ameHandler =
								RemoteAppUtils.AppMessageEventHandlers;

							local = (ameHandler==null);

							if (!local)
							{
								//make sure the message is different on the client side
								args.Caption = "[Remote]" + args.Caption;

								TryAppMessageEventHandler(ameHandler, args);
							}
						}

						if (local)
						{
							if (mInvokeRequired())
							{
							    object[] objs = { owner, strMessage, strCaption, messageType };
								mMainDlg.Invoke(new TellDelegate(Tell), objs);
								return;
							}
							else
							{
								CurrentMessage = new UserMsgDlg();
								CurrentMessage.Owner = owner;
								CurrentMessage.Args = args;

								CurrentMessage.ShowDialog();
								CurrentMessage.Dispose();

								if (CurrentMessage.DlgStatus == UserMsgDlg.EDlgStatus.redirected)
								{
									if (RemoteSuppressSimpleMessages)
									{
										Tell(owner, strMessage, strCaption, messageType);
										return;
									}
									else
									{
										if (RemoteAppUtils.AppMessageEventHandlers != null)
										{
											RemoteAppUtils.IsRemote = true;
											try
											{
												Tell(owner, strMessage, strCaption, messageType);
											}
											finally
											{
												RemoteAppUtils.IsRemote = false;
											}
											return;
										}
									}
								}
							}
						}
					}
				}
			}
			else if (messageType == EMsgType.Event)
			{
				//don't log this event
				return;
			}

			string logMsgHeader;

			if ((RemoteAppUtils.IsRemote) && (RemoteSuppressSimpleMessages))
			{
				logMsgHeader = LOG_CODE_TELL_SUPPRESSED;
			}
			else if (!mMessageTypeEnabled(messageType))
			{
				logMsgHeader = LOG_CODE_TELL_TYPE_DISABLED;
			}
			else if (local)
			{
				logMsgHeader = LOG_CODE_TELL_DISPLAYED_LOCALLY;
			}
			else
			{
				logMsgHeader = LOG_CODE_TELL_REDIRECTED_TO_REMOTE_MACHINE;
			}

			WriteToLog(logMsgHeader + " " + ToString(messageType) + " " + strMessage);
		}

		private static void TryAppMessageEventHandler( EventHandler<MessageEventArgs> ameHandler, 
			MessageEventArgs args )
		{
			try
			{
				ameHandler(null, args);
			}
			catch (Exception x)
			{
				string failureMsg = "Client's AppMessageEvent handler '" +
					ameHandler.Method + " threw exception: \n'" + 
					x.GetType() + ": " + x.Message +
					"'\nApp message event was: '" + args.Message + "'";

				WriteToLog(failureMsg);

				throw new ClientCallbackErrorException(failureMsg);
			}
		}

		public static DialogResult Ask(string strMessage, string strCaption, 
			MessageBoxButtons mbb, MessageBoxDefaultButton mbdb)
		{
			return Ask(null, strMessage, strCaption, mbb, mbdb);
		}

		public static DialogResult Ask(Form owner, string strMessage, string strCaption, 
			MessageBoxButtons mbb, MessageBoxDefaultButton mbdb)
		{
			MessageEventArgs args = new MessageEventArgs();
			args.Message = strMessage;
			args.Caption = strCaption;
			args.Buttons = mbb;
			args.Icon = MessageBoxIcon.Question;
			args.DefaultButton = mbdb;

			return Ask(owner, args);
		}

		public static DialogResult Ask(MessageEventArgs args)
		{
			return Ask(null, args);
		}

		public static DialogResult Ask(Form owner, MessageEventArgs args)
		{
			// since this is an application modal message box, you will get the same 
			// response from all clients anyway. E.g. "Loading Setup please wait" is a question
			// that you will get a response for, but the user will see a locally displayed
			// information dialog saying "Loading Setup" instead of a remotely displayed one.

			string callerCaption = args.Caption;	// given back before a call again, which prefixes it anew
			string caption = s_strAppName + 
				(((s_strAppName!=null)&&(!s_strAppName.Equals(String.Empty))&&
				((args.Caption!=null)&&(!args.Caption.Equals(String.Empty))))?": ":"") + 
				args.Caption;
			args.Caption = caption;

			bool local = true;
			DialogResult dr = DialogResult.None;

			if ((RemoteAppUtils.IsRemote)&&(RemoteSuppressSimpleMessages))
			{
				UserMsg.MessageAutoResponse mar = GetAutoResponse(args.Message);
				dr = mar.DialogResult;
				args.Response = dr;
				ValidateResponse(args);
				PushSuppressedUserMessage(args);
			}
			else
			{
				if (RemoteAppUtils.IsRemote)
				{
					EventHandler<MessageEventArgs> ameHandler =
						RemoteAppUtils.AppMessageEventHandlers;

					local = (ameHandler==null);

					if (!local)
					{
						//////////////////////////////////////////////////////////////////
						//
						// make sure we clear any cached MessageEventArgs
						//
						s_MessageArgs = null;

						//////////////////////////////////////////////////////////////////
						//
						// make sure the message is different on the client side
						//
						args.Caption = "[Remote]" + args.Caption;

						//////////////////////////////////////////////////////////////////
						//
						// we need to modify the URL first
						//
						string sRelativeUrl = Utils.MakePathRelativeToHelpDir(args.Url);
						args.Url = Utils.MakeHelpDirUrl(sInstallDirectory, sRelativeUrl, false);

						TryAppMessageEventHandler(ameHandler, args);

						UserResponsePair answerPair = ExtractResponse(args, s_MessageArgs);
						dr = answerPair.DialogResult;
					}
				}

				if (local)
				{
					if (mInvokeRequired())
					{
						args.Caption = callerCaption;
					    object[] objs = { owner, args };
						return (DialogResult)mMainDlg.Invoke(new AskDelegate(Ask), objs);
					}

					//we need to modify the URL before the user sees it
					string sRelativeUrl = Utils.MakePathRelativeToHelpDir(args.Url);
					args.Url = Utils.MakeHelpDirUrl(sInstallDirectory, sRelativeUrl, true);

					CurrentMessage=new UserMsgDlg() ;
					CurrentMessage.Owner=owner;
					CurrentMessage.Args = args;

					dr = CurrentMessage.ShowDialog();
					CurrentMessage.Dispose();

					// this means a client disconnected before getting a response from message
					// above. go back to the more general handling of Ask.  For remote messages
					// this will end up autoreponding either with an exception, or with the values
					// set by the CreateRemote... method.
					if(CurrentMessage.DlgStatus==UserMsgDlg.EDlgStatus.redirected)
					{
						args.Caption = callerCaption;
						if(RemoteSuppressSimpleMessages)
						{
							return Ask(owner, args);
						}
						else
						{
							//just in case somehow a UI client got in, let's give them a response
							//also
							if (RemoteAppUtils.AppMessageEventHandlers != null)
							{
								RemoteAppUtils.IsRemote = true;
								try
								{
									return Ask(owner, args);
								}
								finally
								{
									RemoteAppUtils.IsRemote = false;
								}
							}
						}
                    }
				}
			}

			string logMsgHeader;

			if ((RemoteAppUtils.IsRemote)&&(RemoteSuppressSimpleMessages))
			{
				logMsgHeader = LOG_CODE_ASK_SUPPRRESSED;
			}
			else if (local)
			{
				logMsgHeader = LOG_CODE_ASK_DISPLAYED_LOCALLY;
			}
			else
			{
				logMsgHeader = LOG_CODE_ASK_REDIRECTED_TO_REMOTE_MACHINE;
			}

			WriteToLog(logMsgHeader + " '" + args.Message + "' Response=" + 
				dr + "(" + args.Buttons + ")");

			return dr;
		}

		private static bool mInvokeRequired()
		{
			if (mMainDlg != null)
				return mMainDlg.InvokeRequired;
			return false;
		}

		public static double AskForDouble(string message, string caption)
		{
			bool inputOK = false;
			double doubleAnswer = 0.0d;

			while(!inputOK)
			{
				try
				{
					doubleAnswer = double.Parse( AskForData(null, message, caption) );
					inputOK = true;
				}
				catch(FormatException)
				{
					if ((RemoteAppUtils.IsRemote)&&(RemoteSuppressDataInputMessages))
					{
						throw new UserMessageResponseErrorException("Invalid response for query.\n\nMessage = " + message +
							"\nValid responses = a numeric value");
					}
					Tell("Please enter a numeric value.", "Incorrect data format", EMsgType.Error);
				}
			}

			return doubleAnswer;
		}
		
		public static long AskForLong(string message, string caption)
		{
			bool inputOK = false;
			long longAnswer = 0;

			while(!inputOK)
			{
				try
				{
					longAnswer = long.Parse( AskForData(null, message, caption) );
					inputOK = true;
				}
				catch(FormatException)
				{
					if ((RemoteAppUtils.IsRemote)&&(RemoteSuppressDataInputMessages))
					{
						throw new UserMessageResponseErrorException("Invalid response for query.\n\nMessage = " + message +
							"\nValid responses = an integer");
					}
					Tell("Please enter an integer.", "Incorrect data format", EMsgType.Error);
				}
			}

			return longAnswer;
		}

		public static string AskForString(string message, string caption)
		{
			return AskForData(null, message, caption);
		}

		private static DataInputDlg sDataInputDlg = null;

		public static string AskForData(IWin32Window owner, string message, string caption)
		{
            bool local = true;
            //////////////////////////////////////////////////////////////////
			//
			// args
			//
			MessageEventArgs args = new MessageEventArgs();
			args.Buttons = MessageBoxButtons.OKCancel;
			args.Message = message;
			string stringCaption = s_strAppName + 
				(((s_strAppName!=null)&&(!s_strAppName.Equals(String.Empty))&&
				((caption!=null)&&(!caption.Equals(String.Empty))))?": ":"") +
				caption;
			args.Caption = stringCaption;
			args.DataRequired = true;

			UserResponsePair answerPair= new UserResponsePair();

			if ((RemoteAppUtils.IsRemote)&&(RemoteSuppressDataInputMessages))
			{
				UserMsg.MessageAutoResponse mar = GetAutoResponse(message);
				answerPair = new UserResponsePair(mar.DialogResult, mar.Data);
				args.Response = mar.DialogResult;
				args.Data = mar.Data;
				ValidateResponse(args);
				PushSuppressedUserMessage(args);
			}
			else
			{
				if (RemoteAppUtils.IsRemote)
				{
					EventHandler<MessageEventArgs> ameHandler =
						RemoteAppUtils.AppMessageEventHandlers;

					local = (ameHandler==null);

					if (!local)
					{
						//////////////////////////////////////////////////////////////////
						//
						// make sure we clear any cached MessageEventArgs
						//
						s_MessageArgs = null;

						//////////////////////////////////////////////////////////////////
						//
						// make sure the message is different on the client side
						//
						args.Caption = "[Remote]" + args.Caption;

						TryAppMessageEventHandler(ameHandler, args);

						answerPair = ExtractResponse(args, s_MessageArgs);
					}
				}

				if (local)
				{
					if (mInvokeRequired())
					{
					    object[] objs = { owner, message, caption };
						return (string)mMainDlg.Invoke(new AskForDataDelegate(AskForData), objs);
					}

					sDataInputDlg = new DataInputDlg();
					sDataInputDlg.Caption=caption;
					sDataInputDlg.Instructions=message;
					sDataInputDlg.StartPosition=FormStartPosition.CenterScreen;

					DialogResult dr = sDataInputDlg.ShowDialog();

					answerPair = new UserResponsePair(dr, sDataInputDlg.Data);
				}
			}

			sDataInputDlg=null;

			if(answerPair.DialogResult==DialogResult.Cancel)
			{
				throw new TestCancelledException("Run stopped by user.");
			}

			string logMsgHeader;

			if ((RemoteAppUtils.IsRemote)&&(RemoteSuppressDataInputMessages))
			{
				logMsgHeader = LOG_CODE_ASKFORDATA_SUPPRRESSED;
			}
            else if (local)
            {
                logMsgHeader = LOG_CODE_ASKFORDATA_DISPLAYED_LOCALLY;
            }
            else
			{
				logMsgHeader = LOG_CODE_ASKFORDATA_REDIRECTED_TO_REMOTE_MACHINE;
			}

            WriteToLog(logMsgHeader + " '" + message + "' Response=" + 
                answerPair.Data + " (" + answerPair.DialogResult + ")");


			return answerPair.Data;
		}

		private delegate DialogResult AskDelegate(Form owner, MessageEventArgs args);

		private delegate string AskForDataDelegate(IWin32Window owner, string strMessage, string strCaption);

		private delegate void TellDelegate(Form owner, string strMessage, string strCaption, EMsgType messageType);

		// we are writing the ReceiveRemoteResponse, ValidateResponse, and ExtractResponse
		// methods because we need to be able to throw exceptions on a web server thread. If we
		// pop up the UserMessageResponseErrorException form a thread other than the webserver
		// thread, we get deadlocked inside StudioAppEntry.EndWithCallback()
		public static void ReceiveRemoteResponse(MessageEventArgs args)
		{
			ValidateResponse(args);
			s_MessageArgs = args;
		}

		private static UserResponsePair ExtractResponse( MessageEventArgs args, 
			MessageEventArgs argsWithResponse)
		{
			if ((args == null)||(argsWithResponse == null)||
				(args.Message != argsWithResponse.Message)||
				(args.Caption != argsWithResponse.Caption)||
				(args.Buttons != argsWithResponse.Buttons)||
				(args.Icon != argsWithResponse.Icon)||
				(args.DefaultButton != argsWithResponse.DefaultButton))
			{

				Tell("Response received from remote user for unknown message",
					EMsgType.InternalError);
				WriteToLog("Internal Error: \nargs = " + args + 
					"; argsWithResponse = " + argsWithResponse);

				throw new ArgumentException();
			}

			return new UserResponsePair(argsWithResponse.Response, argsWithResponse.Data);
		}

		private static void ValidateResponse(MessageEventArgs args)
		{
			//////////////////////////////////////////////////////////////////
			//
			// do a simple check that the answer is the correct type
			//
			bool validResponse = true;
			switch(args.Buttons)
			{
				case MessageBoxButtons.AbortRetryIgnore:
					if ( (args.Response != DialogResult.Abort)&&
						(args.Response != DialogResult.Retry)&&
						(args.Response != DialogResult.Ignore) )
					{
						validResponse = false;
					}
					break;
				case MessageBoxButtons.OK:
					if (args.Response != DialogResult.OK)
					{
						validResponse = false;
					}
					break;
				case MessageBoxButtons.OKCancel:
					if ( (args.Response != DialogResult.OK)&&
						(args.Response != DialogResult.Cancel) )
					{
						validResponse = false;
					}
					break;
				case MessageBoxButtons.RetryCancel:
					if ( (args.Response != DialogResult.Retry)&&
						(args.Response != DialogResult.Cancel) )
					{
						validResponse = false;
					}
					break;
				case MessageBoxButtons.YesNo:
					if ( (args.Response != DialogResult.Yes)&&
						(args.Response != DialogResult.No) )
					{
						validResponse = false;
					}
					break;
				case MessageBoxButtons.YesNoCancel:
					if ( (args.Response != DialogResult.Yes)&&
						(args.Response != DialogResult.No)&&
						(args.Response != DialogResult.Cancel) )
					{
						validResponse = false;
					}
					break;
				default:
					throw new ArgumentOutOfRangeException("Unhandled button type in UserMsg.ValidateResponse: " + args.Buttons);
			}

			if (!validResponse)
			{
				string failureMsg = "Invalid response for query.\n\nMessage = " + args.Message + 
					"\nValid responses = " + args.Buttons + "\nResponse received = " + args.Response;

				throw new UserMessageResponseErrorException(failureMsg);
			}
		}


		// make sure that any messages suppressed at the remote
		// machine are cleared.  If we do not clear these, and a user from
		// a previous call to run remote code, walks away without doing an
		// <AppStop>, messages that were auto-rejected because of a lack of
		// a client will be hanging about afterwards, potentially giving
		// someone incorrect information the next time we look at the last
		// suppressed messages.
		public static void PreRemoteRun()
		{
			PurgeSuppressedUserMessages();
		}

		private static void PurgeSuppressedUserMessages()
		{
			for (int i=0; i<mMaxNumSuppressedMessages; i++)
			{
				mSuppressedMessages[i]=null;
			}
		}

		private static void PushSuppressedUserMessage(MessageEventArgs args)
		{
			for (int i=mMaxNumSuppressedMessages-1; i>0; i--)
			{
				mSuppressedMessages[i] = mSuppressedMessages[i-1];
			}

			mSuppressedMessages[0] = args; 
		}

		public static void RegisterAutoResponse(string messageRegEx, DialogResult autoResponse)
		{
			RegisterAutoResponse(messageRegEx, autoResponse, string.Empty);
		}

		public static void RegisterAutoResponse(string messageRegEx, DialogResult autoResponse, string data)
		{
			foreach(MessageAutoResponse mar in mMessageAutoResponseMap)
			{
				if (messageRegEx == mar.MessageRegEx)
				{
					return;
				}
			}

			mMessageAutoResponseMap.Add(new MessageAutoResponse(messageRegEx, autoResponse, data));
		}

		public static void UnregisterRemoteAutoResponse(string messageRegEx)
		{
			ArrayList toRemove = new ArrayList();
			foreach(MessageAutoResponse mar in mMessageAutoResponseMap)
			{
				if (messageRegEx == mar.MessageRegEx)
				{
					toRemove.Add(mar);
				}
			}

			foreach(MessageAutoResponse mar in toRemove)
			{
				mMessageAutoResponseMap.Remove(mar);
			}
		}

		private struct MessageAutoResponse
		{
			private readonly string mMessageRegEx;
			public string MessageRegEx { get { return mMessageRegEx; } }

			private readonly DialogResult mAutoResponse;
			public DialogResult DialogResult { get { return mAutoResponse; } }

			private readonly string mData;
			public string Data { get { return mData; } }

			public MessageAutoResponse(string messageRegEx, DialogResult autoResponse, string data)
			{
				mMessageRegEx = messageRegEx;
				mAutoResponse = autoResponse;
				mData = data;
			}
		}

		private struct UserResponsePair
		{
			private readonly DialogResult mDialogResult;
			public DialogResult DialogResult { get { return mDialogResult; } }

			private readonly string mData;
			public string Data { get { return mData; } }

			public UserResponsePair(DialogResult dialogResult, string data)
			{
				mDialogResult = dialogResult;
				mData = data;
			}
		}

		private static MessageAutoResponse GetAutoResponse(string message)
		{
			foreach(MessageAutoResponse mar in mMessageAutoResponseMap)
			{
				if (Regex.IsMatch(message, mar.MessageRegEx))
				{
					return mar;
				}
			}

			//if we make it to this point, then we didn't find a registered response
			throw new UserMessageResponseErrorException(
				"Action aborted because a message requiring user input was suppressed: '" +
				message + "'");
		}

		public static void RemoteStop()
		{
		    if (sDataInputDlg != null)
		    {
		        sDataInputDlg.Cancel();
		    }
		}

	    public static void RemoteClose()
        {
            if ((CurrentMessage!=null)&&
                (CurrentMessage.DlgStatus==UserMsgDlg.EDlgStatus.active))
            {
                CurrentMessage.DlgStatus=UserMsgDlg.EDlgStatus.redirected;

                if (CurrentMessage.InvokeRequired)
                {
                    MethodInvoker mi = delegate
                    {
                        CurrentMessage.Close();
                    };
                    CurrentMessage.Invoke(mi);
                }
                else
                {
                    CurrentMessage.Close();
                }
            }
        }

		public static void ReportInternalSettings()
		{
			if (InternalSettingsMgr.I.ActiveSettings.Count>0)
			{
				string msgText = "The following internal settings are active:\n\n";

				foreach(InternalSettingsMgr.NameValuePair nvp in InternalSettingsMgr.I.ActiveSettings)
				{
					msgText += nvp.Name + " " + nvp.Value + "\n";
				}

				Tell(msgText, EMsgType.Info);
			}
		}


		public static void AnalyzeTimeouts()
		{
			//write out the timeout results
			List<string> logEntries = new List<string>();
			StreamReader reader = new StreamReader(s_strPathFile);
			StreamWriter antWriter = new StreamWriter(System.IO.Path.Combine(s_strPath, "timeouts.txt"));
			
			while(!reader.EndOfStream)
			{
				string line = reader.ReadLine();
				if (line.ToLower().Contains("timeoutreport"))
				{
					antWriter.WriteLine(line);	
					
					if (line.ToLower().Contains(" label="))
					{
						logEntries.Add(line);	
					}
				}
			}

			reader.Close();
			antWriter.Close();

			mGenerateTimeoutStats(logEntries);
		}

		private static void mGenerateTimeoutStats(List<string> logEntries)
		{
			Hashtable statsByLabel = new Hashtable();
			foreach(string entry in logEntries)
			{
				string label = mExtractLabel(entry);

				TimeoutStat stat = null;
				if (statsByLabel.ContainsKey(label))
				{
					stat = (TimeoutStat)statsByLabel[label];
				}
				else
				{
					stat = new TimeoutStat();
					statsByLabel.Add(label, stat);
				}

				
                string[] entries = entry.TrimEnd('\'').Split('|');
				double newValue = double.Parse(entries[1]);
				stat.AddValue(newValue);
			}

			{
				StreamWriter antWriter = new StreamWriter(System.IO.Path.Combine(s_strPath, "timeoutstats.txt"));
				foreach(DictionaryEntry de in statsByLabel)
				{
					string output = de.Key + ":";
					TimeoutStat tempStat = (TimeoutStat)de.Value;
					output += " Count=" + tempStat.Count;
					output += " Min=" + tempStat.Min;
					output += " Max=" + tempStat.Max;
					output += " Mean=" + tempStat.Mean;
					output += " STD=" + tempStat.STD;
					antWriter.WriteLine(output.TrimEnd(','));
				}
				antWriter.Close();
			}
		}

		class TimeoutStat
		{
			private long mCount;
			public long Count { get { return mCount; } }

			private double mMin = Double.MaxValue;
			public double Min { get { return mMin; } }

			private double mMax = Double.MinValue;
			public double Max { get { return mMax; } }
			
			private double mSum;
			private double mSumSq;

			public double Mean { get { return mSum/mCount; } }
			public double STD { get { return Math.Sqrt((mCount * mSumSq - Math.Pow(mSum,2))/((double)mCount*(mCount-1))); } }

			public void AddValue(double value)
			{
				if (value < mMin) mMin = value;
				if (value > mMax) mMax = value;
				mCount++;
				mSum += value;
				mSumSq += (value*value);
			}
		}

		private static string mExtractLabel(string logEntry)
		{
			int index = logEntry.ToLower().IndexOf(" label='")+" label='".Length;
			string bracketedLabel = logEntry.Substring(index, logEntry.Length-index);
			int closingQuoteIndex = bracketedLabel.IndexOf("'");
			bracketedLabel = bracketedLabel.Substring(0, closingQuoteIndex);

			return bracketedLabel;
		}

	}
}
