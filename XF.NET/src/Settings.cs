using System;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Galvavio.XF
{
	/// <summary>
	/// Configuration settings for XF.NET. Use this class to control the behavior of XF.NET.
	/// If you change the configurable parameters exposed by this class, it is advisable that
	/// they are set only once, when your application is initialized
	/// </summary>
	[Obsolete("Use instead the same class from Galvavio.XF.x.x.dll")]
	public class Settings
	{
		public const string XFJobServerSettingsFileName = "XFJobServerSettings.xml";

		/// <summary>
		/// Local private MSMQ queue path used when the registry gives no name.
		/// </summary>
		internal const string DefaultQueueName = @".\Private$\XFNormalJobs";
		internal const int DefaultThreadsPerQueue = 2;
		
		public static string XFEngineInstallPath = null;

		/// <summary>
		/// Finds the location where the XF Msmq queue will be created/opened.
		/// </summary>
		public static string GetNormalQueueName()
		{
			// Tries to obtain the name of the Msmq queue from the registry
			RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Galvavio\\XFJobsServer");
			if (key != null) {
				string qpath = (string)key.GetValue("Normal Queue Name");
				key.Close();
				if (qpath != null) return qpath; 
			}
			
			// We could not obtain any information from the registry, so we return the default queue name
			return DefaultQueueName;
		}
		
		/// <summary>
		/// Finds the number of threads to be started per queue.
		/// </summary>
		public static int GetThreadsPerQueue() {
			// Tries to obtain the number of threads per queue from the registry
			RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Galvavio\\XFJobsServer");
			if (key != null) {
				string n = (string)key.GetValue("Number of Threads per Queue");
				key.Close();
				// The registry value is stored as a string; Int32.Parse throws on a non-numeric
				// entry.
				if (n != null) return Int32.Parse(n); 
			}
			
			// We could not obtain any information from the registry, so we return the default number of threads per queue
			return DefaultThreadsPerQueue;
		}
		
		public static string GetMasterLogFileName() {
			// Look in the registry for a custom name
			RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Galvavio\\Core");
			if (key != null) {
				string name = (string)key.GetValue("Log File Name");
				key.Close();
				if (name != null) return name;
			}
			
			// We could not obtain any information from the registry, so there is no custom log file name
			return null;
		}
		
		/// <summary>
		/// Number of simultaneous XF engines that can run on this machine due to memory, threads, open files constraints
		/// </summary>
		public static int GetMaxActiveEngineObjects() {
			RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Galvavio\\XF.NET");
			// -1 means no limit was configured. The value must be a REG_DWORD, or the cast throws
			// InvalidCastException.
			int numMax = -1;
			if (key != null) {
				object val = key.GetValue("Max Active Engine Objects");
				if (val != null) numMax = (int) val;
				key.Close();
			}
			return numMax;
		}

		public static string GetMaxActiveEngineObjectsSemaphoreName() {
			// The process id is appended so each process gets its own named semaphore, for example
			// "XF.NET max engine objects-4120".
			return "XF.NET max engine objects-" + GetCurrentProcessId();
		}

		public static bool GetLoadEngineInProc() {
			bool inproc = false;
			
			// An explicit install path always selects in-process loading and takes priority over
			// the registry.
			if (XFEngineInstallPath != null) inproc = true;
			else {
				RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Galvavio\\Install\\XF.NET");
				if (key != null) {
					string val = (string)key.GetValue("Use Inproc Engine");
					key.Close();
					// Only the exact lowercase string "true" turns this on. When the key exists,
					// the DLL beside this assembly is not checked.
					if (val != null) inproc = val == "true";
				} else {
					if (isEnginePresentInTheSameFolder()) inproc = true;
				}
			}
			// The native DLL must be loaded before any in-process engine is created.
			if (inproc) loadWinCtrlDll();
			return inproc;
		}

		public static bool isEnginePresentInTheSameFolder() {
			string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";
			string dllPath = path + @"XFSrvLib.dll";
			return File.Exists(dllPath);
		}

		/// <summary>
		/// Not synchronized; two threads racing here can each call LoadLibraryEx, which only raises
		/// the DLL's reference count.
		/// </summary>
		static bool winCtrlLoaded = false;

		private static void loadWinCtrlDll() {
			if (winCtrlLoaded) return;
			
			// we need to load the wincontrol DLL
			string path = null;
			if (XFEngineInstallPath != null) path = XFEngineInstallPath;
			else {
				RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Galvavio\\Install\\XF");
				if (key != null) {
					path = (string)key.GetValue("Install Path");
					key.Close();
					if (path == null) throw new Exception("XF Shared Libraries support modules are not installed. Please run XFSetup.msi.");
					// The registry install path is expected to end with a separator, because
					// "bin\" is appended directly.
					path += @"bin\";
				} else path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";
			}

			string dllPath = path + @"XFSrvLib.dll";
			// LOAD_WITH_ALTERED_SEARCH_PATH makes Windows resolve the DLL's own dependencies from
			// its folder instead of the application's.
			if (LoadLibraryEx(dllPath, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH) == IntPtr.Zero) {
				Console.WriteLine("Can't load {0}. Run XFSetup.msi to install XF shared libraries.", dllPath);
				throw new DllNotFoundException(string.Format("Can't load {0}", dllPath));
			}
			winCtrlLoaded = true;
		}

		[DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr LoadLibraryEx(string filePath, IntPtr reserved, int flags);

		[DllImport("Kernel32.dll")]
		private static extern int GetCurrentProcessId();

		private const int LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
	}
}
