/*
 * Sends each rendering or DAL job to the next server in the configured list, in round-robin order.
 * A server named "localhost" makes the job run in this process, on the given engine or job, with
 * load balancing turned off. Any other name gets an HTTP or TCP remoting proxy, which receives the
 * input as bytes and returns the output bytes. Those bytes are written to the caller's file or
 * stream before the returned log is handed back. Remote failures are rethrown as XFException, and
 * remoting errors are also logged to the trace scope.
 */
namespace Galvavio.XF.Remoting.Implementation {
	using System;
	using System.Collections;
	using System.IO;
	using System.IO.Compression;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Http;
	using System.Runtime.Remoting.Channels.Tcp;
	using System.Text;

	using Galvavio.XF.Remoting;
	using Galvavio.XF.DAL;

	internal class XFRemotingWrapper {
		/// <summary>
		/// Index of the server used by the last call; starting at -1 makes the first call pick
		/// index 0. It is shared by all threads and advanced under a lock on the type.
		/// </summary>
		private static int currentServer = -1;

		public XFRemotingWrapper() {
		}

		/// <summary>
		/// Advances the shared index with wrap-around; with three servers, successive calls use 0,
		/// 1, 2, 0. For "localhost" it returns null with local set to true. Otherwise it returns a
		/// proxy for XFRemotingObject at the server address followed by "/XFRemotingObject". An
		/// empty server list makes the index lookup throw.
		/// </summary>
		static private IRemoteXF initializeClientConnection(out bool local) {
			string[] servers = RemotingSettings.GetServers();
			lock(typeof(XFRemotingWrapper)) {
				if (currentServer < servers.Length - 1)
					currentServer++;
				else
					currentServer = 0;

				if (servers[currentServer] != "localhost") {
					local = false;
					string uri = servers[currentServer] + @"/XFRemotingObject";
					// The scheme is matched as a prefix, so an "https" address also takes the HTTP
					// branch. A client channel is registered only when GetChannel finds none under
					// that name, so it happens once per process.
					if ((uri.IndexOf("http") == 0) && (ChannelServices.GetChannel("http client") == null)) {
						HttpClientChannel chan = new HttpClientChannel();
						ChannelServices.RegisterChannel(chan);
					}
					if ((uri.IndexOf("tcp") == 0) && (ChannelServices.GetChannel("tcp") == null)) {
						TcpClientChannel chan = new TcpClientChannel();
						ChannelServices.RegisterChannel(chan);
					}
					// GetObject builds the proxy without contacting the server, so connection
					// errors surface on the first remote call inside the caller.
					return (IRemoteXF) Activator.GetObject(typeof(XFRemotingObject), uri);
				}
			}
			local = true;
			return null;
		}

		public static void Convert(string xml, string outputFileName, XFEngine engine) {
			bool local;
			IRemoteXF remoting = initializeClientConnection(out local);
			// Local target: rendering happens here with load balancing turned off on the engine.
			// This method adds no trace scope and no XFException wrapping on this path.
			if (local) {
				engine.useLoadBalancing = false;
				engine.Render(xml, outputFileName);
				return;
			}
			using(TraceScope traceScope = new TraceScope("XFRemotingWrapper.Convert(xml,outputFileName,engine). " + logServerMessage())) {
				try {
					// The server receives the XML as UTF-8 bytes, together with the engine's base
					// URL, formats, timeout and properties.
					UTF8Encoding encoding = new UTF8Encoding();
					byte[] xmlBytes = encoding.GetBytes(xml);
					AuxiliaryServerResults auxiliaryResults;
					RemotingProperties remotingProperties = createRemotingProperties(engine);
					byte[] data = remoting.RemoteRender(xmlBytes, remotingProperties, out auxiliaryResults);
					// FileMode.Create replaces any existing file. The log is loaded into the
					// engine only after the output has been written.
					using(FileStream fs = new FileStream(outputFileName, FileMode.Create)) {
						fs.Write(data, 0, data.Length);
					}
					engine.loadLog(auxiliaryResults);
				} catch(RemotingException ex) {
					traceScope.log(ex);
					throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", ex.Message), ex);
				} catch(Exception ex) {
					throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", ex.Message), ex);
				}
			}
		}

		public static void Convert(string xml, Stream outputStream, XFEngine engine) {
			bool local;
			IRemoteXF remoting = initializeClientConnection(out local);
			if (local) {
				engine.useLoadBalancing = false;
				engine.Render(xml, outputStream);
				return;
			}
			using(TraceScope traceScope = new TraceScope("XFRemotingWrapper.Convert(xml,outputStream,engine) " + logServerMessage())) {
				try {
					RemotingProperties remotingProperties = createRemotingProperties(engine);
					UTF8Encoding encoding = new UTF8Encoding();
					byte[] xmlBytes = encoding.GetBytes(xml);
					AuxiliaryServerResults auxiliaryResults;
					byte[] data = remoting.RemoteRender(xmlBytes, remotingProperties, out auxiliaryResults);
					// The result is written at the stream's current position, and the stream is
					// neither rewound nor flushed here.
					outputStream.Write(data, 0, data.Length);
					engine.loadLog(auxiliaryResults);
				} catch(RemotingException ex) {
					traceScope.log(ex);
					throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", ex.Message), ex);
				} catch(Exception ex) {
					throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", ex.Message), ex);
				}
			}
		}

