using System.Text.RegularExpressions;

namespace RalroTra {
  /// <summary>
  /// Describes the instrument that a <see cref="RalroTra.Sicl"/> talks to: its name, its address
  /// and port, how it is reached, and the SCPI queries that read its error queue.
  /// </summary>
  public class SiclDevice {
    public enum ConnectionType { SCPI_SICL_LAN, SCPI_SOCKET }

    public SiclDevice(string deviceName, string address, int port, ConnectionType connectionMethod) {
      DeviceName = deviceName;
      Address = address;
      Port = port;
      ConnectionMethod = connectionMethod;
    }

    public string DeviceName { get; set; }

    /// <summary>The name split into words at its capitals, e.g. "My Le Croy Oscope".</summary>
    public string DeviceNameFriendly {
      get { return Regex.Replace(DeviceName, "(?<!^)(?=[A-Z])", " "); }
    }

    /// <summary>The host of the instrument.</summary>
    public string Address { get; set; }

    /// <summary>The SICL address of the host, e.g. "lan[myscope]:inst0".</summary>
    public string FormattedAddress {
      get { return "lan[" + Address + "]:inst0"; }
    }

    /// <summary>The port of a raw SCPI socket.</summary>
    public int Port { get; set; }

    public ConnectionType ConnectionMethod { get; set; }

    /// <summary>Whether the handle interface's errors are read too.</summary>
    public bool CheckHandleError { get; set; }

    public string FullErrorQuery { get { return ":SYSTEM:ERROR? STRING"; } }
    public string ShortErrorQuery { get { return ":SYSTEM:ERROR?"; } }
    public string HandleFullErrorQuery { get { return ":SYSTEM:ERROR? STRING"; } }
    public string NoErrString { get { return "0"; } }
    public long DefaultTimeoutMs { get { return 30000; } }
    public int RetryConnectCount { get { return 3; } }
    public bool SendEndI { get { return true; } }

    public string GetFullErrorQuery() {
      return FullErrorQuery;
    }

    public string GetShortErrorQuery() {
      return ShortErrorQuery;
    }
  }

  /// <summary>Receives each command that a <see cref="RalroTra.Sicl"/> sends, for tracing.</summary>
  public interface ITraceOutput {
    void WriteLine(string text);
  }
}
