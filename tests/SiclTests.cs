/*
 * Tests Sicl, the instrument I/O class, against an oscilloscope server that Scopes.Port runs in
 * this process, over both the raw socket and the SICL LAN connection kinds. mConnect builds and
 * connects a Sicl for a given server identity, and mDevice points both the device and the
 * SICL_LAN_PORT environment variable at the server's port. Dispose restores the static settings
 * that tests change (NoScope, AnalyzeTimeouts, Sicl.DefaultTimeout, Sicl.sReportErrors), because
 * they outlive each test.
 */
using System;
using System.IO;
using System.Threading;
using Agilent.Infiniium.AppFW.Basics;
using Xunit;

namespace RalroTra.Tests {
  public class SiclTests : IDisposable {
    /// <summary>
    /// The reply the server gives to *IDN?; Scopes keeps one server for each identity, so the tests
    /// using this one share its settings.
    /// </summary>
    private const string mIdentity = "Stand-in,Scope A,1,1.0";

    private static Sicl mConnect(SiclDevice.ConnectionType kind, string identity = mIdentity) {
      Sicl scope = Sicl.Create(mDevice(kind, Scopes.Port(identity)));
      scope.Connect();
      return scope;
    }

    private static SiclDevice mDevice(SiclDevice.ConnectionType kind, int port) {
      // The variable belongs to the whole process, so each call replaces the port that the
      // previous device set.
      Environment.SetEnvironmentVariable("SICL_LAN_PORT", port.ToString());
      return new SiclDevice("MyLeCroyOscope", "127.0.0.1", port, kind);
    }

    public void Dispose() {
      InternalSettingsMgr.I.NoScope = false;
      InternalSettingsMgr.I.AnalyzeTimeouts = false;
      Sicl.DefaultTimeout = -1;
      Sicl.sReportErrors = true;
    }

    [Theory]
    [InlineData(SiclDevice.ConnectionType.SCPI_SOCKET)]
    [InlineData(SiclDevice.ConnectionType.SCPI_SICL_LAN)]
    public void QueriesSurviveDisconnectAndReconnect(SiclDevice.ConnectionType kind) {
      Sicl scope = mConnect(kind);
      try {
        // The reply keeps its trailing newline.
        Assert.Equal(mIdentity + "\n", scope.Query("*IDN?"));
        // 7 is the value that Scopes.Port passes to the server when it creates it.
        Assert.Equal(7, scope.FrameVersion);
        scope.CheckOutput(":TIMEBASE:SCALE 0.002");
        Assert.Equal(0.002, scope.QueryDouble(":TIMEBASE:SCALE?"));
        scope.Output(":ACQUIRE:POINTS 1000");
        Assert.Equal(1000, scope.QueryInt(":ACQUIRE:POINTS?"));
        scope.Output(":CHANNEL1:DISPLAY 1");
        Assert.True(scope.QueryBool(":CHANNEL1:DISPLAY?"));
        scope.Output(":CHANNEL1:DISPLAY 0");
        Assert.False(scope.QueryBool(":CHANNEL1:DISPLAY?"));
        scope.Disconnect();
        scope.Connect();
        // The scale set before the disconnect is still there, because the server and not the
        // connection holds it.
        Assert.Equal(0.002, scope.QueryDouble(":TIMEBASE:SCALE?"));
      } finally {
        scope.Disconnect();
      }
    }

