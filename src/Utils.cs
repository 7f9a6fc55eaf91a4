using System;
using System.Diagnostics;
using System.IO;

namespace RalroTra {
	public class Utils {
		private const string mHelpFolder = "Help";

		/// <summary>
		/// Returns the full path of an existing file; throws FileNotFoundException otherwise.
		/// </summary>
		public static string GetFile(string name) {
			string path = Path.GetFullPath(name);
			if (!File.Exists(path)) {
				throw new FileNotFoundException("Could not find file " + path, path);
			}
			return path;
		}

		/// <summary>
		/// Starts program with arguments, a program without a folder being looked up in PATH.
		/// </summary>
		public static void Launch(string program, string arguments, bool waitForExit, bool useShellExecute, bool showWindow) {
			ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
			startInfo.UseShellExecute = useShellExecute;
			startInfo.CreateNoWindow = !showWindow;
			Process process = Process.Start(startInfo);
			if (waitForExit) {
				process.WaitForExit();
			}
		}

		/// <summary>
		/// Returns the part of url below the help folder, e.g. "Tests/Setup.htm" for
		/// "C:/App/Help/Tests/Setup.htm"; a url with no help folder in it is returned as it is.
		/// </summary>
		public static string MakePathRelativeToHelpDir(string url) {
			if (string.IsNullOrEmpty(url)) {
				return url;
			}
			string path = url.Replace('\\', '/');
			int index = path.LastIndexOf("/" + mHelpFolder + "/", StringComparison.OrdinalIgnoreCase);
			return index < 0 ? path : path.Substring(index + mHelpFolder.Length + 2);
		}

		/// <summary>
		/// Returns relativeUrl placed under the install directory's help folder: a local path, or
		/// a file URL for a remote client.
		/// </summary>
		public static string MakeHelpDirUrl(string installDirectory, string relativeUrl, bool local) {
			if (string.IsNullOrEmpty(relativeUrl)) {
				return relativeUrl;
			}
			string path = Path.Combine(Path.Combine(installDirectory ?? "", mHelpFolder), relativeUrl);
			return local ? path : new Uri(Path.GetFullPath(path)).AbsoluteUri;
		}
	}
}
