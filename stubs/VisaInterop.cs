/*
 * Stand-in for the VISA COM library (Ivi.Visa.Interop): only what the library calls. The
 * instruments come from the plain file that the environment setting VISA_INSTRUMENTS names, one
 * line each: VISA resource, alias, host:port of the instrument, separated by white space.
 * Sessions talk SCPI lines to that host:port. A search that finds nothing fails, as in VISA.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Ivi.Visa.Interop {
	public enum AccessMode {
		NO_LOCK
	}

	public interface IVisaSession {
		void Close();
	}

	public interface IMessage : IVisaSession {
		void Write(string text);
		string ReadLine();
	}

	public interface IResourceManager3 {
		string[] FindRsrc(string pattern);
		IVisaSession Open(string resourceName, AccessMode mode, int openTimeout, string optionString);
		void ParseRsrcEx(string resourceName, ref short interfaceNumber, ref short resourceClass,
			ref string expandedUnaliasedName, ref string aliasIfExists, ref string expandedAliasIfExists);
	}

	public class ResourceManager : IResourceManager3 {
		private const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);

		/// <summary>The instruments listed: resource, alias, host:port.</summary>
		private static List<string[]> mInstruments() {
			List<string[]> instruments = new List<string[]>();
			string path = Environment.GetEnvironmentVariable("VISA_INSTRUMENTS");
			if (string.IsNullOrEmpty(path)) {
				return instruments;
			}
			foreach (string line in File.ReadAllLines(path)) {
				string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (fields.Length == 3) {
					instruments.Add(fields);
				}
			}
			return instruments;
		}

		private static string[] mFind(string resourceName) {
			string[] found = mInstruments().Find(i => string.Equals(i[0], resourceName, StringComparison.OrdinalIgnoreCase));
			if (found == null) {
				throw new ArgumentException("Resource not found: " + resourceName);
			}
			return found;
		}

		/// <summary>VISA's pattern: '?' is any one character, '*' repeats what stands before it. A
		/// search that finds nothing fails with the status VI_ERROR_RSRC_NFOUND.</summary>
		public string[] FindRsrc(string pattern) {
			StringBuilder expression = new StringBuilder("^");
			foreach (char c in pattern) {
				expression.Append(c == '?' ? "." : c == '*' ? "*" : Regex.Escape(c.ToString()));
			}
			Regex matcher = new Regex(expression.Append("$").ToString(), RegexOptions.IgnoreCase);
			string[] found = mInstruments().FindAll(i => matcher.IsMatch(i[0])).ConvertAll(i => i[0]).ToArray();
			if (found.Length == 0) {
				throw new COMException("No resource matches " + pattern, VI_ERROR_RSRC_NFOUND);
			}
			return found;
		}

		public IVisaSession Open(string resourceName, AccessMode mode, int openTimeout, string optionString) {
			string[] hostPort = mFind(resourceName)[2].Split(':');
			TcpClient client = new TcpClient();
			if (!client.ConnectAsync(hostPort[0], int.Parse(hostPort[1])).Wait(openTimeout)) {
				client.Close();
				throw new IOException("Timed out opening " + resourceName);
			}
			client.ReceiveTimeout = openTimeout;
			return new MessageSession(client);
		}

		public void ParseRsrcEx(string resourceName, ref short interfaceNumber, ref short resourceClass,
			ref string expandedUnaliasedName, ref string aliasIfExists, ref string expandedAliasIfExists) {
			string[] instrument = mFind(resourceName);
			Match number = Regex.Match(instrument[0], @"^[A-Za-z]+(\d*)");
			interfaceNumber = number.Groups[1].Value == "" ? (short)0 : short.Parse(number.Groups[1].Value);
			expandedUnaliasedName = instrument[0];
			aliasIfExists = expandedAliasIfExists = instrument[1];
		}

		private class MessageSession : IMessage {
			private readonly TcpClient mClient;
			private readonly StreamReader mReader;

			public MessageSession(TcpClient client) {
				mClient = client;
				mReader = new StreamReader(client.GetStream(), Encoding.ASCII);
			}

			public void Write(string text) {
				byte[] bytes = Encoding.ASCII.GetBytes(text);
				mClient.GetStream().Write(bytes, 0, bytes.Length);
			}

			public string ReadLine() {
				string line = mReader.ReadLine();
				if (line == null) {
					throw new IOException("The instrument closed the session");
				}
				return line + "\n";
			}

			public void Close() {
				mClient.Close();
			}
		}
	}

	public class FormattedIO488 {
		public IMessage IO { get; set; }

		/// <summary>Writes the text, ending it with '\n' when flushAndEND is set.</summary>
		public void WriteString(string text, bool flushAndEND) {
			IO.Write(flushAndEND ? text + "\n" : text);
		}

		/// <summary>Reads one answer, up to and with its '\n'.</summary>
		public string ReadString() {
			return IO.ReadLine();
		}
	}
}