		public static void Convert(Stream inputStream, string outputFileName, XFEngine engine) {
			bool local;
			IRemoteXF remoting = initializeClientConnection(out local);
			if (local) {
				engine.useLoadBalancing = false;
				engine.Render(inputStream, outputFileName);
				return;
			}
			using(TraceScope traceScope = new TraceScope("XFRemotingWrapper.Convert(inputStream,outputStream,engine " + logServerMessage())) {
				try {
					RemotingProperties remotingProperties = createRemotingProperties(engine);
					byte[] input;
					// A MemoryStream is copied whole with ToArray, whatever its position. Any
					// other stream must support Length and Seek and is read from the start. The
					// loop stops when the buffer is full or Read returns 0; a 10-byte stream read
					// as 4 then 6 bytes ends after two calls.
					if (inputStream is MemoryStream)
						input = ((MemoryStream)inputStream).ToArray();
					else {
						input = new byte[inputStream.Length];
						inputStream.Seek(0, SeekOrigin.Begin);
						for (int read = 0, count = 1; read < input.Length && count > 0; read += count)
							count = inputStream.Read(input, read, input.Length - read);
					}
					AuxiliaryServerResults auxiliaryResults;
					byte[] data = remoting.RemoteRender(input, remotingProperties, out auxiliaryResults);
					using(FileStream fs = new FileStream(outputFileName, FileMode.Create)) {
						fs.Write(data, 0, data.Length);
					}
					engine.loadLog(auxiliaryResults);
				} catch(RemotingException ex) {
					traceScope.log(ex);
					throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", ex.Message), ex);
				} catch(Exception ex) {
					throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", ex.Message), ex);
				}
			}
		}

		public static void Convert(Stream inputStream, Stream outputStream, XFEngine engine) {
			bool local;
			IRemoteXF remoting = initializeClientConnection(out local);
			if (local) {
				engine.useLoadBalancing = false;
				engine.Render(inputStream, outputStream);
				return;
			}
			using(TraceScope traceScope = new TraceScope("XFRemotingWrapper.Convert(inputStream,outputStream,engine) " + logServerMessage())) {
				try {
					RemotingProperties remotingProperties = createRemotingProperties(engine);
					byte[] input;
					if (inputStream is MemoryStream)
						input = ((MemoryStream)inputStream).ToArray();
					else {
						input = new byte[inputStream.Length];
						inputStream.Seek(0, SeekOrigin.Begin);
						for (int read = 0, count = 1; read < input.Length && count > 0; read += count)
							count = inputStream.Read(input, read, input.Length - read);
					}
					AuxiliaryServerResults auxiliaryResults;
					byte[] data = remoting.RemoteRender(input, remotingProperties, out auxiliaryResults);
					outputStream.Write(data, 0, data.Length);
					engine.loadLog(auxiliaryResults);
				} catch(RemotingException ex) {
					traceScope.log(ex);
					throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", ex.Message), ex);
				} catch(Exception ex) {
					throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", ex.Message), ex);
				}
			}
		}

		/// <summary>
		/// Only the URL string is sent to the server, not document content. The returned bytes go
		/// to a new or replaced file.
		/// </summary>
		public static void ConvertUrl(string url, string outputFileName, XFEngine engine) {
			bool local;
			IRemoteXF remoting = initializeClientConnection(out local);
			if (local) {
				engine.useLoadBalancing = false;
				engine.RenderUrl(url, outputFileName);
				return;
			}
			using(TraceScope traceScope = new TraceScope("XFRemotingWrapper.ConvertUrl(url,outputFileName,engine) " + logServerMessage())) {
				try {
					RemotingProperties remotingProperties = createRemotingProperties(engine);
					AuxiliaryServerResults auxiliaryResults;
					byte[] data = remoting.RemoteUrlRender(url, remotingProperties, out auxiliaryResults);
					using(FileStream fs = new FileStream(outputFileName, FileMode.Create)) {
						fs.Write(data, 0, data.Length);
					}
					engine.loadLog(auxiliaryResults);
				} catch(RemotingException ex) {
					traceScope.log(ex);
					throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", ex.Message), ex);
				} catch(Exception ex) {
					throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", ex.Message), ex);
				}
			}
		}

