/*
 * Hosts the rendering engine as a remoting service and runs the render calls it receives.
 * XFRemotingServer reads port numbers from the registry and opens an HTTP or TCP server channel
 * for each one. It then registers XFRemotingObject as a singleton, so one object answers every
 * call. Each call builds its own engine or DAL job from the received settings and switches off
 * further load balancing. It renders into a memory stream and returns the bytes, with the log XML
 * in the out parameter, so no per-call state stays on the object.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using Microsoft.Win32;
using System.Runtime.Remoting;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using Galvavio.XF.Remoting.Implementation;

namespace Galvavio.XF.Remoting.Implementation
{
    /// <summary>
    /// Derives from MarshalByRefObject, so clients reach the single server-side instance through a
    /// proxy and do not receive a copy of it.
    /// </summary>
    [Serializable]
    public class XFRemotingObject : MarshalByRefObject, IRemoteXF
    {
        public XFRemotingObject()
        {
        }

        public byte[] RemoteRender(byte[] inputBytes,
                                   RemotingProperties remProperties,
                                   out AuxiliaryServerResults results)
        {
            using (var ts = new TraceScope("RemoteRender"))
            {
                ts.trace("RemoteRender invoked with {0} input bytes.", inputBytes.Length);

                // Only inputs longer than ten bytes are sampled: an 11-byte input logs bytes 0 to
                // 9, while a 10-byte input logs only its length.
                if (inputBytes.Length > 10)
                    ts.trace(
                        "First 10 bytes: {0} {1} {2} {3} {4} {5} {6} {7} {8} {9}.",
                        inputBytes[0], inputBytes[1], inputBytes[2], inputBytes[3], inputBytes[4], inputBytes[5], inputBytes[6], inputBytes[7], inputBytes[8], inputBytes[9]
                    );

                // setup remote engine from input parameters
                XFEngine remoteEngine = createXFEngine(remProperties);

                // The input stream is a read-only view over the received array; the output stream
                // grows as the engine writes.
                MemoryStream inputStream = new MemoryStream(inputBytes, false);
                MemoryStream outputStream = new MemoryStream();
                remoteEngine.Render(inputStream, outputStream);

                // The log is read after Render returns, so it covers the whole run.
                results = new AuxiliaryServerResults();
                results.logXml = getLogString(remoteEngine);

                return outputStream.ToArray();
            }
        }

        public byte[] RemoteUrlRender(string url,
                                        RemotingProperties remProperties,
                                        out AuxiliaryServerResults results)
        {
            using (var ts = new TraceScope("RemoteRender"))
            {
                ts.trace("RemoteUrlRender invoked with '{0}'.", url);

                XFEngine remoteEngine = createXFEngine(remProperties);

                MemoryStream outputStream = new MemoryStream();
                // No input bytes cross the wire here; the server-side engine loads the content
                // from url itself.
                remoteEngine.RenderUrl(url, outputStream);
    
                results = new AuxiliaryServerResults();
                results.logXml = getLogString(remoteEngine);

                return outputStream.ToArray();
            }    
        }

        /// <summary>
        /// Remote rendering for DAL jobs.
        /// </summary>
        /// <param name="jobXml">The XML job.</param>
        /// <param name="inputDocuments">The documents that are going to be combined.</param>
        public byte[] RemoteDALRender(byte[] jobXml, 
                                       byte[][] inputDocuments, 
                                       Hashtable[] inputDocumentsProperties,
                                       Hashtable properties, 
                                       out AuxiliaryServerResults results)
        {
            using (var ts = new TraceScope("RemoteRender"))
            {
                ts.trace("RemoteDALRender invoked with a '{0}' bytes job XML and '{1}' input documents.", jobXml.Length, inputDocuments.Length);

                if (jobXml.Length > 10)
                    ts.trace(
                        "First 10 bytes in job XML: {0} {1} {2} {3} {4} {5} {6} {7} {8} {9}.",
                        jobXml[0], jobXml[1], jobXml[2], jobXml[3], jobXml[4], jobXml[5], jobXml[6], jobXml[7], jobXml[8], jobXml[9]
                    );

                // setup remote engine from input parameters
                MemoryStream outputStream = new MemoryStream();

                // The job is disposed at the end of this block, after its log has been read. The
                // calls must run in order: Begin, then AddDocument for each input, then End.
                using (Galvavio.XF.DAL.MultipartDALJob job = new Galvavio.XF.DAL.MultipartDALJob())
                {
                    //the caller is responsible for proper load balancing, limit this machine to single server
                    job.useLoadBalancing = false;
                    // The received Hashtable is used as is and not copied, so the key added below
                    // is written into it.
                    job.properties = properties;
                    if (job.properties == null)
                    {
                        job.properties = new Hashtable();
                    }
                    job.properties["loadBalancingRequest"] = "true";

                    job.Begin(new MemoryStream(jobXml), outputStream);
                    // inputDocumentsProperties is indexed in step with inputDocuments, so it needs
                    // at least as many entries; entry i pairs with document i.
                    for (int i = 0; i != inputDocuments.Length; i++)
                    {
                        job.AddDocument(inputDocuments[i], inputDocumentsProperties[i]);
                    }
                    job.End();

                    results = new AuxiliaryServerResults();
                    results.logXml = job.Log.xml;
                }

                // MemoryStream.ToArray still returns the written bytes even if the job closed the
                // stream during disposal.
                return outputStream.ToArray();
            }
        }

        /// <summary>
        /// Copies every RemotingProperties setting onto a new engine and marks the request, so this
        /// engine renders locally instead of passing the work on.
        /// </summary>
        private XFEngine createXFEngine(RemotingProperties remProperties)
        {
            XFEngine remoteEngine = new XFEngine();
            remoteEngine.useLoadBalancing = false; // the caller is responsible for proper load balancing, limit this machine to single server

            remoteEngine.BaseUrl = remProperties.BaseUrl;
            remoteEngine.InputFormat = remProperties.InputFormat;
            remoteEngine.OutputFormat = remProperties.OutputFormat;
            remoteEngine.Timeout = remProperties.Timeout;
            // Shares the received Hashtable; a null table is replaced so that the
            // loadBalancingRequest entry can always be set.
            remoteEngine.properties = remProperties.properties;
            if (remoteEngine.properties == null)
            {
                remoteEngine.properties = new Hashtable();
            }
            remoteEngine.properties["loadBalancingRequest"] = "true";
            return remoteEngine;
        }

        /// <summary>
        /// Serializes the engine's Log object with XmlSerializer into memory and decodes the bytes
        /// as UTF-8. It returns null when the engine has no log, and the client then sees a null
        /// logXml.
        /// </summary>
        private string getLogString(XFEngine remoteEngine)
        {
            if (remoteEngine.Log != null)
            {
                XmlSerializer xs = new XmlSerializer(typeof(Log));
                MemoryStream ms = new MemoryStream();
                xs.Serialize(ms, remoteEngine.Log);
                byte[] res = ms.ToArray();
                return UTF8ByteArrayToString(res);
            }

            return null;
        }

        private string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetString(characters);
        }
    }

    /// <summary>
    /// Starts the listening side. StartLoadBalancingService registers channels and the service
    /// type, so a second call in the same process would try to reuse channel names that are already
    /// registered.
    /// </summary>
    public class XFRemotingServer
    {
        public XFRemotingServer()
        {
        }

        /// <summary>
        ///  Load balancing service specific methods
        /// </summary>
        public void StartLoadBalancingService()
        {
            using (var ts = new TraceScope("StartLoadBalancingService"))
            {
                // Ports come from the names of registry values, not their data: a value named 8080
                // under the Http key opens HTTP port 8080, and a non-numeric name makes
                // Convert.ToInt32 throw.
                string[] httpPorts = GetHttpChannels();
                string[] tcpPorts = GetTcpChannels();

                if (httpPorts != null)
                {
                    for (int i = 0; i < httpPorts.Length; i++)
                    {
                        string name = i.ToString();
                        int port = Convert.ToInt32(httpPorts[i]);
                        ChannelServices.RegisterChannel(new HttpServerChannel(name, port));

                        ts.trace("Listening on HTTP port {0}",port);
                    }
                }

                if (tcpPorts != null)
                {
                    for (int i = 0; i < tcpPorts.Length; i++)
                    {
                        // Channel names must be unique, so TCP names continue after the HTTP ones:
                        // with 2 HTTP and 3 TCP ports the names are 0 and 1, then 2, 3 and 4.
                        string name = (i + (httpPorts != null ? httpPorts.Length : 0)).ToString();
                        int port = Convert.ToInt32(tcpPorts[i]);
                        ChannelServices.RegisterChannel(new TcpServerChannel(name, port));

                        ts.trace("Listening on TCP port {0}", port);
                    }
                }

                // Registered after the channels, under the URI XFRemotingObject; Singleton mode
                // sends every client call to the same instance.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(XFRemotingObject), "XFRemotingObject", WellKnownObjectMode.Singleton);
            }
        }

        /// <summary>
        /// Returns null when the Http key is missing, and an empty array when the key has no
        /// values; in both cases no HTTP channel is opened.
        /// </summary>
        private string[] GetHttpChannels()
        {
            RegistryKey serverKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Server\Http");
            string[] result = null;
            if (serverKey != null)
            {
                result = serverKey.GetValueNames();
                serverKey.Close();
                if (result != null)
                    return result;
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Same lookup as GetHttpChannels, under the Tcp key.
        /// </summary>
        private string[] GetTcpChannels()
        {
            RegistryKey serverKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvavio\Remoting\Server\Tcp");
            string[] result = null;
            if (serverKey != null)
            {
                result = serverKey.GetValueNames();
                serverKey.Close();
                if (result != null)
                    return result;
                else
                    return null;
            }
            else
                return null;
        }
    }
}
