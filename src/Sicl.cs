using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using Agilent.Infiniium.AppFW.Basics;
using Agilent.Infiniium.AppFW.Remote;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace RalroTra{
  /// <summary>
  /// Represents the scope instance and all methods supported.  
  /// </summary>
  /// <remarks>
  /// Use:
  /// <example>
  /// mySicl = Sicl.Create(myDevice);
  /// </example>
  /// where myDevice is the specified <see cref="RalroTra.SiclDevice"/>.
  /// <para>  An exception is thrown if the specified Device is <c>null</c>.
  /// </para>
  /// </remarks>
  public partial class Sicl {
    private const string mMutexName = "AgilentScopeAppAccess";
    private const int I_ERR_TIMEOUT = 15;
    private const int I_ERR_NOERROR = 0;
    private const int I_TERM_MAXCNT = 1;
    private const int I_TERM_CHR = 2;
    private const int I_TERM_END = 4;
    private const string IgnoreError = "-222";
    private int? mFrameVersion = null;
    public class SiclAction {      
      public SiclAction(SiclActionType type, string context){
        ActionType = type;
        Context = context;
        TimeStamp = DateTime.Now;
      }

      public override string ToString() {
        return "[" + TimeStamp.Hour + ":" + TimeStamp.Minute + ":" + TimeStamp.Second + "." + TimeStamp.Millisecond + "]" + ActionType.ToString() + ", " + Context;
      }

      private SiclActionType ActionType;
      private DateTime TimeStamp;
      private string Context = string.Empty;
    }

    /// <summary> Turn on error suspension.  
    /// </summary>
    /// <remarks>
    /// The application will suspend SICL error messages when sent commands to scope.
    /// To resume errors, call ResumeErrors().
    /// </remarks>
    public void SuspendErrors() {
      mLastReportErrors = sReportErrors;
      sReportErrors = false;
    }
  
    /// <summary> Turn on error reporting.  
    /// </summary>
    /// <remarks>
    /// The application will resume SICL error reporting when sending commands to scope.
    /// </remarks>
    public void ResumeErrors() {
      ClearErrorQueue();
      sReportErrors = mLastReportErrors;
    }

    /// <summary>Returns the frame version read from the connected device.
    /// </summary>
    public int FrameVersion {
      get {
        if( InternalSettingsMgr.I.NoScope )
          return 0;

        if( !mFrameVersion.HasValue ){
          mFrameVersion = mReadFrameVersion();
        }
        return mFrameVersion.Value;
      }    
    }

    private int mReadFrameVersion() {
      string ver = "0";
      long oldTimeout = Timeout;
      Timeout = 10000; // *IDN can sometimes take a while, such 3+ seconds at 54810B.

      try {
        Query("*IDN?");  // Adding this statement avoids the subsequent exception thrown on X.5x.x machines.
      } catch {
        Timeout = oldTimeout;
        throw;
      }
      try {
        Timeout = 1000; // we will use a short time out because some oscope models do not recognize this newer command.
        bool readVersion = Query(":SYSTEM:DATA:VERIFY? 'FRAM:VERS'").Trim() == "1";
        if( readVersion ){
          ver = Query(":SYSTEM:DATA:VALUE? 'FRAM:VERS'").Trim();
        }
      } catch( Sicl.SiclIOTimeoutException ){
        ClearErrorQueue();
      } finally {
        Timeout = oldTimeout;
      }
      try {
        return int.Parse(ver);
      } catch( System.Exception e ){
        throw new System.IO.IOException( ver + " is an invalid frame version", e );
      }
    }

    private static void sAddActionHistory(SiclActionType action, string Context) {
      if( !sSupressOutputLog ) {
        if( RecentActions.Count > MaxQueue ) {
          RecentActions.Dequeue();
        }
        SiclAction newAction = new SiclAction(action, Context);
        RecentActions.Enqueue(newAction);
      }
    }

    /// <summary>Returns the recent actions as text, one action per line.
    /// </summary>
    public static string sDumpHistory() {
      StringBuilder history = new StringBuilder(500);
      history.Append("\r\n\r\nAction History:\r\n");
      foreach( SiclAction action in RecentActions ) {
        history.Append(action.ToString());
        history.Append("\r\n");
      }
      return history.ToString();
    }

    // Takes the scope-access mutex, waiting while another connection holds it; a connection
    // takes it once, however often it is asked.
    private void mGetMutex() {
      if( mHoldsMutex ) return;
      if( mMutex == null ) mMutex = new System.Threading.Mutex(false, mMutexName);
      mMutex.WaitOne();
      mHoldsMutex = true;
    }

    private void mReleaseMutex() {
      if( !mHoldsMutex ) return;
      mHoldsMutex = false;
      mMutex.ReleaseMutex();
    }

    private System.Threading.Mutex mMutex;
    private bool mHoldsMutex = false;

    public static bool sReportErrors = true;  // SuspendErrors() and ResumeErrors() are preferred interface.
  
    public static int MaxQueue = 1000;
    public static Queue RecentActions = new Queue();
    private static DateTime StartTime = System.DateTime.Now;

    private string mLastCmd = "";
    private bool mLastReportErrors = true;
  
    // The default timeout is set to 30s on construction.
    // It may be overridden at runtime through the Timeout property.
    private bool mDeviceClearAfterTimeout = true;
    private long mTimeout = 30000;
    private static long msDefaultTimeout = 30000;
    private static bool msDefaultTimeoutForced = false;
    private bool mFailOnIclearTimeout = true;

    //*************************************************************************
    //*** Extern SICL functions
    //*************************************************************************

    /// <summary> Extern SICL call for iopen function.  See sicl reference docs.
    /// </summary>
    [DllImport( "sicl32.dll", CallingConvention = CallingConvention.Cdecl )] 
    private static extern short iopen( string addr );

    [DllImport( "sicl32.dll", CallingConvention = CallingConvention.Cdecl )] 
    private static extern IntPtr igeterrstr( int errorcode );  // the library's own text: read it, never free it

    [DllImport( "sicl32.dll", CallingConvention = CallingConvention.Cdecl ) ]
    private static extern unsafe short iread(short inst, [In,Out][MarshalAs(UnmanagedType.LPArray,SizeConst=2048)] byte[] output,int bufsize,short *reason, int * actual);

    [DllImport( "sicl32.dll", EntryPoint = "iread", CallingConvention=CallingConvention.Cdecl) ]
    private static extern unsafe short ireadbstar(short inst, byte* output, int bufsize, short* reason, int* actual);

    [DllImport("sicl32.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int iwrite(short inst, [In, Out][MarshalAs(UnmanagedType.LPArray)] char[] output, int datalen, short endi, int* actual);

    [DllImport("sicl32.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int iwrite(short inst, byte[] output, int datalen, short endi, int* actual);

    [DllImport("sicl32.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int ifwrite(short inst, [In, Out][MarshalAs(UnmanagedType.LPArray)] char[] output, int datalen, short endi, int* actual);

    [DllImport( "sicl32.dll", CallingConvention = CallingConvention.Cdecl ) ]
    private static extern int iclose( int inst );

    [DllImport( "sicl32.dll", CallingConvention=CallingConvention.Cdecl) ]
    private static extern unsafe long igettimeout(int inst, long* tval);

    [DllImport( "sicl32.dll", CallingConvention=CallingConvention.Cdecl) ]
    private static extern unsafe long ilangettimeout(int inst, long* tval);
    
    [DllImport( "sicl32.dll", CallingConvention=CallingConvention.Cdecl) ]
    private static extern int itimeout(int inst, long tval);

    [DllImport( "sicl32.dll", CallingConvention=CallingConvention.Cdecl) ]
    private static extern int ilantimeout(int inst, long tval);

    [DllImport( "sicl32.dll", CallingConvention=CallingConvention.Cdecl) ]
    private static extern int iclear( int inst );

    [DllImport( "sicl32.dll", CallingConvention=CallingConvention.Cdecl) ]
    private static extern int ilocal( int inst );

    [DllImport( "sicl32.dll", CallingConvention=CallingConvention.Cdecl) ]
    private static extern int igeterrno();

    [DllImport( "sicl32.dll", CallingConvention=CallingConvention.Cdecl) ]
    private static extern void I_ERROR_NO_EXIT();

    [DllImport( "sicl32.dll", CallingConvention=CallingConvention.Cdecl) ]
    private static extern void I_ERROR_EXIT();
  }
}