		/// <summary>
		/// Same as the file overload, but the returned bytes are written into outputStream at its
		/// current position.
		/// </summary>
		public static void ConvertUrl(string url, Stream outputStream, XFEngine engine) {
			bool local;
			IRemoteXF remoting = initializeClientConnection(out local);
			if (local) {
				engine.useLoadBalancing = false;
				engine.RenderUrl(url, outputStream);
				return;
			}
			using(TraceScope traceScope = new TraceScope("XFRemotingWrapper.ConvertUrl(url,outputStream,engine) " + logServerMessage())) {
				try {
					RemotingProperties remotingProperties = createRemotingProperties(engine);
					AuxiliaryServerResults auxiliaryResults;
					byte[] data = remoting.RemoteUrlRender(url, remotingProperties, out auxiliaryResults);
					outputStream.Write(data, 0, data.Length);
					engine.loadLog(auxiliaryResults);
				} catch(RemotingException ex) {
					traceScope.log(ex);
					throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", ex.Message), ex);
				} catch(Exception ex) {
					throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", ex.Message), ex);
				}
			}
		}

		/// <summary>
		/// Runs a multipart DAL job on the chosen server. Locally it replays the recorded calls on
		/// the job: Begin with the job XML and output stream, AddDocument for each input, then End.
		/// </summary>
		public static void RunDALJob(MultipartDALJob job) {
			bool local;
			IRemoteXF remoting = initializeClientConnection(out local);
			if (local) {
				job.useLoadBalancing = false;
				job.Begin(job.loadBalancingData.jobXml, job.loadBalancingData.outputStream);
				// Documents and their property tables are paired by index, so both lists must have
				// the same length.
				for (int i = 0; i != job.loadBalancingData.inputDocuments.Count; ++i) {
					Stream stream = (Stream) job.loadBalancingData.inputDocuments[i];
					Hashtable hashtable = (Hashtable) job.loadBalancingData.inputDocumentsProperties[i];
					job.AddDocument(stream, hashtable);
				}
				job.End();
				return;
			}
			using(TraceScope traceScope = new TraceScope("XFRemotingWrapper.RunDALJob(job) " + logServerMessage()))
				try {
					// Remotely, every stream is flattened to bytes with getStreamBytes and sent
					// with the job properties. The output goes to the job's output stream, and the
					// returned log XML is stored on the job rather than loaded into an engine.
					byte[] pJobXml = getStreamBytes(job.loadBalancingData.jobXml);

					byte[][] pInputDocuments = new byte[job.loadBalancingData.inputDocuments.Count][];
					Hashtable[] pInputProperties = new Hashtable[job.loadBalancingData.inputDocumentsProperties.Count];
					for (int i = 0; i != job.loadBalancingData.inputDocuments.Count; ++i) {
						Stream stream = (Stream) job.loadBalancingData.inputDocuments[i];
						Hashtable hashtable = (Hashtable) job.loadBalancingData.inputDocumentsProperties[i];
						pInputDocuments[i] = getStreamBytes(stream);
						pInputProperties[i] = hashtable;
					}
					AuxiliaryServerResults auxiliaryResults;
					byte[] data = remoting.RemoteDALRender(pJobXml, pInputDocuments, pInputProperties, job.properties, out auxiliaryResults);
					job.loadBalancingData.outputStream.Write(data, 0, data.Length);
					job.logXml = auxiliaryResults.logXml;
				} catch(RemotingException ex) {
					traceScope.log(ex);
					throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", ex.Message), ex);
				} catch(Exception ex) {
					throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", ex.Message), ex);
				}
		}

		/// <summary>
		/// Builds the trace text from a fresh read of the server list and the shared index, which
		/// is read outside the lock. The result looks like "A document has been send for rendering
		/// to server " followed by the server entry.
		/// </summary>
		private static string logServerMessage() {
			string[] servers = RemotingSettings.GetServers();
			string message = "A document has been send for rendering to server " ;
			if (servers != null)
				message += servers[currentServer];
			return message;
		}

		/// <summary>
		/// Copies the base URL, input format, output format, timeout and property set from the
		/// engine into the object sent to the server.
		/// </summary>
		private static RemotingProperties createRemotingProperties(XFEngine engine) {
			RemotingProperties remotingProperties = new RemotingProperties();
			remotingProperties.BaseUrl = engine.BaseUrl;
			remotingProperties.InputFormat = engine.InputFormat;
			remotingProperties.OutputFormat = engine.OutputFormat;
			remotingProperties.Timeout = engine.Timeout;
			remotingProperties.properties = engine.properties;
			return remotingProperties;
		}

		/// <summary>
		/// Same buffering as in Convert: a MemoryStream is copied whole, and any other stream is
		/// rewound and read until the buffer is full or Read returns 0.
		/// </summary>
		private static byte[] getStreamBytes(Stream stm) {
			if (stm is MemoryStream)
				return ((MemoryStream) stm).ToArray();
			byte[] res = new byte[stm.Length];
			stm.Seek(0, SeekOrigin.Begin);
			for (int read = 0, count = 1; read < res.Length && count > 0; read += count)
				count = stm.Read(res, read, res.Length - read);
			return res;
		}
	}
}
