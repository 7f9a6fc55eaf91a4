using System;
using RalroTra;

namespace Example {
  // Connects to the oscilloscope at the host and port on the command line, sets and reads back a
  // value, then lists the instruments that VISA finds.
  public class Program {
    public static void Main(string[] args) {
      SiclDevice device = new SiclDevice("ExampleScope", args[0], int.Parse(args[1]), SiclDevice.ConnectionType.SCPI_SOCKET);
      Sicl scope = Sicl.Create(device);
      scope.Connect();
      try {
        Console.WriteLine("Identity: " + scope.Query("*IDN?").Trim());
        Console.WriteLine("Frame version: " + scope.FrameVersion);
        scope.CheckOutput(":TIMEBASE:SCALE 0.002");
        Console.WriteLine("Timebase scale read back: " + scope.QueryDouble(":TIMEBASE:SCALE?"));
      } finally {
        scope.Disconnect();
      }

      foreach( Visa.ExternalDeviceInfo info in Visa.FindConnectedDevices() ) {
        Console.WriteLine("VISA: " + info.IDN.Trim() + " | " + info.VisaAddress + " | alias " + info.VisaAlias + " | SICL " + info.SiclAddress);
      }
    }
  }
}
