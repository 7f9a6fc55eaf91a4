/*
 * Stand-in for the oscilloscope (a device): serves SCPI lines over TCP on the loopback port that
 * its command line gives, every answer ending in '\n'.
 *   Oscilloscope.exe <port> [identity] [frame version]
 * It keeps one error queue (0,"No error" when empty) read by :SYSTEM:ERROR? STRING, or by
 * :SYSTEM:ERROR? for the number alone; answers *IDN? with the identity; *CLS empties the queue;
 * :SYSTEM:DATA:VERIFY? / :SYSTEM:DATA:VALUE? '<item>' for its data items (FRAM:VERS, the frame
 * version); stores ":HEADER value" and answers ":HEADER?" with what was stored. A header it
 * doesn't hold queues -113,"Undefined header", and a query for one gets no answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs {
  public class Oscilloscope {
    private const string mUndefinedHeader = "-113,\"Undefined header\"";
    private readonly TcpListener mListener;
    private readonly string mIdentity;
    private readonly Dictionary<string, string> mHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> mDataItems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> mErrors = new Queue<string>();

    public Oscilloscope(int port, string identity, string frameVersion) {
      mIdentity = identity;
      mDataItems["FRAM:VERS"] = frameVersion;
      mListener = new TcpListener(IPAddress.Loopback, port);
      mListener.Start();
    }

    public int Port {
      get { return ((IPEndPoint)mListener.LocalEndpoint).Port; }
    }

    public static void Main(string[] args) {
      Oscilloscope scope = new Oscilloscope(int.Parse(args[0]), args.Length > 1 ? args[1] : "Stand-in,Oscilloscope,0,1.0",
        args.Length > 2 ? args[2] : "1");
      Console.WriteLine("Oscilloscope stand-in on port " + scope.Port);
      scope.Serve();
    }

    /// <summary>Accepts connections for ever, each served on a thread of its own.</summary>
    public void Serve() {
      while( true ) {
        TcpClient client = mListener.AcceptTcpClient();
        new Thread(() => mServe(client)) { IsBackground = true }.Start();
      }
    }

    private void mServe(TcpClient client) {
      try {
        using( client ) {
          StreamReader reader = new StreamReader(client.GetStream());
          StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
          string line;
          while( (line = reader.ReadLine()) != null ) {
            string answer = mExecute(line.Trim());
            if( answer != null ) writer.WriteLine(answer);
          }
        }
      } catch( IOException ) {
        // the client went away.
      }
    }

    private string mExecute(string line) {
      if( line == "" ) return null;
      int space = line.IndexOf(' ');
      string header = space < 0 ? line : line.Substring(0, space);
      string value = space < 0 ? "" : line.Substring(space + 1).Trim();
      lock( mErrors ) {
        switch( header.ToUpperInvariant() ) {
        case "*IDN?":
          return mIdentity;
        case "*CLS":
          mErrors.Clear();
          return null;
        case ":SYSTEM:ERROR?":
          string error = mErrors.Count > 0 ? mErrors.Dequeue() : "0,\"No error\"";
          return value.ToUpperInvariant() == "STRING" ? error : error.Substring(0, error.IndexOf(','));
        case ":SYSTEM:DATA:VERIFY?":
          return mDataItems.ContainsKey(value.Trim('\'')) ? "1" : "0";
        case ":SYSTEM:DATA:VALUE?":
          return mAnswer(mDataItems, value.Trim('\''));
        }
        if( header.EndsWith("?") ) return mAnswer(mHeaders, header.TrimEnd('?'));
        if( value != "" ) {
          mHeaders[header] = value;
        } else if( !mHeaders.ContainsKey(header) ) {
          mErrors.Enqueue(mUndefinedHeader);
        }
        return null;
      }
    }

    private string mAnswer(Dictionary<string, string> held, string name) {
      string stored;
      if( held.TryGetValue(name, out stored) ) return stored;
      mErrors.Enqueue(mUndefinedHeader);
      return null;
    }
  }
}
