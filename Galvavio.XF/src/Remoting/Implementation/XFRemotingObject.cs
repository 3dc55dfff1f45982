/*
 * Serves remote render requests: each call converts its input in memory on this machine and
 * returns the output bytes, plus the conversion log as XML in AuxiliaryServerResults. The byte and
 * URL paths build an XFEngine through createXFEngine. The multipart path uses a MultipartDALJob.
 * Both turn load balancing off and add loadBalancingRequest="true" to the properties, so the work
 * is done locally instead of being forwarded again. An exception from rendering leaves the method
 * before results is assigned.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Collections;
using Galvavio.XF.DAL;

namespace Galvavio.XF.Remoting.Implementation
{
  /// <summary>
  /// Because this is a MarshalByRefObject, remote callers work through a proxy, and the calls run
  /// in the hosting process.
  /// </summary>
  [Serializable]
  public class XFRemotingObject : MarshalByRefObject, IRemoteXF
	{
		public XFRemotingObject()
		{}

    public byte[] RemoteRender(byte[] inputBytes, RemotingProperties remProperties, out AuxiliaryServerResults results)
    {
      using (TraceScope idScope = new TraceScope("RemoteRender"))
      {
        idScope.trace("RemoteRender invoked with {0} input bytes.", inputBytes.Length);
        // The first ten bytes are traced only for inputs longer than 10 bytes; shorter inputs get
        // only the count line.
        if (inputBytes.Length > 10)
          idScope.trace("First 10 bytes: {0} {1} {2} {3} {4} {5} {6} {7} {8} {9}.",
            inputBytes[0],
            inputBytes[1],
            inputBytes[2],
            inputBytes[3],
            inputBytes[4],
            inputBytes[5],
            inputBytes[6],
            inputBytes[7],
            inputBytes[8],
            inputBytes[9]);

        XFEngine remoteEngine = createXFEngine(remProperties);

        // The stream is not writable, so the engine cannot change the caller's buffer.
        MemoryStream inputStream = new MemoryStream(inputBytes, false);
        MemoryStream outputStream = new MemoryStream();

        remoteEngine.Render(inputStream, outputStream);

        results = new AuxiliaryServerResults();
        results.logXml = getLogString(remoteEngine);

        // ToArray returns only the bytes written, not the stream's spare capacity.
        return outputStream.ToArray();
      }
    }

    public byte[] RemoteUrlRender(string url, RemotingProperties remProperties, out AuxiliaryServerResults results)
    {
      using (TraceScope idScope = new TraceScope("RemoteRender"))
      {
        idScope.trace("RemoteUrlRender invoked with '{0}'.", url);
        XFEngine remoteEngine = createXFEngine(remProperties);

        MemoryStream outputStream = new MemoryStream();
        // The URL is fetched by this server, so it must be reachable from here.
        remoteEngine.RenderUrl(url, outputStream);

        results = new AuxiliaryServerResults();
        results.logXml = getLogString(remoteEngine);
        return outputStream.ToArray();
      }
    }

    public byte[] RemoteDALRender(byte[] jobXml, byte[][] inputDocuments, Hashtable[] inputDocumentsProperties, Hashtable properties,
      out AuxiliaryServerResults results)
    {

      using (TraceScope idScope = new TraceScope("RemoteRender"))
      {
        idScope.trace("RemoteDALRender invoked with a '{0}' bytes job XML and '{1}' input documents.", jobXml.Length, inputDocuments.Length);
        if (jobXml.Length > 10)
          idScope.trace("First 10 bytes in job XML: {0} {1} {2} {3} {4} {5} {6} {7} {8} {9}.",
            jobXml[0],
            jobXml[1],
            jobXml[2],
            jobXml[3],
            jobXml[4],
            jobXml[5],
            jobXml[6],
            jobXml[7],
            jobXml[8],
            jobXml[9]);

        MemoryStream outputStream = new MemoryStream();
        using (MultipartDALJob remoteDALJob = new MultipartDALJob())
        {
          remoteDALJob.useLoadBalancing = false;

          // A null table is replaced so that the loadBalancingRequest flag can always be added.
          remoteDALJob.properties = properties;
          if (remoteDALJob.properties == null)
            remoteDALJob.properties = new Hashtable();
          remoteDALJob.properties["loadBalancingRequest"] = "true";

          remoteDALJob.Begin(new MemoryStream(jobXml), outputStream);
          // inputDocumentsProperties is read by the same index, so it needs at least as many
          // entries as inputDocuments.
          for (int i = 0; i != inputDocuments.Length; ++i)
            remoteDALJob.AddDocument(inputDocuments[i], inputDocumentsProperties[i]);
          // Documents must all be added between Begin and End, and the job writes its output to
          // outputStream.
          remoteDALJob.End();
          
          results = new AuxiliaryServerResults();
          // The log is read inside the using block, before the job is disposed.
          results.logXml = remoteDALJob.Log.xml;
        }
        return outputStream.ToArray();
      }
    }

    private XFEngine createXFEngine(RemotingProperties remProperties)
    {
      XFEngine remoteEngine = new XFEngine();

      // The constructor has already set this from the registry, so it has to be overridden after
      // construction.
      remoteEngine.useLoadBalancing = false; // We must explicitly tell the remote engine to not use the remoting capability

      remoteEngine.BaseUrl = remProperties.BaseUrl;
      remoteEngine.InputFormat = remProperties.InputFormat;
      remoteEngine.OutputFormat = remProperties.OutputFormat;
      remoteEngine.Timeout = remProperties.Timeout;
      // This replaces the constructor's table, including its AutoFlushResponse entry, with the
      // caller's table, which then gains the loadBalancingRequest key.
      remoteEngine.properties = remProperties.properties;
      if(remoteEngine.properties == null)
        remoteEngine.properties = new Hashtable();
      remoteEngine.properties["loadBalancingRequest"] = "true";
  
      return remoteEngine;
    }

    private String getLogString(XFEngine remoteEngine)
    {
      // The Log getter deserializes the stored log XML on demand, so a conversion with no log
      // gives null here.
      if (remoteEngine.Log != null)
      {
        // we serialize the log in XML to a text doc and return that
        XmlSerializer serializer = new XmlSerializer(typeof(Log));
        MemoryStream memStream = new MemoryStream();
        // Serializing to a Stream writes UTF-8 by default, which is why the bytes are decoded as
        // UTF-8 below.
        serializer.Serialize(memStream, remoteEngine.Log);
        byte[] buffer = memStream.ToArray();
        return UTF8ByteArrayToString(buffer);
      }
      return null;
    }

    private String UTF8ByteArrayToString(byte[] characters)
    {
      // The parameterless UTF8Encoding does not throw on invalid bytes; it replaces them.
      UTF8Encoding encoding = new UTF8Encoding();
      return encoding.GetString(characters);
    }

	}
}
