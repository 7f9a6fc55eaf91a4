using System;
using System.Text;
using System.Windows.Forms;
using Agilent.Infiniium.AppFW.Remote;
using Agilent.Infiniium.AppFW.Basics;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace RalroTra {
    public partial class Sicl {
      public bool DeviceClearAfterTimeout {
        get { return mDeviceClearAfterTimeout; }
        set { mDeviceClearAfterTimeout = value; }
      }

      public bool FailOnIclearTimeout {
        get { return mFailOnIclearTimeout; }
        set { mFailOnIclearTimeout = value; }
      }

      public static Sicl Create(SiclDevice device) {
        return new Sicl(device);
      }

      // Class constructor is hidden externally; use Create.
      private Sicl(SiclDevice Device, ITraceOutput Debugger) {
        if( Debugger == null ) {
          mTraceOutput = false;
        } else {
          mTraceOutput = true;
          mDebuggerOutput = Debugger;
        }
        if( Device == null ) throw new Exception("Specified SICL Device is null" );
        
        mDevice = Device;
      }
      private Sicl(SiclDevice Device) : this(Device, null){
      }

      // Return readonly device name
      /// <summary>Returns the name of the connected device (e.g. "MyLeCroyOscope").
      /// 
      /// </summary>
      public string DeviceName {
        get { return mDevice.DeviceName; }
      }

      /// <summary>Returns a friendlier version of the name of the connected device (e.g. "My Le Croy Oscope").
      /// 
      /// </summary>
      public string DeviceNameFriendly {
        get { return mDevice.DeviceNameFriendly; }
      }

      /// <summary>Returns the address used to connect to device (e.g. "GPIB::1").
      /// 
      /// </summary>
      public string DeviceAddress {
        get { return mDevice.Address; }
      }

      /// <summary>Sets the internal timeout record to 0.
      /// Call this at the start of a test or series of queries (i.e, a test).
      /// </summary>
      /// <remarks>
      /// The SetupQueryErrorHandler and ClearQueryErrors functions both perform
      /// the same function and may be called instead of this call, which will eventually be deprecated.
      /// </remarks>
      public void SetupQueryErrorHandler() {
        mQueryTimeoutOccurred = false;
      }

      /// <summary>Clears the internal tally of query errors.
      /// </summary>
      /// <remarks>Added to eventually replace SetupQueryErrorHandler call, which will be
      /// deprecated.</remarks>
      public void ClearQueryErrors() {
        mQueryTimeoutOccurred = false;
      }

      /// <summary>Returns the device's short error query result when handle errors are checked, otherwise 0.
      /// </summary>
      public int PopError() {
        int Error = 0;
        try {
          sSupressOutputLog = true;
          if( mDevice.CheckHandleError ) {
            Error = QueryInt(mDevice.ShortErrorQuery);
          }
        } catch( Sicl.SiclIOTimeoutException ) {
          DeviceClear();
        } finally {
          sSupressOutputLog = false;
        }
        return Error;
      }

      /// <summary>Clears the error queue.  Returns number of errors in queue.
      /// </summary>
      public int ClearErrorQueue() {
        int count = 0;

        try {
          sSupressOutputLog = true;
          // first, the handle interface errors.
          if( mDevice.CheckHandleError ) {
            count = this.ClearErrors(mDevice.HandleFullErrorQuery);
          }

          // next, the regular SCPI errors
          count += this.ClearErrors(mDevice.FullErrorQuery); // empty SCPI error queue
        } catch( Sicl.SiclIOTimeoutException ) {
          DeviceClear();

        } finally {
          sSupressOutputLog = false;
        }

        return count;
      }

      /// <summary>Internal function used by ClearErrorQueue.
      /// </summary>
      private int ClearErrors(string query) {
        int count = 0;
        string reply = Query(query);
        while( mIsAnyError(reply) ) {
          if( mIsUnignorableError(reply) ) count++;
          reply = Query(query);
        }

        return count;
      }

      /// <summary>Clears the error/status registers of (newer) supported oscope models.  
      /// Like calling SCPI "*CLS" command.</summary>
      public void Cls() {
        if( mInst != 0 )
          Output("*CLS");
      }

      /// <summary>Sends a SICL device clear to supported oscope models.</summary>
      public void DeviceClear() {
        if( mDevice.ConnectionMethod == SiclDevice.ConnectionType.SCPI_SOCKET )
          return;

        if( mInst != 0 ) {
          long oldTimeout = Timeout;
          bool oldClearAfterTimeout = mDeviceClearAfterTimeout;
          try {
            if( mFailOnIclearTimeout ) {
              Timeout = 30000;
            }

            int error = iclear(mInst);
            if( error == 0 ) {
              mLastCmd = "<DeviceClear>";
            } else {
              mLastCmd = "<DeviceClear> (timed out!)";
            }

            if( mFailOnIclearTimeout ) {
              mDeviceClearAfterTimeout = false;  // a clear that timed out is not cleared again
              HandleError(error);
            }
          } finally {
            mDeviceClearAfterTimeout = oldClearAfterTimeout;
            if( mFailOnIclearTimeout ) {
              Timeout = oldTimeout;
            }
          }
        }
      }

      /// <summary>Sets SICL timeout in millisecond, which determines how long the
      /// address will wait between SICL calls before throwing a timeout exception. 
      /// By default the device's default timeout is used.
      /// </summary>
      public long Timeout {
        get {
          if( mTimeoutForced ){
            return mTimeout;
          }
          if( msDefaultTimeoutForced ){
            return msDefaultTimeout;
          }
          return mDevice.DefaultTimeoutMs;
        }
        set {
          mTimeoutForced = true;  // value might have to be the same as current timeout!
          mTimeout = value;
          if( mConnected ) {
            mSetTimeout();
          }
        }
      }

      public static long DefaultTimeout{
        get { return msDefaultTimeout;  }
        set {
          if( value == -1){
            msDefaultTimeoutForced = false;
            return;
          }
          msDefaultTimeoutForced = true;
          msDefaultTimeout = value;
        }
      }

      private void mSetTimeout() {
        switch( mDevice.ConnectionMethod ) {
        case SiclDevice.ConnectionType.SCPI_SICL_LAN:
          mSetTimeoutSicl();
          break;
        case SiclDevice.ConnectionType.SCPI_SOCKET:
          mSetTimeoutSocket();
          break;
        default:
          throw new System.Exception("Unknown Connection Method");
        }
      }

      private void mSetTimeoutSocket() {
        mTCPClient.SendTimeout = mTCPClient.ReceiveTimeout = (int)Timeout;
      }

      private unsafe void mSetTimeoutSicl() {
        int value = itimeout(mInst, Timeout);  // should return 0 for valid return.
        mLastCmd = "<itimeout(" + Timeout + ")>";  // Show this as a command, feeble trick to access HandleError after calling itimeout.
        HandleError(value);

        long tv;
        igettimeout(mInst, &tv);
        if( tv > 5000000 ) System.Diagnostics.Debugger.Break();
      }

      // Verify that a connection to the scope has been made.
      /// <summary>
      /// Sets the timeout and attempts to connect to the scope.   If successful, it calls <see cref="RalroTra.Sicl.ClearErrorQueue"/>.
      ///  If unsuccessful, it throws a <see cref="Sicl.SiclIOException"/>.
      /// </summary>
      /// <param name="timeoutMillis">The timeout in milliseconds.</param>
      public bool Connect(long timeoutMillis) {
        this.Timeout = timeoutMillis;
        return Connect();
      }

      /// <summary>
      /// Attempts to connect to the scope using sicl iopen or a socket.   If successful, it calls <see cref="RalroTra.Sicl.ClearErrorQueue"/>.
      ///  If unsuccessful, it throws a <see cref="Sicl.SiclIOException"/>.
      /// </summary>
      public bool Connect() {
        if( InternalSettingsMgr.I.NoScope){
          return true;
        }

        sSupressOutputLog = false;

        try {
          mGetMutex();
          if (mConnected) {
            return true;
          } else {
            // Is this required to ensure Test Automation programs connect correctly?
            // Ordinarily, I suppose the machine's default settings will suffice.
            // But for some reason, one machine failed with a different Thread culture.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
            culture.NumberFormat.NumberDecimalSeparator = ".";
            culture.NumberFormat.NumberGroupSeparator = ",";
           
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;

            // do the actual connection.
            bool result = mLowLevelConnect();
            return result;
          }
        } catch( System.IO.IOException ) {
          mReleaseMutex();
          throw new Sicl.SiclIOException("Could not connect to device at " + mDevice.FormattedAddress + ".\nPlease verify that the device is present.");
        }
      }

      private bool mLowLevelConnect() {
        bool result;

        DateTime start = DateTime.Now;
        
        switch( mDevice.ConnectionMethod ) {
        case SiclDevice.ConnectionType.SCPI_SICL_LAN:
          result = mLowLevelConnectSicl();
          break;
        case SiclDevice.ConnectionType.SCPI_SOCKET:
          result = mLowLevelConnectSocket();
          break;
        default:
          throw new System.Exception("Unknown Connection Method");
        }

        double delta = DateTime.Now.Subtract(start).TotalMilliseconds;
        string deltaStr = string.Format("{0:g} ms",delta);
        string info = "\n" + deltaStr;
        if( delta > 800 )
          info += "   ~!!! Slow Connection Time !!!~\n";
        
        sAddActionHistory(SiclActionType.CONNECT, info);
        return result;
      }

      private unsafe bool mLowLevelConnectSicl() {
        ClearQueryErrors();
        SetupQueryErrorHandler();

        mInst = -1;
        int tries = mDevice.RetryConnectCount;
        do {
          if (mInst == 0)
            System.Threading.Thread.Sleep(500);
          mInst = iopen(mDevice.FormattedAddress);
          if (mInst != 0)
            break;
        } while (--tries > 0);

        if( mInst != 0 ) {
          itimeout( mInst, Timeout );    //set timeout of io, sets ill timeout directly
          ilantimeout(mInst, Timeout + 1000);    // set lan connection timeout a little longer
          ClearErrorQueue(); // I am not sure we ever really need to do this. Cannot harm either, though.
          long tv;
          igettimeout(mInst, &tv);
          mConnected = true;
        } else {
          mReleaseMutex();
          throw new Sicl.SiclIOException("Could not connect to device at " + mDevice.FormattedAddress + ".\nPlease verify that the device is present.");
        }
        return (mInst != 0);
      }

      private bool mLowLevelConnectSocket() {
        ClearQueryErrors();

        try {
          mTCPClient = new System.Net.Sockets.TcpClient();
          mSetTimeout();
          mTCPClient.Connect(mDevice.Address, mDevice.Port);
          mInst = -1;
          mTCPStream = mTCPClient.GetStream();
          ClearErrorQueue(); // I am not sure we ever really need to do this. Cannot harm either, though.
          mConnected = true;
        } catch( System.Exception ex ) when( ex is System.IO.IOException || ex is SocketException ){
          mReleaseMutex();
          throw new Sicl.SiclIOException("Could not connect to device at " + mDevice.Address + ".\nPlease verify that the device is present.");
        }

        return mConnected;
      }

      private void mLowLevelDisconnectSocket() {
        mTCPClient.Close();
      }

      private void mLowLevelDisconnectSicl() {
        if( mInst != 0 ) {
          Local();  // Local() will return quickly even with lost ethernet connection.
          iclose( mInst );  // iclose alone may take much longer than desired on lost connection.
        }
      }

      private void mLowLevelDisconnect() {
        switch( mDevice.ConnectionMethod ) {
        case SiclDevice.ConnectionType.SCPI_SICL_LAN:
          mLowLevelDisconnectSicl();
          break;
        case SiclDevice.ConnectionType.SCPI_SOCKET:
          mLowLevelDisconnectSocket();
          break;
        default:
          throw new System.Exception("Unknown Connection Method");
        }
      }
      
      // End connection.
      /// <summary>
      /// Attempts to disconnect from the scope.   If unsuccessful, 
      /// it throws a <see cref="Sicl.SiclIOException"/>.  Always calls mReleaseMutex.
      /// </summary>
      public void Disconnect() {
        try {
          mLowLevelDisconnect();
          mConnected = false;
        } catch( System.IO.IOException ex ) {
          mReleaseMutex();
          throw new Sicl.SiclIOException("Error Disconnecting from " + mDevice.FormattedAddress + "\nIOException: " + ex.ToString());
        } finally {
          mReleaseMutex();
        }
      }

      /// <summary>Returns the Sicl handle as a short.  May be more useful to use properties and methods, but 
      /// this is here just in case you really need the handle.
      /// </summary>
      public short GetHandle() {
        return mInst;
      }

      // check if function call was OK, if not, throw a descriptive exception.
      private void HandleError(int error_code) {
        try {
          mLastError = error_code;  // hold onto the error code for a second refence to it when we need something within our own code.
          switch( error_code ) {
          case I_ERR_NOERROR:
            break;
          case I_ERR_TIMEOUT:
            throw new Sicl.SiclIOTimeoutException("timeout after issuing command: " + mLastCmd);
          default:
            throw new System.IO.IOException("error after sending gpib cmd: " + mLastCmd + "lasterror: " + Marshal.PtrToStringAnsi(igeterrstr(error_code)));
          }
        } catch( Sicl.SiclIOTimeoutException ) {
          if( mDeviceClearAfterTimeout ) {
            DeviceClear();
          }

          throw;
        }
      }

      static byte[] TempByte = new byte[2];
      public unsafe byte ReadByte() {
        short reason = 0;
        int actual = 0;
        int error;

        byte value;

        try {
          error = iread(mInst, TempByte, 1, &reason, &actual);
          HandleError(error);
          if( actual != 1 ) {
            if( reason == I_TERM_CHR || reason == I_TERM_END ) {
              throw new Sicl.SiclIOReadEndedException("");
            }

            throw new System.IO.IOException("error sending gpib cmd, actual: " + actual + ", reason: " + reason + ", lasterror: " + Marshal.PtrToStringAnsi(igeterrstr( mLastError )) );

          } else {
            value = TempByte[0];

          }
        } catch( System.IO.IOException ex ) {
          throw new Sicl.SiclIOException("Error Reading Binary data from " + mDevice.FormattedAddress +
            "\n reason: " + reason + ", requested size: " + 1 + ", actual: " + actual +
            "\nIOException: " + ex.ToString());
        }

        return value;
      }
      
      public byte[] ReadBinary(int size, ref int actual) {
        return ReadBinary(0, size, ref actual, null);
      }

      public byte[] ReadBinary(int size, ref int actual, byte[] output) {
        return ReadBinary(0, size, ref actual, output);
      }

      /// <summary>Reads size bytes from the scope using the SICL function iread.  The function will assign output to the read data.
      /// The function returns an array of bytes, but the return is just the same as output.  If output is null, then the function
      /// will allocate the return as needed.
      /// 
      /// Note the actual output is returned as a ref parameter common for read functions.
      /// </summary>
      private unsafe byte[] mReadBinarySicl(int offset, int size, ref int actual, byte[] output) {
        // This function does the real work for all the ReadBinary calls and uses the internal iread sicl functions.
        short reason = 0;
        int actual_c = 0;

        // avoid common - but legal - alias problem
        if( output == null ) {
          output = new byte[offset + size];
        }

        try {
          if( offset == 0 ) {
            int sicl_error = iread(mInst, output, size, &reason, &actual_c);
            HandleError(sicl_error);
          } else {
            fixed( byte* pin = &output[offset] ) {
              // assume that HandleError is going to be called, as ireadbstar is usually expected to Timeout.
              int sicl_error = ireadbstar(mInst, pin, size, &reason, &actual_c);
              if( sicl_error != 0 ) {
                this.HandleError(sicl_error);
              }
            }
          }
          actual = actual_c;

          if( actual != actual_c ) {
            if( reason == I_TERM_CHR || reason == I_TERM_END ) {
              throw new Sicl.SiclIOReadEndedException("");
            }
            // if the reason is another one, we can't really say anything useful - it is
            // not needed for our application
          }
          return output;
        } catch( System.IO.IOException ex ) {
          throw new Sicl.SiclIOException("Error Reading Binary data from " + mDevice.FormattedAddress +
            "\n reason: " + reason + ", requested size: " + size + ", actual: " + actual_c +
            "\nIOException: " + ex.ToString());
        }
      }

      private byte[] mReadBinarySocket(int offset, int size, ref int actual, byte[] output) {
        // This function does the real work for all the ReadBinary calls
        short reason = 0;
        int actual_c = 0;

        // avoid common - but legal - alias problem
        if( output == null ) {
          output = new byte[offset + size];
        }

        try {
          actual = mTCPStream.Read(output, offset, size);
          return output;
        } catch( System.IO.IOException ex ) {
          throw new Sicl.SiclIOException("Error Reading Binary data from " + mDevice.FormattedAddress +
            "\n reason: " + reason + ", requested size: " + size + ", actual: " + actual_c +
            "\nIOException: " + ex.ToString());
        }
      }

      /// <summary>
      /// </summary>
      /// <param name="offset">The offset into output where the read bytes are stored.</param>
      /// <param name="size">The number of bytes requested.</param>
      /// <param name="actual">The size returned in bytes.  This was a error checking mechanism in the API.  Subtract this from size to indicate residual error.</param>
      /// <param name="output">An allocated array of bytes by the user, which is the most likely case.  If it is null, the function will allocate the return as needed.</param>
      /// <returns>The destination array, which is of at least size of the original destination.</returns>
      /// <remarks>
      /// This function does the real work for all the ReadBinary calls.  
      /// </remarks>
      public byte[] ReadBinary(int offset, int size, ref int actual, byte[] output) {
        byte[] result;
        switch( mDevice.ConnectionMethod ) {
        case SiclDevice.ConnectionType.SCPI_SICL_LAN:
          result = mReadBinarySicl(offset, size, ref actual, output);
          break;
        case SiclDevice.ConnectionType.SCPI_SOCKET:
          result = mReadBinarySocket(offset, size, ref actual, output);
          break;
        default:
          throw new System.Exception("Unknown Connection Method");
        }

        return result;
      }

      /// <summary>A legacy function that lives with us still.
      /// </summary>
      public void ReadBinary(int size, byte[] output) {
        int Actual = 0;
        ReadBinary(size, ref Actual, output);
      }

      /// <summary>Read size bytes and allocate and return a buffer of read bytes.
      /// 
      /// </summary>
      public byte[] ReadBinary( int size) {
        int Actual = 0;
        return ReadBinary(0, size, ref Actual, null);
      }

      /// <summary>More or less useless,
      /// Read 2048 bytes to an allocated output.
      /// </summary>
      public string ReadInput() {
        int Actual = 0;
        byte[] values = ReadBinary(2048, ref Actual);
        string result = System.Text.Encoding.ASCII.GetString(values, 0, Actual);

        return result;
      }

      /// <summary>Read NumBytes into a string.
      /// ReadString(sizeof(int)) will work.
      /// </summary>
      public string ReadString(int NumBytes) {
        int Actual = 0;
        byte[] buffer = ReadBinary(NumBytes, ref Actual);
        string rString = System.Text.Encoding.ASCII.GetString(buffer, 0, Actual);
        return rString;
      }

      /// <summary>Reads the file specified by path and writes it to the device.
      /// </summary>
      public unsafe void WriteBinaryFile(string path) {
        try {
          byte[] Cmd = File.ReadAllBytes(path);
          mLastCmd = "<" + Cmd.Length + " bytes binary data>";
          int Actual;
          int error = iwrite(mInst, Cmd, Cmd.Length, 1, &Actual);
          HandleError(error);
        } catch( System.IO.IOException ex ) {
          throw new Sicl.SiclIOException("Error Writing Binary File to " + mDevice.FormattedAddress +
              ".\nFilename: " + path + "\nIOException: " + ex.ToString());
        }
      }

      private void CheckDigTimeout(string cmd, ErrorCallback Callback) {
        if( TimeoutOccurred ) {
          ClearQueryErrors();
          if( igeterrno() == I_ERR_TIMEOUT ) {
            if( cmd.ToUpper().IndexOf(":DIG") != -1 ) {
              DeviceClear(); // we must clear here too.
              if( sReportErrors )
                throw new Sicl.DigTimeoutException("Please verify that the proper signal is connected and try again.");
            } else {
              DeviceClear(); // we must clear here too.
              if( sReportErrors )
                throw new Sicl.SiclIOException("A Timeout after issuing the following command:\n" + cmd + "\nIs the correct signal connected to the scope?");
            }
            if( Callback != null ) {
              Callback(I_ERR_TIMEOUT, "Timeout issuing :" + cmd);
            }
          }
        }
      }

      // Make timeout accessible.
      public bool TimeoutOccurred {
        get { return mQueryTimeoutOccurred; }
      }

      // Fetch the numeric portion of the scope error code, which we can use to tell if hard
      // or soft error.
      private int GetErrorNum(string scopeErrorString) {
        Regex re = new Regex(@"^\s*([\+\-0-9]+),.*\n", RegexOptions.None);
        Match m = re.Match(scopeErrorString);

        if( !m.Success ) return 0;
        return int.Parse(m.Groups[1].Value);
      }

      /// <summary>
      /// Takes the specified file and runs each scpi command in the file on the scope (via Sicl::Output).   Checks it
      /// using Query calls and reports device errors to programmer.
      /// </summary>
      /// <param name="path">File path</param>
      /// <param name="subs">A substitution function.  Function takes a command line as string and returns another string (to use as commands).
      /// If you pass <c>null</c> no substitution is made.
      /// </param>
      /// <param name="ErrCallback">Error callback functional.  If given and error reporting is suspended, errors are sent to Callback(int errNum, string msg) instead of generating
      /// a thrown exception.
      /// </param>
      public void RunCmdFile( string path, SubstituteFn subs, ErrorCallback ErrCallback) {
        FileStream s = null;
        StreamReader r = null;
        try {
          s = new System.IO.FileStream(Utils.GetFile(path), FileMode.Open, FileAccess.Read);
          r = new StreamReader(s);
          string Cmd;
          int lineNum = 1;
          DeviceClear();
          while( (Cmd = r.ReadLine()) != null ) {
            Match m = reComment.Match(Cmd);
            if( !m.Success ) {  // not a comment.
              if( subs != null ) Cmd = subs(Cmd);

              System.Console.WriteLine("Sending Command: " + Cmd );
              Output(Cmd);
              string errorQuery = mDevice.GetFullErrorQuery();
              String errorStr;
              errorStr = Query(errorQuery);

              CheckDigTimeout(Cmd, ErrCallback);

              string subStr;
              if( Cmd.Length > 80 )
                subStr = Cmd.Substring(0, 80) + "...";
              else
                subStr = Cmd;
              if( mIsUnignorableError(errorStr) ) {
                // 033805 This is for fixing 86100A's mtest:enable on problem.
                bool somethingOpened = false;
                if( Cmd.ToUpper() == ":MTES:ENABLE ON" || Cmd.ToUpper() == ":MTEST:ENABLE ON" ) {
                  for( int i = 0; i < 2; i++ ) {
                    Output(Cmd);
                    errorStr = Query(mDevice.GetShortErrorQuery());
                    int queryCount = 0;
                    while( errorStr.Substring(0, mDevice.NoErrString.Length) != mDevice.NoErrString ) {
                      errorStr = Query(mDevice.GetFullErrorQuery());
                      queryCount++;
                      System.Console.WriteLine("iteration " + i + " error: " + errorStr);
                    }
                    if( queryCount == 0 ) { somethingOpened = true; break; } else
                      System.Console.WriteLine("Error sending " + Cmd + ", Iteration #" + i);
                    Disconnect();
                    Connect();
                  }
                }
                // 033805 End of added block.
                if( !somethingOpened ) {
                  if( sReportErrors )
                    throw new Sicl.SiclIOException("Device returned SICL Error in Command File: " + path + "\nLine #" + lineNum + ": " + subStr +
                      "\nError: " + errorStr);
                  else if( ErrCallback != null ) {
                    ErrCallback(GetErrorNum(errorStr), errorStr);
                  }
                }
              }
            }
            lineNum++;

          }
        } catch( System.IO.IOException ex ) {
          throw new Sicl.SiclIOException("Error running command file " + path + " at address " + mDevice.FormattedAddress +
          "\nIOException: " + ex.ToString());
        } finally {
          if( r != null )
            r.Close();
          if( s != null )
            s.Close();
        }
      }
      private bool mIsUnignorableError(string err) {
        if( (err == "") || (err == "\n") ||
          (err.Substring(0, mDevice.NoErrString.Length) == mDevice.NoErrString) ||
          (err.Substring(0, IgnoreError.Length) == IgnoreError) )
          return false;
        else
          return true;

      }
      /// <summary>This is the member code for the UI Error dialog box.   See the other intrepreation in the above mIsUnignorableError,
      /// which is much more relaxed in its evaluation of an error.
      /// </summary>
      /// <param name="err"></param>
      /// <returns></returns>
      private bool mIsAnyError(string err) {
        if( (err == "") || (err == "\n") ||
          (err.Substring(0, mDevice.NoErrString.Length) == mDevice.NoErrString) ){
          return false;
        } else {
          return true;
        }
      }

      /// <summary>Substitution applied to each command line of a command file before it is sent.
      /// </summary>
      public delegate string SubstituteFn(string input);

      /// <summary>Called in Run app.  Calls other RunCmdFile function without substitution argument.
      /// 
      /// </summary>
      public void RunCmdFile(string path, ErrorCallback ErrCallback) {
        RunCmdFile(Utils.GetFile(path), null, ErrCallback);
      }

      /// <summary>Outputs a query and converts response to bool.  This will throw <see cref="RalroTra.Sicl.DigTimeoutException"/>
      /// if timeout occurs (so check for this, e.g., ensure signals are connected properly.
      /// </summary>
      /// <param name="query">The string query (e.g. "one_plus_one=1+1")</param>
      /// <returns>true if answer is "+1"</returns>
      public bool QueryBool(string query) {
        return QueryBool(query, string.Empty);
      }

      /// <summary>Outputs a query and converts response to bool. 
      /// </summary>
      /// <param name="query">The string query (e.g. "one_plus_one=1+1")</param>
      /// <returns>true if answer is "+1"</returns>
      public bool QueryBool(string query, string traceLabel) {
        ClearQueryErrors();
          Output(query, traceLabel);
          string qstr = InternalSettingsMgr.I.NoScope ? "false" : ReadInput();

        bool result = false;
        Match m;
        m = reTrue.Match(qstr);
        if( m.Success ) { result = true; } else { result = false; }

        return result;
      }

      /// <summary>Outputs as query and converts response to double.  This may
      /// throw a <see cref="Sicl.SiclIOException"/> if the result is not valid (caused
      /// by serious overload condition on a networked host to the device.
      /// </summary>
      /// <param name="query">The string query</param>
      /// <returns>double</returns>
      public double QueryDouble(string query) {
        return QueryDouble(query, string.Empty);
      }

      /// <summary>Outputs as query and converts response to double.  This may
      /// throw a <see cref="Sicl.SiclIOException"/> if the result is not valid (caused
      /// by serious overload condition on a networked host to the device.
      /// </summary>
      /// <param name="query">The string query</param>
      /// <returns>double</returns>
      public double QueryDouble(string query, string traceLabel) {
        string qstr = InternalSettingsMgr.I.NoScope ? "0.0" : Query(query, traceLabel);
        double dbl = double.Parse(qstr);

        return dbl;
      }

      /// <summary>Outputs a query and converts response to an integer.  This may throw a
      /// <see cref="Sicl.SiclIOException"/> if the result is not valid (caused
      /// by serious overload condition on a networked host to the device).
      /// </summary>
      /// <param name="query">a query to use</param>
      /// <returns>the integer returned for the query</returns>
      public int QueryInt(string query) {
        return QueryInt(query, string.Empty);
      }

      /// <summary>Outputs a query and converts response to an integer.  This may throw a
      /// <see cref="Sicl.SiclIOException"/> if the result is not valid (caused
      /// by serious overload condition on a networked host to the device).
      /// </summary>
      /// <param name="query">a query to use</param>
      /// <returns>the integer returned for the query</returns>
      public int QueryInt(string query, string traceLabel) {
        string qstr = InternalSettingsMgr.I.NoScope ? "0" : Query(query, traceLabel);
        int i = int.Parse(qstr);

        return i;
      }

      /// <summary>SCPI Query with default log message.
      /// Returns a single read of the net input.  The returned string will include terminating bytes to indicate the
      /// end, e.g. newlines.
      /// 
      /// This function doesn't return until at least one byte has been read.
      /// </summary>
      public string Query(string query) {
        return Query(query, string.Empty);
      }

      /// <summary>SCPI Query.
      /// Returns a single read of the net input.  The returned string will include terminating bytes to indicate the
      /// end, e.g. newlines.
      /// 
      /// This function doesn't return until at least one byte has been read.
      /// </summary>
      /// <param name="query">A string message to send to the device.</param>
      /// <returns>The returned string.</returns>
      public string Query(string query, string traceLabel) {
        sSupressOutputLog = true;
        long savedTimeout = Timeout;
        if( InternalSettingsMgr.I.AnalyzeTimeouts ) { Timeout = 1000 * 3600; }
        DateTime timeAtStartOfQuery;
        try {
          ClearQueryErrors();  // Looks like problems with async signals if this is lower.
          timeAtStartOfQuery = System.DateTime.Now;
          Output(query, true);
        } finally {
          sSupressOutputLog = false;
        }
        string str = ( InternalSettingsMgr.I.NoScope ) ? "noscope" : ReadInput();
        System.TimeSpan responseTimeSpan;
        responseTimeSpan = System.DateTime.Now.Subtract(timeAtStartOfQuery);

        if( InternalSettingsMgr.I.AnalyzeTimeouts ) {
          double percentage = 100.0 * (savedTimeout - responseTimeSpan.TotalMilliseconds) / savedTimeout;
          string reportLine = "TimeoutReport: ";
          reportLine += ( string.IsNullOrEmpty(traceLabel) ) ? string.Empty : "Label='" + traceLabel + "' ";
          reportLine += "Query=" + query.TrimEnd('\n') + "|" + Convert.ToInt32(responseTimeSpan.TotalSeconds) + "|" + savedTimeout / 1000 + "|" + Convert.ToInt32(percentage);
          UserMsg.Tell(reportLine, UserMsg.EMsgType.Event);

          Timeout = savedTimeout;  // I can't think of anything that depends on resetting the timeout here.
        }

        string logInfo = query + "\r\n   <<" + str + "   Response Time: " + string.Format("{0:g} ms",responseTimeSpan.TotalMilliseconds) + "\n";
        if( responseTimeSpan.TotalMilliseconds > 0.5*Timeout ){
          logInfo += "   ~!!! Marginal Timeout of " + Timeout + " ms !!!~\n";
        } else if( responseTimeSpan.TotalMilliseconds > 3000 )
          logInfo += "   ~!!! Long Action !!!~\n";
        sAddActionHistory(SiclActionType.QUERY, logInfo);

        return str;
      }

      /// <summary>A wrapper for Output and <see cref="Sicl.SiclIOException"/>
      /// </summary>
      /// <param name="cmd">Sends cmd to device using <see cref="RalroTra.Sicl.Output(string)"/></param>
      /// <remarks>This checks the device's error queue and throws <see cref="Sicl.SiclIOException"/>
      /// or responds to user specified error hook.
      /// </remarks>
      public void CheckOutput(string cmd) {
        CheckOutput(cmd, null, string.Empty);
      }

      public void CheckOutput(string cmd, string traceLabel) {
        CheckOutput(cmd, null, traceLabel);
      }

      /// <summary>A wrapper for Output and <see cref="Sicl.SiclIOException"/>
      /// </summary>
      /// <param name="cmd">Sends cmd to device using <see cref="RalroTra.Sicl.Output(string)"/></param>
      /// <param name="ErrorCallback">User callback for error responses.   The signature for the callback is:
      /// <code>implementation void myOwnErrorCallback(int NumericError, string Message)</code>
      /// If no callback is specified, the error message is sent to a <see cref="Sicl.SiclIOException"/> exception
      /// </param>
      /// <remarks>
      /// This checks the device's error queue and throws <see cref="Sicl.SiclIOException"/>
      /// or responds to user specified error hook.
      /// </remarks>
      public void CheckOutput(string cmd, ErrorCallback ErrorCallback, string traceLabel) {
        Output(cmd, traceLabel);

        try {
          sSupressOutputLog = true;
          string errorQuery = mDevice.GetFullErrorQuery();
          string errorStr = Query(errorQuery);

          CheckDigTimeout(cmd, ErrorCallback);

          if( mIsUnignorableError(errorStr) ) {
            if( sReportErrors )
              throw new Sicl.SiclIOException("Device returned SICL Error running command: " + cmd + "\n Error: " + errorStr);
            else if( ErrorCallback != null ) {
              ErrorCallback(GetErrorNum(errorStr), errorStr);
            }
          }
        } finally {
          sSupressOutputLog = false;
        }
      }

      /// <summary>Sends cmd to the scope.</summary>
      /// <param name="cmd">Common command/query interface as defined in IEEE-488, e.g. ACQuire:AVERage:SUMMary? &lt;ExtraArgs&gt;.</param>
      /// <remarks>Returned Command Syntax that is displayed within angle brackets &lt;&gt; must be omitted unless otherwise noted.
      /// Braces {} indicates that only one parameter from the group is required. Do not enter braces.  SCPI commands are case-insensitive
      /// and may optionally be entered using the abbreviated format, with the short-form characters in upper case and long-form
      /// characters in lower case.  The short and long forms are discussed in SCPI documentation.  Valid command examples are:
      /// <c>Run, run, RUN, RUNL, Timebase:window:range?</c>
      /// </remarks>
      private unsafe void mOutputSicl(string cmd){
        if( mTraceOutput && mDebuggerOutput != null ) mDebuggerOutput.WriteLine( ">" + cmd );
        mLastCmd = cmd;
        int Actual;
        int error = iwrite(mInst, cmd.ToCharArray(0, cmd.Length), cmd.Length, (short)((mDevice.SendEndI)? 1 : 0) , &Actual);
        HandleError(error);
      }
      private void mOutputSocket( string cmd ){
        ASCIIEncoding encoding = new ASCIIEncoding();
        string s = cmd + "\n";
        byte[] outCmd = encoding.GetBytes(s);
        mTCPStream.Write(outCmd, 0, outCmd.Length);
        if( mTraceOutput && mDebuggerOutput != null ) mDebuggerOutput.WriteLine( ">" + cmd );
        mLastCmd = cmd;
      }

      // Sends cmd to the scope.
      /// <summary>
      /// Sends cmd to the scope.
      /// </summary>
      /// <param name="cmd">Common SCPI command/query string.</param>
      public void Output(string cmd) {
        Output(cmd, false, string.Empty);
      }

      public void Output(string cmd, bool isQuery) { Output(cmd, isQuery, string.Empty); }

      public void Output(string cmd, string traceLabel) {
        Output(cmd, false, traceLabel);
      }

      public void Output(string cmd, bool isQuery, string traceLabel) {
        DateTime timeAtStartOfOutput = System.DateTime.Now;
        sAddActionHistory(SiclActionType.CMD, cmd);
        if( InternalSettingsMgr.I.NoScope ) return;
        long savedTimeout = Timeout;
        if( !isQuery && InternalSettingsMgr.I.AnalyzeTimeouts ) { Timeout = 1000 * 3600; }
        switch( mDevice.ConnectionMethod ) {
        case SiclDevice.ConnectionType.SCPI_SICL_LAN:
          mOutputSicl(cmd);
          break;
        case SiclDevice.ConnectionType.SCPI_SOCKET:
          mOutputSocket(cmd);
          break;
        default:
          throw new System.Exception("Unknown Connection Method");
        }
        if( !isQuery && InternalSettingsMgr.I.AnalyzeTimeouts ) {
          System.TimeSpan responseTimeSpan;
          responseTimeSpan = System.DateTime.Now.Subtract(timeAtStartOfOutput);
          double percentage = 100.0 * (savedTimeout - responseTimeSpan.TotalMilliseconds) / savedTimeout;

          string reportLine = "TimeoutReport: ";
          reportLine += ( string.IsNullOrEmpty(traceLabel) ) ? string.Empty : "Label='" + traceLabel + "' ";
          reportLine += "Output=" + cmd.TrimEnd('\n') + "|" + Convert.ToInt32(responseTimeSpan.TotalSeconds) + "|" + savedTimeout / 1000 + "|" + Convert.ToInt32(percentage);
          UserMsg.Tell(reportLine, UserMsg.EMsgType.Event);

          Timeout = savedTimeout;  // I can't think of anything that depends on resetting the timeout here.
        }

      }

      /// <summary>Executes ilocal function from sicl.dll.  Sets the oscope
      /// to local mode.
      /// </summary>
      public int Local() {
        return ilocal(mInst);
      }

      public override bool Equals(object right) {
        // The member equals function might not be useful, since it calls Query("*IDN?").
        // If you are going to compare a lot of sicl objects, this could be problematic.
        if( right == null ) return false;
        if( ReferenceEquals(this, right) ) return true;
        if( GetType() != right.GetType() ) return false;
        return mCompareMembers(this, right as Sicl);
      }

      public override int GetHashCode() {
        return Query("*IDN?").GetHashCode();  // this is the only unique member data in the class ?!? .... not necessarily ....
      }

      private static bool mCompareMembers(Sicl left, Sicl right) {
        string idnLeft = left.Query("*IDN?");
        string idnRight = right.Query("*IDN?");

        return idnLeft == idnRight;
      }

      // It mostly tells you what went wrong during SCPI communication with the DSO.
      /// <summary>
      /// General SICL exception.
      /// </summary>
      public class SiclIOException : System.Exception {
        public SiclIOException(string str) : base(str) { }
        public string ActionHistory {
          get {
            if( mHistory == null ) {
              mHistory = Sicl.sDumpHistory();
            }
            return mHistory;
          }
        }
        private string mHistory;
      }

      /// <summary>
      /// Indicates a sicl read operation was terminated prematurely, e.g., before scpi send char was read by client.
      /// </summary>
      public class SiclIOReadEndedException : SiclIOException {
        public SiclIOReadEndedException(string str) : base(str) { }
      }
      /// <summary>
      /// Indicates a timeout occurred trying to issue a command.
      /// </summary>
      public class SiclIOTimeoutException : SiclIOException {
        public SiclIOTimeoutException(string str) : base(str) { }
      }
      /// <summary>
      /// Indicates a timeout occurred trying to issue a command related to digitization hardware.
      /// </summary>
      public class DigTimeoutException : SiclIOTimeoutException {
        public DigTimeoutException(string str) : base("Timeout Acquiring Scope Data.  Is the correct signal connected?\n" + str) { }
      }

      public enum SiclActionType {
        CMD, QUERY, CONNECT, DISCONNECT, DEVICE_CLEAR
      }

      public class Substitution {
        public string from;
        public string to;
        public Substitution(string F, string T) {
          from = F;
          to = T;
        }
      }

      public delegate void ErrorCallback(int err, string msg); // client can define own error message for the ld utility.

      private bool mQueryTimeoutOccurred = false;
      
      private short mInst = new short();
      private bool mConnected = false;
      private System.Net.Sockets.TcpClient mTCPClient = new System.Net.Sockets.TcpClient();
      private System.IO.Stream mTCPStream = null;

      private SiclDevice mDevice;

      private bool mTraceOutput;
      private ITraceOutput mDebuggerOutput;

      private Regex reComment = new Regex(@"^\s*[#\/]", RegexOptions.Compiled);

      private Regex reTrue = new Regex(@"\+*1", RegexOptions.Compiled | RegexOptions.Singleline);
      
      private bool mTimeoutForced = false;
      private int mLastError;

      private static bool sSupressOutputLog = false;

    }
}
