/*
 * Appends trace lines from this process and from other processes to one log file, guarded by a
 * named system mutex. The static constructor reads the file name and an on/off switch from the
 * registry. When tracing is on, it also resolves the executable name and creates the mutex. Every
 * Trace overload formats its arguments and funnels into Trace(msg, e), which does nothing while
 * the mutex is null.
 */
namespace Galvavio.XF {
	using System;
	using System.Text;
	using System.Runtime.InteropServices;
	using System.IO;
	using System.Threading;
	using System.Reflection;
	using Microsoft.Win32;

	internal class MasterLog {
		internal static bool logTraces = false;
		private static string logFileName = null;

		private static String exeName = null;
		private static Mutex logFileAccessMutex = null;
		private static byte[] crlf = System.Text.Encoding.ASCII.GetBytes("\r\n");
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
        private static extern int GetModuleFileName(IntPtr hModule, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int length);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
        private static extern int GetCurrentThreadId();
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
        private static extern int GetCurrentProcessId();

		static MasterLog() {
			RegistryKey key = null;
			try {
				key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Core");
			} catch(Exception) {}
			if(key != null) {
				string logTraceDiagnostics = (string) key.GetValue("Log Trace Diagnostics");
				logFileName = (string) key.GetValue("Log File Name");
				// Tracing turns on only when both registry values exist and the switch text is
				// exactly "true".
				if(logFileName != null && logTraceDiagnostics != null) logTraces = logTraceDiagnostics == "true";
				key.Close();
			}
			if(logTraces) {
				StringBuilder buffer=new StringBuilder(1024);
				// A null module handle makes GetModuleFileName return the path of the current
				// process's executable, and only the file-name part is kept.
				MasterLog.GetModuleFileName(IntPtr.Zero,buffer,buffer.Capacity);
				exeName = Path.GetFileName(buffer.ToString());

				try {
					// Every process that opens the same mutex name shares one mutex, so writers in
					// different processes take turns on the file. If creation fails, the mutex
					// stays null and all later tracing is skipped.
					logFileAccessMutex = new Mutex(false, "Galvavio Mutex");
				} catch {}
				Trace("Loaded {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName());
			}
		}

		internal static void Trace(String fmt, Object o1) {
			Trace(String.Format(fmt, o1));
		}

		internal static void Trace(String fmt, object o1, object o2) {
			Trace(String.Format(fmt, o1, o2));
		}

		internal static void Trace(String fmt, Object[] o1) {
			Trace(String.Format(fmt, o1));
		}

		internal static void Trace(String msg) {
			Trace(msg, (Exception) null);
		}

		internal static void Trace(String msg, Exception e) {
			if (logFileAccessMutex == null) return;

			int threadId = GetCurrentThreadId();
			int processId = GetCurrentProcessId();

			String hexThreadId = threadId.ToString("X");
			String hexProcessId = processId.ToString("X");

			String logExeName = exeName;
			String logTimestamp = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
			String logLevel = "TRACE:";
			// Fixed widths line up the columns. For example, process id 0x1A4 becomes "  1A4" and
			// thread id 0x2C becomes "2C   ".
			logExeName = logExeName.PadRight(25, ' ');
			hexProcessId = hexProcessId.PadLeft(5);
			hexThreadId = hexThreadId.PadRight(5);
			logTimestamp = logTimestamp.PadRight(24);
			String logString = String.Format("{0}{1}/{2}{3}  {4} {5}", logExeName, hexProcessId, hexThreadId, logTimestamp, logLevel, msg);
			String stackTrace = e == null ? null : e.StackTrace;
			logString = logString.Replace("\n", "\r\n");
			if(stackTrace != null) {
				stackTrace = stackTrace.Trim();
				// Line endings are normalized to LF and doubled LFs are merged. Each line is then
				// rejoined with CRLF and indented by eight spaces under the message line.
				stackTrace = stackTrace.Replace("\r\n", "\n");
				stackTrace = stackTrace.Replace("\r", "\n");
				stackTrace = stackTrace.Replace("\n\n", "\n");
				stackTrace = "        " + stackTrace.Replace("\n", "\r\n        ");
			}
			logFileAccessMutex.WaitOne();
			try {
				try {
					// OpenOrCreate followed by a seek to the end appends to the file.
					// FileShare.None and the mutex keep writers from interleaving, and the ASCII
					// encoder writes '?' for any character outside ASCII.
					using(Stream logStream = new FileStream(logFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 1024)) {
						logStream.Seek(0, SeekOrigin.End);
						using(StreamWriter logWriter = new StreamWriter(logStream, Encoding.ASCII)) {
							logWriter.WriteLine(logString);
							if(stackTrace != null)
								logWriter.WriteLine(stackTrace);
						}
					}
				} catch(Exception) {
					// ignore all logging errors
				}
			} finally {
				logFileAccessMutex.ReleaseMutex();
			}
		}
	}
}