    [Theory]
    [InlineData(SiclDevice.ConnectionType.SCPI_SOCKET)]
    [InlineData(SiclDevice.ConnectionType.SCPI_SICL_LAN)]
    public void DeviceErrorsAreThrownCountedOrHandedToTheCallback(SiclDevice.ConnectionType kind) {
      Sicl scope = mConnect(kind);
      try {
        // CheckOutput reads back the device error and throws it, carrying the device's error text
        // and a history that names the failing command.
        Sicl.SiclIOException thrown = Assert.Throws<Sicl.SiclIOException>(() => scope.CheckOutput(":BOGUS"));
        Assert.Contains("-113,\"Undefined header\"", thrown.Message);
        Assert.Contains(":BOGUS", thrown.ActionHistory);

        int callbackError = 0;
        // While errors are suspended, CheckOutput hands the error number to the callback instead
        // of throwing.
        scope.SuspendErrors();
        scope.CheckOutput(":BOGUS", (error, message) => callbackError = error, "");
        Assert.Equal(-113, callbackError);
        scope.Output(":BOGUS");
        scope.ResumeErrors();
        // The test expects an empty queue after resuming, even though Output sent a bad command
        // while errors were suspended.
        Assert.Equal(0, scope.ClearErrorQueue());
        Assert.Throws<Sicl.SiclIOException>(() => scope.CheckOutput(":BOGUS"));

        scope.Output(":BOGUS");
        scope.Output(":BOGUS");
        // Plain Output doesn't check, so each bad command stays queued until ClearErrorQueue
        // counts it: two commands give 2.
        Assert.Equal(2, scope.ClearErrorQueue());
        scope.Output(":BOGUS");
        // Cls empties the queue, so the count that follows is 0.
        scope.Cls();
        Assert.Equal(0, scope.ClearErrorQueue());
        scope.Output(":BOGUS");
        // Without CheckHandleError, PopError finds nothing after a plain Output.
        Assert.Equal(0, scope.PopError());
      } finally {
        scope.Disconnect();
      }
    }

    [Fact]
    public void HandleErrorsArePoppedAndCountedWhenChecked() {
      SiclDevice device = mDevice(SiclDevice.ConnectionType.SCPI_SOCKET, Scopes.Port(mIdentity));
      // With CheckHandleError set, the error from Output is popped once as -113, then 0, and
      // ClearErrorQueue still counts a later one.
      device.CheckHandleError = true;
      Sicl scope = Sicl.Create(device);
      scope.Connect();
      try {
        scope.Output(":BOGUS");
        Assert.Equal(-113, scope.PopError());
        Assert.Equal(0, scope.PopError());
        scope.Output(":BOGUS");
        Assert.Equal(1, scope.ClearErrorQueue());
      } finally {
        scope.Disconnect();
      }
    }

    [Fact]
    public void RunCmdFileSkipsCommentsSubstitutesAndNamesTheFailingLine() {
      string path = Path.Combine(Scopes.TempDir(), "setup.txt");
      File.WriteAllLines(path, new[] { "# a comment", "// another", ":CHANNEL2:SCALE $SCALE", ":BOGUS" });
      Sicl scope = mConnect(SiclDevice.ConnectionType.SCPI_SICL_LAN);
      try {
        Sicl.SiclIOException thrown = Assert.Throws<Sicl.SiclIOException>(() => scope.RunCmdFile(path, line => line.Replace("$SCALE", "0.25"), null));
        Assert.Contains("Line #4: :BOGUS", thrown.Message);
        // The line before the failing one has already taken effect.
        Assert.Equal(0.25, scope.QueryDouble(":CHANNEL2:SCALE?"));

        int callbackError = 0;
        // With sReportErrors off, the overload that takes only a callback passes -113 to it
        // instead of throwing.
        Sicl.sReportErrors = false;
        scope.RunCmdFile(path, (error, message) => callbackError = error);
        Assert.Equal(-113, callbackError);
      } finally {
        scope.Disconnect();
      }
    }

    [Fact]
    public void ReadsBinaryBytesAndStringsAndWritesAFile() {
      string path = Path.Combine(Scopes.TempDir(), "command.bin");
      File.WriteAllText(path, ":MEASURE:SOURCE CHANNEL3");
      Sicl scope = mConnect(SiclDevice.ConnectionType.SCPI_SICL_LAN);
      try {
        // The file's contents go out as a command, and the reply "CHANNEL3\n" is then read in
        // three pieces: 1 byte, 3 characters, then the rest.
        scope.WriteBinaryFile(path);
        scope.Output(":MEASURE:SOURCE?");
        Assert.Equal((byte)'C', scope.ReadByte());
        Assert.Equal("HAN", scope.ReadString(3));
        int actual = 0;
        byte[] buffer = new byte[10];
        // Up to 5 bytes are read into the buffer starting at offset 2, so buffer[2..6] holds
        // "NEL3\n" and actual is 5.
        scope.ReadBinary(2, 5, ref actual, buffer);
        Assert.Equal("NEL3\n", System.Text.Encoding.ASCII.GetString(buffer, 2, actual));
        // the file is closed again, and its bytes above 0x7F are sent as they are
        using( new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None) ) { }
        File.WriteAllBytes(path, System.Text.Encoding.UTF8.GetBytes(":MEASURE:LABEL \u03A9 \u00B5s"));
        scope.WriteBinaryFile(path);
        scope.Output(":MEASURE:LABEL?");
        // a buffer that the read allocates holds the offset too
        buffer = scope.ReadBinary(2, 8, ref actual, null);
        Assert.Equal("\u03A9 \u00B5s\n", System.Text.Encoding.UTF8.GetString(buffer, 2, actual));
        scope.Output("*IDN?");
        Assert.Equal(mIdentity + "\n", scope.ReadInput());
        // Local returns 0 on a connected scope.
        Assert.Equal(0, scope.Local());
      } finally {
        scope.Disconnect();
      }
    }

