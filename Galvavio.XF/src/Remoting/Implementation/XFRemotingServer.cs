/*
 * Starts the remoting server. It reads HTTP and TCP port lists from the local machine registry,
 * opens a server channel on each port and publishes XFRemotingObject under the URI
 * "XFRemotingObject". The registry readers return null when a key is missing or cannot be read,
 * and then no channels of that kind are opened. Channels get numeric names that keep counting from
 * the HTTP list into the TCP list.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using Galvavio.XF;
using Microsoft.Win32;

namespace Galvavio.XF.Remoting.Implementation
{
    public class XFRemotingServer
    {
        /// <summary>
        /// A second call in the same process would register channel names "0", "1" and so on again,
        /// which ChannelServices rejects, and nothing here catches that.
        /// </summary>
        public void StartLoadBalancingService()
        {
            using (TraceScope scope = new TraceScope("StartLoadBalancingService"))
            {
                //Create and register remoting channels for HTTP and TCP
                string[] httpChannels = GetHttpChannels();
                string[] tcpChannels = GetTcpChannels();

                if (httpChannels != null)
                {
                    for (int i = 0; i < httpChannels.Length; ++i)
                    {
                        string channelName = i.ToString();
                        // Each registry value name is itself the port number, and the value data
                        // is never read. A name that is not an integer throws FormatException
                        // here, uncaught.
                        int channelPort = Convert.ToInt32(httpChannels[i]);
                        IChannel httpChnl = new HttpServerChannel(channelName, channelPort);
                        ChannelServices.RegisterChannel(httpChnl);
                        scope.trace("Listening on HTTP port {0}", channelPort);
                    }
                }

                if (tcpChannels != null)
                {
                    int httpChannelCount = httpChannels != null ? httpChannels.Length : 0;
                    for (int i = 0; i < tcpChannels.Length; ++i)
                    {
                        // Offsetting by the HTTP count keeps channel names unique. With two HTTP
                        // ports and one TCP port, the names are "0", "1" and then "2".
                        string channelName = (i + httpChannelCount).ToString();
                        int channelPort = Convert.ToInt32(tcpChannels[i]);
                        IChannel tcpChnl = new TcpServerChannel(channelName, channelPort);
                        ChannelServices.RegisterChannel(tcpChnl);
                        scope.trace("Listening on TCP port {0}", channelPort);
                    }
                }
                // SingleCall creates a new XFRemotingObject for every incoming call, so no object
                // state carries from one call to the next.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(Galvavio.XF.Remoting.Implementation.XFRemotingObject), "XFRemotingObject", WellKnownObjectMode.SingleCall);
                // Off sends full exception details to remote clients as well as local ones.
                RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            }
        }

        private string[] GetHttpChannels()
        {
            try
            {
                RegistryKey xfRegKeyLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Server\Http", false);
                if (xfRegKeyLM != null)
                {
                    string[] s = xfRegKeyLM.GetValueNames();
                    // The key is closed right after its value names are read; the returned array
                    // does not depend on the open key.
                    xfRegKeyLM.Close();
                    if (s != null)
                    {
                        return s;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception)
            {
                // Any registry failure, such as denied access, is treated the same as having no
                // HTTP ports configured.
                return null;
            }
        }

        private string[] GetTcpChannels()
        {
            try
            {
                RegistryKey xfRegKeyLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Server\Tcp", false);
                if (xfRegKeyLM != null)
                {
                    string[] s = xfRegKeyLM.GetValueNames();
                    xfRegKeyLM.Close();
                    if (s != null)
                    {
                        return s;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception)
            {
                // As for HTTP, any registry failure means no TCP channels are opened.
                return null;
            }
        }
    }
}
