/*
 * Decides at run time how the conversion engine is reached and loads its native library when
 * needed. A non-null Settings.XFEngineInstallPath selects in-process use, and GetLoadEngineInProc
 * then loads XFSrvLib.dll from that folder at most once per process. A machine-wide registry value
 * decides whether conversions go to remote servers. Failures to read the registry count as "off",
 * while a failed DLL load throws.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Galvavio.XF
{
  internal class EngineSettings
	{
    /// <summary>
    /// With an absolute path, this LoadLibraryEx flag makes Windows resolve the DLL's own
    /// dependencies from the DLL's folder first.
    /// </summary>
    private const int LOAD_WITH_ALTERED_SEARCH_PATH = 0x8;
    /// <summary>
    /// This is set only after a successful load, so a failed load is tried again on the next call.
    /// </summary>
    private static bool winCtrlLoaded = false;
    [DllImport("Kernel32.dll", CharSet=CharSet.Unicode)]
    static extern IntPtr LoadLibraryEx(string filePath, IntPtr reserved, int flags);

    /// <summary>
    /// Any non-null path, including an empty one, selects in-process mode, and each such call may
    /// throw DllNotFoundException from loadWinCtrlDll.
    /// </summary>
    public static bool GetLoadEngineInProc()
    {
      bool loadEngineInProc = false;
      if (Settings.XFEngineInstallPath != null)
        loadEngineInProc = true;

      if (loadEngineInProc)
      {
        // Load the native libraries explicitly.
        loadWinCtrlDll();
      }

      return loadEngineInProc;
    }

    public static bool GetLoadBalancing()
    {
      bool loadBalancing = false;
      RegistryKey rk = null;
      try
      {
        // The key is opened read-only; any exception, such as missing access, leaves rk null and
        // gives false.
        rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Client\", false);
      }
			catch (Exception)
			{
			}

			if (rk != null)
      {
        // Only the exact lowercase string "true" turns remote servers on, so "True" or "1" gives
        // false; a value stored as a non-string type makes this cast throw.
        string val = (string)rk.GetValue("Use Remote Servers");
        if (val != null)
          loadBalancing = (val == "true");
        rk.Close();
      }

      return loadBalancing;
    }

    private static bool isEnginePresentInTheSameFolder()
    {
			string directory = Path.GetDirectoryName(
				Assembly.GetExecutingAssembly().Location) + @"\";

			string winCtrlDll = directory + "XFSrvLib.dll";
      return File.Exists(winCtrlDll);     
    }

    private static void loadWinCtrlDll()
    {
      if (winCtrlLoaded)
        return;

      string installPath = Settings.XFEngineInstallPath;
      // Both "C:\X" and "C:\X\" end up as "C:\X\XFSrvLib.dll".
      if (!installPath.EndsWith(@"\"))
        installPath = installPath + @"\";

      string winCtrlDllName = installPath + "XFSrvLib.dll";
      if (LoadLibraryEx(winCtrlDllName, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH) == IntPtr.Zero)
        throw new DllNotFoundException(String.Format("Can't load {0}", winCtrlDllName));
      winCtrlLoaded = true;
    }

	}
}
