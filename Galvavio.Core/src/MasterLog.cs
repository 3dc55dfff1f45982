/*
 * Writes trace lines to a shared log file when the registry turns tracing on. The static
 * constructor runs once: it reads the log file name and the trace switch, records the executable
 * name and opens a named mutex. Every Trace overload ends in Trace(string, Exception), which
 * builds a fixed-width prefix, normalizes line endings and appends to the file while holding the
 * mutex, so several processes can write to one file. If tracing is off, or the mutex could not be
 * created, each call returns without writing.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;


namespace Galvavio.Core {
    internal class MasterLog {

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetModuleFileName(IntPtr hModule, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentThreadId();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentProcessId();
        
        /// <summary>
        /// This becomes true only when both registry values exist and the switch is exactly the
        /// string "true"; TraceScope reads it to skip work when tracing is off.
        /// </summary>
        internal static bool logTraces = false;
        static string logFileName = null;
        static string exeName = null;
        static Mutex logFileAccessMutex = null;
        static byte[] crlf = System.Text.Encoding.ASCII.GetBytes("\r\n");

        static MasterLog() {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Core");
            if (rk != null) {
                string doTrace = (string)rk.GetValue("Log Trace Diagnostics");
                logFileName = (string)rk.GetValue("Log File Name");
                if (logFileName != null && doTrace != null) {
                    logTraces = doTrace == "true";
                }
                rk.Close();
            }

            if (logTraces) {
                StringBuilder buf = new StringBuilder(1024);
                // A null module handle gives the path of the process executable, and only its file
                // name is kept for the line prefix.
                GetModuleFileName(IntPtr.Zero, buf, buf.Capacity);
                exeName = Path.GetFileName(buf.ToString());

                try {
                    // The mutex is named, so other processes that log here open the same one; if
                    // creating it throws, it stays null and Trace writes nothing.
                    logFileAccessMutex = new Mutex(false, "Galvavio MasterLog Master Log Mutex");
                } catch (Exception) {
                    ;
                }

                Trace("Loaded {0}", Assembly.GetExecutingAssembly().GetName());
            }
        }

        internal static void Trace(string fmt, object o1) {
            Trace(string.Format(fmt, o1));
        }

        internal static void Trace(string fmt, object o1, object o2) {
            Trace(string.Format(fmt, o1, o2));
        }

        internal static void Trace(string msg) {
            Trace(msg, null);
        }

        internal static void Trace(string msg, Exception e) {
            // A null mutex covers both cases: logTraces being false, and a failed mutex creation.
            if (logFileAccessMutex == null)
                return;
            int thread = GetCurrentThreadId();
            int pid = GetCurrentProcessId();
            string threadS = thread.ToString("X");
            string pidS = pid.ToString("X");
            string myName = exeName;

            string msgPrefix;
            string text;
            string exceptionStackTrace;

            msgPrefix = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();

            // Fixed widths keep the columns aligned; for example, pid 0x1A4 becomes "  1A4", then
            // comes "/" and the hex thread id padded on the right to five characters.
            myName = myName.PadRight(25, ' ');
            pidS = pidS.PadLeft(5);
            threadS = threadS.PadRight(5);
            msgPrefix = msgPrefix.PadRight(24);

            text = string.Format("{0}{1}/{2}{3}  {4} {5}", myName, pidS, threadS, msgPrefix, "TRACE:", msg);
            
            if (e == null) {
                exceptionStackTrace = null;
            } else {
                exceptionStackTrace = e.StackTrace;
            }

            // Bare LF and CRLF both become CRLF, so newlines inside the message match the file's
            // line endings.
            text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            if (exceptionStackTrace != null) {
                // The stack trace is trimmed and all endings are made LF, then paired LFs are
                // collapsed in one pass. Each line is then indented eight spaces and joined with
                // CRLF.
                exceptionStackTrace = exceptionStackTrace.Trim();
                exceptionStackTrace = exceptionStackTrace.Replace("\r\n", "\n");
                exceptionStackTrace = exceptionStackTrace.Replace("\r", "\n");
                exceptionStackTrace = exceptionStackTrace.Replace("\n\n", "\n");
                exceptionStackTrace = "        " + exceptionStackTrace.Replace("\n", "\r\n        ");
            }

            logFileAccessMutex.WaitOne();
            try {
                // Any exception from opening or writing the file is swallowed, so tracing never
                // throws to the caller, and the finally block still releases the mutex.
                try {
                    using (StreamWriter sw = File.AppendText(logFileName)) {
                        sw.WriteLine(text);
                        if (exceptionStackTrace != null)
                            sw.WriteLine(exceptionStackTrace);
                    }
                } catch (Exception) {
                    ;
                }
            } finally {
                logFileAccessMutex.ReleaseMutex();
            }
        }
    }
}
