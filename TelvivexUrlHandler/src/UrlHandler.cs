using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Telvivex.UrlHandler {
	internal static class UrlHandler {
		private static readonly TimeSpan OutlookStartupTimeout = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan AddinStartupTimeout = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan ThreadYield = TimeSpan.FromMilliseconds(1000);
		private const string OutlookProgId = "Outlook.Application";
		private const string PropersyncProgId = "Obvirio.ProperSync";
		private const string ApplicationMutexName = "Obvirio.ProperSync.UrlHandler";

		private static Mutex _appMutex;

		[STAThread]
		private static void Main(string[] args) {
			// Prevent multiple invocations of the UrlHandler from running at the same time.
			// This is needed because the user may repeatedly click the "Add this calendar to Google
			// calendar" links before the first instance has finished handling the URL, which may
			// take a few seconds since it includes starting Outlook.
			// If another instance already owns the mutex, the process exits immediately.
			bool createdNew;
			// The mutex is requested already owned, so createdNew is false whenever another
			// instance holds it.
			_appMutex = new Mutex(true, ApplicationMutexName, out createdNew);
			if (!createdNew) {
				return;
			}
			try {
				var targetUri = ExtractTargetUri(Environment.CommandLine);
				SendProtocolUrlToTelvivex(targetUri);
			} catch (Exception) {
				// Every failure, including a missing Outlook or add-in, ends in this single
				// message box.
				MessageBox.Show(null, "Failed to connect to ProperSync: Source not added", "ProperSync Protocol Handler", MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
			}
		}

		private static string GetOutlookExecutablePath() {
			var classId = GetComClassId(OutlookProgId);
			return GetComLocalServerPath(classId);
		}

		private static Guid GetComClassId(string progId) {
			using (var key = OpenPath(Registry.LocalMachine, String.Format(@"Software\Classes\{0}\CLSID", progId))) {
				var str = String.Concat(key.GetValue(null));
				return new Guid(str);
			}
		}

		private static string GetComLocalServerPath(Guid classId) {
			// The "B" format gives the braced GUID form used as the CLSID key name.
			using (var key = OpenPath(Registry.LocalMachine, String.Format(@"Software\Classes\CLSID\{0}\LocalServer32", classId.ToString("B")))) {
				var value = (string)key.GetValue(null);
				if (value == null) throw new Exception("No LocalServer32 entry");
				return value;
			}
		}

		private static RegistryKey OpenPath(RegistryKey key, string path) {
			if (key == null) throw new ArgumentNullException("key");
			if (path == null) throw new ArgumentNullException("path");

			// Split by any combination of forward and backslashes.
			var segments = Regex.Split(path, @"[\\/]").Select(s => s.Trim()).Where(s => !String.IsNullOrEmpty(s)).ToList();
			// A path made only of slashes or whitespace has no segments and is rejected.
			if (!segments.Any()) throw new ArgumentOutOfRangeException("path");
			return OpenPath(key, segments, false);
		}

		private static RegistryKey OpenPath(RegistryKey key, IEnumerable<string> path, bool disposeRoot) {
			// Recursion ends once no segments remain, returning the deepest key opened, which the
			// caller must dispose.
			if (!path.Any()) return key;

			var open = key.OpenSubKey(path.First());
			// Each parent is closed as soon as its child opens, so even the key passed in by the
			// caller is closed here.
			key.Close();

			if (open == null) throw new Exception("Path not found: " + path.First());
			return OpenPath(open, path.Skip(1), true);
		}

		private static object ConnectToOutlook() {
			try {
				// Connect to Outlook if it's already running
				return Marshal.GetActiveObject(OutlookProgId);
			} catch (COMException) {

				// If Outlook is not running, start it
				string outlookPath;
				try {
					outlookPath = GetOutlookExecutablePath();
				} catch (Exception ex) {
					throw new Exception("Could not find Outlook path", ex);
				}

				// "/recycle" is passed as an Outlook argument when starting the executable found
				// in the registry.
				var p = Process.Start(new ProcessStartInfo {
					FileName = outlookPath,
					UseShellExecute = false,
					Arguments = "/recycle",
				} );
				var watch = new Stopwatch();
				watch.Start();
				// Polls once a second for up to 30 seconds until Outlook registers its running
				// object.
				while (watch.Elapsed < OutlookStartupTimeout) {
					// If the started process exits, null is returned and the following COMAddins
					// lookup fails on it.
					if (p.HasExited) {
						return null;
					}
					try {
						// Try to connect
						return Marshal.GetActiveObject(OutlookProgId);
					} catch (COMException) {
						Thread.Sleep(ThreadYield);
					}
				}
				return null;
			}
		}

		private static void SendProtocolUrlToTelvivex(Uri url) {
			object outlookApp = null;
			object addins = null;
			object milComAddin = null;
			object app = null;
			try {
				outlookApp = ConnectToOutlook();
				addins = Invoke(outlookApp, "COMAddins", BindingFlags.GetProperty);

				// The Propersync addin may not be loaded yet. Wait for it fail early in case the
				// addin is not installed.
				var watch = new Stopwatch();
				watch.Start();
				// With the add-in still missing after the timeout, milComAddin stays null and
				// reading "Object" from it throws.
				while (milComAddin == null && watch.Elapsed < AddinStartupTimeout) {
					try {
						milComAddin = Invoke(addins, "Item", BindingFlags.InvokeMethod, PropersyncProgId);
					}
					catch (TargetInvocationException ex) {
						var comException = ex.InnerException as COMException;
						if (comException != null) {
							// DISP_E_BADINDEX means the add-in is not in the collection yet, so it
							// is retried; any other failure is rethrown at once.
							const uint DISP_E_BADINDEX = 0x8002000B;
							// ErrorCode is a signed int, so the unsigned HRESULT is cast unchecked
							// to compare the bit pattern.
							if (comException.ErrorCode == unchecked((int)DISP_E_BADINDEX)) {
								Thread.Sleep(ThreadYield);
							} else {
								throw;
							}
						} else {
							throw;
						}
					}
				}

				// Access the IDispatch interface of the ProperSync addin object
				app = Invoke(milComAddin, "Object", BindingFlags.GetProperty);

				// Invoke the HandleProtocolUrl method with the URL to be handled
				Invoke(app, "HandleProtocolUrl", BindingFlags.InvokeMethod, url);
			} finally {
				// Make sure all references to COM objects are released
				// or the target process will live forever!
				ReleaseRCW(ref outlookApp);
				ReleaseRCW(ref addins);
				ReleaseRCW(ref milComAddin);
				ReleaseRCW(ref app);
			}
		}

		private static object Invoke(object target, string name, BindingFlags flags, params object[] args) {
			const BindingFlags MoreBindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public;
			// Late binding through IDispatch; a failure inside the member surfaces as
			// TargetInvocationException.
			return target.GetType().InvokeMember(name, flags | MoreBindingFlags, null, target, args);
		}

		private static void ReleaseRCW(ref object rcw) {
			if (rcw != null) Marshal.ReleaseComObject(rcw);
			rcw = null;
		}

		// If the user clicks on a link with a custom protocol, Windows passes it to the handler
		// as argument. However, it escapes URL-incompatible characters like if it was an URL and
		// replaces the actual URL invalid characters with a percentage, like a colon (%3a).
		// We force escape this characters to avoid passing this modified URL.
		private static Uri ExtractTargetUri(string rawCommandLine) {
			// Everything up to and including the last "--url" and the whitespace after it is
			// dropped; without that switch the whole command line, program path included, is
			// parsed as the URI.
			string uriString = Regex.Replace(rawCommandLine, @"^.*--url\s+", "");
			// Substring until after the host is included or not escaped.
			var match = Regex.Match(uriString, @"^(?<preamble>.+?://[^/]+)/(?<path>.*)");
			try {
				if (match.Success) {
					string preamble = match.Groups["preamble"].Value;
					string pathString = match.Groups["path"].Value;
					// A colon in the path marks the copy that was not escaped;
					// Uri.EscapeDataString also escapes its slashes, so "a/b:c" becomes
					// "a%2Fb%3Ac".
					if (pathString.Contains(":")) {
						pathString = Uri.EscapeDataString(pathString);
					}
					return new Uri(preamble + "/" + pathString);
				} else {
					return new Uri(uriString);
				}
			} catch (UriFormatException) {
				// A malformed link yields null rather than an exception, and that null is passed
				// on to the add-in call.
				return null;
			}
		}

	}
}
