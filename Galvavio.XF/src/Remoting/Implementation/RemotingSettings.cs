/*
 * Reads remoting client settings from the local machine registry and falls back to fixed defaults
 * when a key or value is missing or cannot be read. GetServers combines the server names from
 * GetRemoteServers with the GetUseLocalHost flag to build the list of machine names. Each getter
 * opens its key read-only and disposes it before returning, so every call reads the registry again
 * and nothing is cached.
 */
using System;
using Microsoft.Win32;

namespace Galvavio.XF.Remoting.Implementation
{
	internal class RemotingSettings
	{
		/// <summary>
		/// Time limit that GetTimeLimit returns when there is no usable "Time Limit" value.
		/// </summary>
		public const int DEFAULT_TIME_LIMIT=0;

		/// <summary>
		/// Server names are the value names under the Servers key, not subkeys, and their data is
		/// ignored. Returns null rather than an empty array when the key is absent or the read
		/// throws.
		/// </summary>
		public static string[] GetRemoteServers()
		{
			try
			{
				using(RegistryKey regKey=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Client\Servers", false))
				{
                    if(regKey!=null)
                        return regKey.GetValueNames();
                    else
                        return null;
				}
			}
			catch(Exception)
			{
				return null;
			}

		}

		public static string[] GetServers()
		{
            string[] servers = RemotingSettings.GetRemoteServers();
            // A null or empty list falls back to localhost alone, whatever the Use LocalHost
            // setting says.
            if(servers == null || servers.Length == 0)
            {
                return new string[] { "localhost" };
            }
            else if(RemotingSettings.GetUseLocalHost())
            {
                // Example: servers {"a","b"} with Use LocalHost on gives {"a","b","localhost"},
                // with localhost always last.
                string[] machines = new string[servers.Length + 1];
                servers.CopyTo(machines, 0);
                machines[servers.Length] = "localhost";
                return machines;
            }
            else
            {
                return servers;
            }
		}

        public static bool GetUseLocalHost()
        {
            try
            {
                using(RegistryKey regKey=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Client", false))
                {
                    if(regKey!=null)
                    {
                        // A registry value that is not a string fails this cast and lands in the
                        // catch, which also returns true.
                        string data=(string)regKey.GetValue("Use LocalHost");
                        // A missing value means enabled. Otherwise only the exact lowercase text
                        // "true" enables it, so "True" disables it.
                        if(data==null)
                            return true;
                        else
                            return (data=="true");
                    }
                    else
                        return true;
                }
            }
            catch(Exception)
            {
                return true;
            }
        }

        public static bool GetRetryFailedRequest()
        {
            try
            {
                using(RegistryKey regKey=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Client", false))
                {
                    if(regKey!=null)
                    {
                        // Same lookup as GetUseLocalHost but with false as the default, so retry
                        // stays off unless the value is exactly "true".
                        string data=(string)regKey.GetValue("Retry Failed Request");
                        if(data==null)
                            return false;
                        else
                            return (data=="true");
                    }
                    else
                        return false;
                }
            }
            catch(Exception)
            {
                return false;
            }
        }

		public static int GetTimeLimit()
		{
			try
			{
				using(RegistryKey regKey=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Client", false))
				{
					if(regKey!=null)
					{
						// Non-numeric text throws and falls back to DEFAULT_TIME_LIMIT.
						string data=(string)regKey.GetValue("Time Limit");
						// A number outside the int range also makes Convert.ToInt32 throw, so the
						// catch returns DEFAULT_TIME_LIMIT.
						if(data==null)
							return DEFAULT_TIME_LIMIT;
						else
							return Convert.ToInt32(data);
					}
					else
						return DEFAULT_TIME_LIMIT;
				}
			}
			catch(Exception)
			{
				return DEFAULT_TIME_LIMIT;
			}
		}
	}
}