    [Fact]
    public void UnansweredQueryTimesOutAndTheDeviceIsCleared() {
      Sicl scope = mConnect(SiclDevice.ConnectionType.SCPI_SICL_LAN);
      try {
        scope.Timeout = 300;
        // The server never answers the unknown query, so the 300 ms timeout throws the timeout
        // exception and the Timeout setting is left unchanged.
        Assert.Throws<Sicl.SiclIOTimeoutException>(() => scope.Query(":UNKNOWN?"));
        Assert.Equal(300, scope.Timeout);
        scope.Output("*IDN?");
        Thread.Sleep(200);
        // DeviceClear must discard the unread identity reply, so the next query reads the -113
        // that the unknown query left queued instead of the *IDN? text.
        scope.DeviceClear();
        Assert.Equal(-113, scope.QueryInt(":SYSTEM:ERROR?"));
      } finally {
        scope.Disconnect();
      }
    }

    [Fact]
    public void AnErrorOtherThanATimeoutNamesTheSiclError() {
      Sicl scope = mConnect(SiclDevice.ConnectionType.SCPI_SICL_LAN);
      scope.Disconnect();
      // After Disconnect, Output fails with an IOException naming the SICL error instead of the
      // timeout exception.
      IOException thrown = Assert.Throws<IOException>(() => scope.Output("*CLS"));
      Assert.Contains("lasterror: Invalid INST", thrown.Message);
    }

    [Fact]
    public void DefaultTimeoutAppliesUntilDroppedOrOverridden() {
      // Port 1 is never connected; Timeout is read without a connection and falls back to 30000
      // while DefaultTimeout is -1.
      Sicl scope = Sicl.Create(mDevice(SiclDevice.ConnectionType.SCPI_SOCKET, 1));
      Assert.Equal(30000, scope.Timeout);
      Sicl.DefaultTimeout = 1234;
      Assert.Equal(1234, scope.Timeout);
      Sicl.DefaultTimeout = -1;
      Assert.Equal(30000, scope.Timeout);
      // A Timeout set on the instance outranks DefaultTimeout.
      scope.Timeout = 500;
      Sicl.DefaultTimeout = 1234;
      Assert.Equal(500, scope.Timeout);
    }

    [Fact]
    public void NamesAddressHandleAndEquality() {
      Sicl first = mConnect(SiclDevice.ConnectionType.SCPI_SICL_LAN);
      Sicl same = mConnect(SiclDevice.ConnectionType.SCPI_SOCKET);
      Sicl other = mConnect(SiclDevice.ConnectionType.SCPI_SOCKET, "Stand-in,Scope B,2,1.0");
      try {
        Assert.Equal("MyLeCroyOscope", first.DeviceName);
        // The friendly name inserts a space before each capital letter after the first.
        Assert.Equal("My Le Croy Oscope", first.DeviceNameFriendly);
        Assert.Equal("127.0.0.1", first.DeviceAddress);
        Assert.True(first.GetHandle() > 0);
        // Only the LAN connection has a handle; the socket connection returns -1.
        Assert.Equal(-1, same.GetHandle());
        // The same server reached over different connection kinds compares equal with equal
        // hashes, while a server with a different identity, on its own port, does not.
        Assert.True(first.Equals(same));
        Assert.Equal(first.GetHashCode(), same.GetHashCode());
        Assert.False(first.Equals(other));
      } finally {
        first.Disconnect();
        same.Disconnect();
        other.Disconnect();
      }
    }

