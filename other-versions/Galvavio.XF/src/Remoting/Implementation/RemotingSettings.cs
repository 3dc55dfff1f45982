/*
 * Reads the remoting client settings from the local machine registry and builds the server list
 * used for round-robin rendering. GetServers joins the value names under the Servers key with an
 * optional trailing "localhost" entry, so it never returns an empty list. Each getter opens its
 * key again on every call and falls back to a default when the key or value is missing.
 */
using System;
using Microsoft.Win32;

namespace Galvavio.XF.Remoting.Implementation
{
    class RemotingSettings
    {
        public const Int32 DEFAULT_TIME_LIMIT = 0;

        /// <summary>
        /// load balancing client specific registry functions
        /// </summary>
        public static string[] GetRemoteServers()
        {
            using (RegistryKey clientKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Client\Servers"))
            {
                // Server addresses are the value names, not their data; a missing key gives null,
                // which GetServers treats like an empty list.
                return clientKey != null ? clientKey.GetValueNames() : null;
            }
        }

        public static string[] GetServers()
        {
            string[] remoteServers = GetRemoteServers();
            if (remoteServers == null || remoteServers.Length == 0)
            {
                // With no servers configured, all work renders locally, whatever Use LocalHost
                // says.
                return new string[] { "localhost" };
            }
            else
            {
                if (GetUseLocalHost())
                {
                    // For example, two servers with Use LocalHost on give three entries with local
                    // last, so every third call renders locally.
                    string[] result = new string[remoteServers.Length + 1];
                    remoteServers.CopyTo(result, 0);
                    result[remoteServers.Length] = "localhost";
                    return result;
                }
                else
                    return remoteServers;
            }
        }

        public static bool GetUseLocalHost()
        {
            using (RegistryKey clientKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Client"))
            {
                if (clientKey != null)
                {
                    string val = (string)clientKey.GetValue("Use LocalHost");
                    // Only the exact text "true" counts as on; "True" or any other text is off,
                    // while a missing value is on.
                    return val == null ? true : val == "true";
                }
                else // default value
                    return true;
            }
        }

        public static bool GetRetryFailedRequest()
        {
            using (RegistryKey clientKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Client"))
            {
                if (clientKey != null)
                {
                    string val = (string)clientKey.GetValue("Retry Failed Request");
                    return val == null ? false : val == "true";
                }
                else // default value
                    return false;
            }
        }

        public static Int32 GetTimeLimit()
        {
            using (RegistryKey clientKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Client"))
            {
                if (clientKey != null)
                {
                    string val = (string)clientKey.GetValue("Time Limit");
                    // Non-numeric text makes Convert.ToInt32 throw a FormatException.
                    return val == null ? DEFAULT_TIME_LIMIT : Convert.ToInt32(val);
                }
                else // default value
                    return DEFAULT_TIME_LIMIT;
            }
        }
    }
}