    [Theory]
    [InlineData(SiclDevice.ConnectionType.SCPI_SOCKET, "127.0.0.1")]
    [InlineData(SiclDevice.ConnectionType.SCPI_SICL_LAN, "lan[127.0.0.1]:inst0")]
    public void AWrongPortEndsInAnErrorNamingTheAddress(SiclDevice.ConnectionType kind, string address) {
      // UnusedPort returns a port nothing listens on, and the error names the address in the form
      // that the connection kind uses.
      Sicl scope = Sicl.Create(mDevice(kind, Scopes.UnusedPort()));
      Sicl.SiclIOException thrown = Assert.Throws<Sicl.SiclIOException>(() => scope.Connect());
      Assert.Contains("Could not connect to device at " + address, thrown.Message);
      // the failed connect gave the scope mutex back
      Thread other = new Thread(() => mConnect(kind).Disconnect()) { IsBackground = true };
      other.Start();
      Assert.True(other.Join(5000));
    }

    [Fact]
    public void AnotherConnectionWaitsForTheScopeMutex() {
      Sicl first = mConnect(SiclDevice.ConnectionType.SCPI_SOCKET);
      // Connecting again on the thread that holds the mutex must not block.
      first.Connect();
      bool secondConnected = false;
      Thread other = new Thread(() => {
        Sicl second = mConnect(SiclDevice.ConnectionType.SCPI_SOCKET);
        secondConnected = true;
        second.Disconnect();
      }) { IsBackground = true };
      other.Start();
      Thread.Sleep(500);
      // Half a second later the other thread is still waiting; a single Disconnect then releases
      // the mutex, despite the two Connect calls.
      Assert.False(secondConnected);
      first.Disconnect();
      Assert.True(other.Join(5000));
      Assert.True(secondConnected);
    }

    [Fact]
    public void NoScopeAnswersWithoutAnInstrument() {
      // With NoScope set, Connect succeeds on a port with no server, and queries return fixed
      // answers: "noscope", 0.0 and frame version 0.
      InternalSettingsMgr.I.NoScope = true;
      Sicl scope = Sicl.Create(mDevice(SiclDevice.ConnectionType.SCPI_SOCKET, Scopes.UnusedPort()));
      Assert.True(scope.Connect());
      Assert.Equal("noscope", scope.Query("*IDN?"));
      Assert.Equal(0.0, scope.QueryDouble(":TIMEBASE:SCALE?"));
      Assert.Equal(0, scope.FrameVersion);
    }

    [Fact]
    public void AnalyzeTimeoutsReportsEachCommandAndQueryToTheLog() {
      string dir = Scopes.TempDir();
      // Sends the log files into the test's own directory, where timeouts.txt and timeoutstats.txt
      // are read back.
      UserMsg.Initialize("App", dir, dir, null);
      InternalSettingsMgr.I.AnalyzeTimeouts = true;
      Sicl scope = mConnect(SiclDevice.ConnectionType.SCPI_SOCKET);
      try {
        scope.Output(":TIMEBASE:SCALE 1", "setup");
        scope.Query(":TIMEBASE:SCALE?", "setup");
        Assert.Contains(":TIMEBASE:SCALE?", Sicl.sDumpHistory());
      } finally {
        scope.Disconnect();
      }
      // AnalyzeTimeouts writes one report line for each labelled command or query, and statistics
      // for each label: two calls under "setup" give Count=2.
      UserMsg.AnalyzeTimeouts();
      string[] reports = File.ReadAllLines(Path.Combine(dir, "timeouts.txt"));
      Assert.Contains(reports, line => line.Contains("TimeoutReport: Label='setup' Output=:TIMEBASE:SCALE 1|0|30|100"));
      Assert.Contains(reports, line => line.Contains("TimeoutReport: Label='setup' Query=:TIMEBASE:SCALE?|0|30|100"));
      Assert.StartsWith("setup: Count=2 Min=0 Max=0 Mean=0", File.ReadAllText(Path.Combine(dir, "timeoutstats.txt")));
    }
  }
}
