/*
 * Sends rendering work to the configured servers in turn and returns the output as if it had been
 * rendered here. Every public method first calls initializeClientConnection, which advances the
 * shared static currentServer under a lock. A "localhost" entry hands the call back to the
 * in-process engine or DAL job with load balancing switched off; any other entry yields a Remoting
 * proxy. Remote paths turn the input into byte arrays, call the proxy, write the returned bytes to
 * the caller's file or stream and bring the server's log back. Failures come back as XFException.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Collections;
using System.Text;

using Galvavio.XF.DAL;

namespace Galvavio.XF.Remoting.Implementation
{
	internal class XFRemotingWrapper
	{
		// remember the last used server
		private static int currentServer = -1;

		/// <summary>
		/// Picks servers round robin: with three entries, successive calls use indexes 0, 1, 2, 0,
		/// because currentServer starts at -1 and wraps to 0 from the last index. The list is
		/// re-read on every call, so if it shrinks the index also wraps to 0.
		/// </summary>
		private static IRemoteXF initializeClientConnection(out bool local)
		{
            string[] servers = RemotingSettings.GetServers(); // array of urls as strings

			// The lock makes the index update and the channel check-then-register atomic, so
			// concurrent callers get different indexes and a channel is not registered twice.
			lock (typeof(XFRemotingWrapper))
			{
				// shift to the next server for load balancing
				if (currentServer < servers.Length - 1)
					currentServer++;
				else
					currentServer = 0;

				if (servers[currentServer] == "localhost")
				{
					local = true;
					return null;
				}
				else
				{
					local = false;
					// The endpoint is the server entry with "/XFRemotingObject" appended; its
					// scheme prefix decides which client channel is registered.
					string url = servers[currentServer] + "/XFRemotingObject";
					if (url.IndexOf("http") == 0)
					{				
						// The channel is looked up by its default name so it is registered once
						// per process; registering the same channel a second time throws.
						if (System.Runtime.Remoting.Channels.ChannelServices.GetChannel("http client") == null)
						{
							System.Runtime.Remoting.Channels.Http.HttpClientChannel channel = new System.Runtime.Remoting.Channels.Http.HttpClientChannel();
							System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(channel);
						}
					}
			
					if (url.IndexOf("tcp") == 0)
					{
						if (System.Runtime.Remoting.Channels.ChannelServices.GetChannel("tcp") == null)
						{
							System.Runtime.Remoting.Channels.Tcp.TcpClientChannel channel = new System.Runtime.Remoting.Channels.Tcp.TcpClientChannel();
							System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(channel);
						}
					}
						
					// GetObject only builds a proxy and sends nothing, so an unreachable server
					// first shows up as a RemotingException from the later remote call, inside the
					// caller's try block.
					return (IRemoteXF)Activator.GetObject(
						 typeof(Galvavio.XF.Remoting.Implementation.XFRemotingObject), url);
				}
			}
		}

		/// <summary>
		/// The XML goes over as UTF-8 bytes, and the output file is created only after the server
		/// returns, so a failed render leaves an existing file untouched.
		/// </summary>
		public static void Convert (string xml, string outputFileName, XFEngine engine)
		{
			bool isLocal;
			IRemoteXF robject = initializeClientConnection(out isLocal);			
			if (isLocal)
			{
				// Load balancing is switched off on the engine before the local render and is not
				// switched back on.
				engine.useLoadBalancing = false;
				engine.Render(xml, outputFileName);
			}
			else
			{
				// Only RemotingExceptions are logged in this trace scope; other errors are wrapped
				// without local logging.
				using (TraceScope tscope = new TraceScope("XFRemotingWrapper.Convert(xml,outputFileName,engine). "+logServerMessage()))
				{
					try
					{
						// create the byte array for the xml
						UTF8Encoding encoding = new UTF8Encoding();
						byte[] inputBytes = encoding.GetBytes(xml);
						AuxiliaryServerResults results;

						RemotingProperties remProperties = createRemotingProperties(engine);
						// One round trip: the input bytes and the engine's settings go out; the
						// rendered bytes come back as the return value and the server's results
						// through the out parameter.
						byte[] bResult = robject.RemoteRender (inputBytes, remProperties, out results);

						// write the result to the output file
						using (FileStream resultFile = new System.IO.FileStream(outputFileName, System.IO.FileMode.Create))
							resultFile.Write(bResult, 0, bResult.Length);
			
						engine.loadLog(results);
					}
					catch(System.Runtime.Remoting.RemotingException e)
					{
						// rethrow the exception according to the guidelines
						tscope.log (e);
						// The RemotingException catch has to come before the general one, or the
						// code does not compile. The general catch also wraps local failures, such
						// as an output file that cannot be written.
						throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", e.Message), e);
					}
					catch (Exception e)
					{
						// do not log exception, its logged upon the server!
						throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", e.Message), e);
					}
				}
			}
		}

		/// <summary>
		/// The result is written at the caller's stream's current position, and the stream is
		/// neither flushed nor closed here.
		/// </summary>
		public static void Convert (string xml, Stream outputStream, XFEngine engine)
		{
			bool isLocal;
			IRemoteXF robject = initializeClientConnection(out isLocal);
			if (isLocal)
			{
				engine.useLoadBalancing = false;
				engine.Render(xml, outputStream);
			}
			else
			{
				using (TraceScope tscope = new TraceScope("XFRemotingWrapper.Convert(xml,outputStream,engine) "+logServerMessage()))
				{
					try
					{
						RemotingProperties remProperties = createRemotingProperties(engine);

						// create the byte array for the xml
						UTF8Encoding encoding = new UTF8Encoding();
						byte[] inputBytes = encoding.GetBytes(xml);

						// execute the xml on the server
						AuxiliaryServerResults results;
						byte[] result = robject.RemoteRender (inputBytes, remProperties, out results);
						// write the result to the output stream
						outputStream.Write(result, 0, result.Length);
						engine.loadLog(results);
					}
					catch(System.Runtime.Remoting.RemotingException e)
					{
						// rethrow the exception according to the guidelines
						tscope.log (e);
						throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", e.Message), e);
					}
					catch (Exception e)
					{
						// do not log, its logged upon the server!
						throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", e.Message), e);
					}
				}
			}
		}

		/// <summary>
		/// The whole input is sent, whatever its Position. A MemoryStream is copied with ToArray.
		/// Any other stream must support Length and Seek, because it is rewound and read into a
		/// buffer of exactly Length bytes.
		/// </summary>
		public static void Convert (Stream inputStream, string outputFileName, XFEngine engine)
		{
			bool isLocal;
			IRemoteXF robject = initializeClientConnection (out isLocal);
			if (isLocal)
			{
				engine.useLoadBalancing = false;
				engine.Render(inputStream, outputFileName);
			}
			else
			{
				using (TraceScope tscope = new TraceScope("XFRemotingWrapper.Convert(inputStream,outputStream,engine "+logServerMessage()))
				{
					try
					{
						RemotingProperties remProperties = createRemotingProperties(engine);

						// Create input buffer
						byte[] inputBytes;
						if (inputStream is MemoryStream)
						{
							inputBytes = ((MemoryStream)inputStream).ToArray();
						}
						else
						{
							// Example: for a 10-byte stream whose Read returns 4 and then 6, read
							// goes 0, 4, 10 and the loop stops. count starts at 1 only so the
							// first pass runs, and a Read that returns 0 ends the loop early.
							inputBytes = new byte[inputStream.Length];
							inputStream.Seek(0, System.IO.SeekOrigin.Begin);
							// Read until the buffer is full. The buffer limits this path to
							// inputs under 2 GB.
							for (int read = 0, count = 1; read < inputBytes.Length && count > 0; read += count)
								count = inputStream.Read(inputBytes, read, inputBytes.Length - read);
						}

						// execute the xml on the server		
						AuxiliaryServerResults results;
						byte[] result = robject.RemoteRender (inputBytes, remProperties, out results);

						// write the result to the output file
						using (System.IO.FileStream resultFile = new System.IO.FileStream(outputFileName, System.IO.FileMode.Create))
							resultFile.Write(result, 0, result.Length);

						engine.loadLog(results);
					}
					catch(System.Runtime.Remoting.RemotingException e)
					{
						// rethrow the exception according to the guidelines
						tscope.log(e);
						throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", e.Message), e);
					}
					catch (Exception e)
					{
						// do not log, its logged upon the server!
						throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", e.Message), e);
					}
				}
			}
		}

		/// <summary>
		/// Handles its input like the overload above, but writes the result to the caller's stream
		/// and leaves that stream open.
		/// </summary>
		public static void Convert (Stream inputStream, Stream outputStream, XFEngine engine)
		{
			bool isLocal;
			IRemoteXF robject = initializeClientConnection(out isLocal);
			if (isLocal)
			{
				engine.useLoadBalancing = false;
				engine.Render(inputStream, outputStream);
			}
			else
			{
				using (TraceScope tscope = new TraceScope("XFRemotingWrapper.Convert(inputStream,outputStream,engine) "+logServerMessage()))
				{
					try
					{
						RemotingProperties remProperties = createRemotingProperties(engine);

						// Create input buffer
						byte[] inputBytes;
						if (inputStream is MemoryStream)
						{
							inputBytes = ((MemoryStream)inputStream).ToArray();
						}
						else
						{
							inputBytes = new byte[inputStream.Length];
							inputStream.Seek(0, System.IO.SeekOrigin.Begin);
							for (int read = 0, count = 1; read < inputBytes.Length && count > 0; read += count)
								count = inputStream.Read(inputBytes, read, inputBytes.Length - read);
						}

						// execute the xml on the server		
						AuxiliaryServerResults results;
						byte[] result = robject.RemoteRender (inputBytes, remProperties, out results);

						// write the result to the output file
						outputStream.Write(result, 0, result.Length);

						engine.loadLog(results);
					}
					catch(System.Runtime.Remoting.RemotingException e)
					{
						// rethrow the exception according to the guidelines
						tscope.log(e);
						throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", e.Message), e);
					}
					catch (Exception e)
					{
						// do not log, its logged upon the server!
						throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", e.Message), e);
					}
				}
			}
		}

		/// <summary>
		/// Only the URL string is sent, not the document's content; the local fallback passes the
		/// same URL to RenderUrl.
		/// </summary>
		public static void ConvertUrl (string url, string outputFileName, XFEngine engine)
		{
			bool isLocal;
			IRemoteXF robject = initializeClientConnection(out isLocal);
			if (isLocal)
			{
				engine.useLoadBalancing = false;
				engine.RenderUrl(url, outputFileName);
			}
			else
			{
				using (TraceScope tscope = new TraceScope("XFRemotingWrapper.ConvertUrl(url,outputFileName,engine) "+logServerMessage()))
				{
					try
					{
						RemotingProperties remProperties = createRemotingProperties(engine);
						AuxiliaryServerResults results;
						byte[] bResult = robject.RemoteUrlRender (url, remProperties, out results);

						// write the result to the output file
						using (FileStream resultFile = new System.IO.FileStream(outputFileName, System.IO.FileMode.Create))
							resultFile.Write(bResult, 0, bResult.Length);
			
						engine.loadLog(results);
					}
					catch(System.Runtime.Remoting.RemotingException e)
					{
						// rethrow the exception according to the guidelines
						tscope.log (e);
						throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", e.Message), e);
					}
					catch (Exception e)
					{
						// do not need to log, its logged upon the server!
						throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", e.Message), e);
					}			}
			}
		}

		public static void ConvertUrl (string url, Stream outputStream, XFEngine engine)
		{
			bool isLocal;
			IRemoteXF robject = initializeClientConnection(out isLocal);
			if (isLocal)
			{
				engine.useLoadBalancing = false;
				engine.RenderUrl(url, outputStream);
			}
			else
			{
				using (TraceScope tscope = new TraceScope("XFRemotingWrapper.ConvertUrl(url,outputStream,engine) "+logServerMessage()))
				{
					try
					{
						RemotingProperties remProperties = createRemotingProperties(engine);
						AuxiliaryServerResults results;
						byte[] result = robject.RemoteUrlRender (url, remProperties, out results);

						// write the result to the output file
						outputStream.Write(result, 0, result.Length);
						engine.loadLog(results);
					}
					catch(System.Runtime.Remoting.RemotingException e)
					{
						// rethrow the exception according to the guidelines
						tscope.log (e);
						throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", e.Message), e);
					}
					catch (Exception e)
					{
						// do not log, its logged upon the server!
						throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", e.Message), e);
					}
				}
			}
		}



		/// <summary>
		/// Runs a multipart job whose Begin and AddDocument calls were only recorded in
		/// loadBalancingData, which is read without a null check, so Begin must come first. The
		/// job's releaseResources calls this method from End or Dispose, then closes the streams in
		/// streamsToClose and clears the data.
		/// </summary>
		public static void RunDALJob (MultipartDALJob job)
		{
			bool isLocal;
			IRemoteXF robject = initializeClientConnection(out isLocal);

			if (isLocal)
			{
				// With the flag off, the job's Begin, AddDocument and End take their direct
				// XFDALWrapper branch, replaying the recorded calls in order. End renders and
				// releases the native job, and the flag stays off, so a later Dispose has nothing
				// left to do.
				job.useLoadBalancing = false;
				job.Begin(job.loadBalancingData.jobXml, job.loadBalancingData.outputStream);

				// add all the documents to the job object
				for (int i = 0; i != job.loadBalancingData.inputDocuments.Count; ++i)
				{
					// The two lists are parallel: each recorded AddDocument call appended one
					// entry to both, so index i pairs a document with its properties.
					Stream inputStream = job.loadBalancingData.inputDocuments[i] as Stream;
					Hashtable inputProperties = job.loadBalancingData.inputDocumentsProperties[i] as Hashtable;
					
					job.AddDocument(inputStream, inputProperties);
				}

				job.End();
			}
			else
			{
				using (TraceScope tscope = new TraceScope("XFRemotingWrapper.RunDALJob(job) "+logServerMessage()))
				{
					try
					{
						// get the buffers
						byte[] jobXml = getStreamBytes(job.loadBalancingData.jobXml);

						byte[][] inputDocuments = new byte[job.loadBalancingData.inputDocuments.Count][];
						Hashtable[] inputDocumentsProperties = new Hashtable[job.loadBalancingData.inputDocumentsProperties.Count];
						for (int i = 0; i != job.loadBalancingData.inputDocuments.Count; ++i)
						{
							Stream inputStream = job.loadBalancingData.inputDocuments[i] as Stream;
							Hashtable inputProperties = job.loadBalancingData.inputDocumentsProperties[i] as Hashtable;
							
							inputDocuments[i] = getStreamBytes(inputStream);
							inputDocumentsProperties[i] = inputProperties;
						}

						// execute remotely
						AuxiliaryServerResults results;
						// Job-level properties are the Hashtable filled by SetProperty, and each
						// document keeps its own table, which holds a generated "id" when the
						// caller used an overload without properties.
						byte[] result = robject.RemoteDALRender(jobXml, inputDocuments, inputDocumentsProperties, job.properties, out results);
						
						// write result
						job.loadBalancingData.outputStream.Write(result, 0, result.Length);
						// Only the raw log XML is stored; the job's Log property parses it when it
						// is read.
						job.logXml = results.logXml;
					}
					catch(System.Runtime.Remoting.RemotingException e)
					{
						// rethrow the exception according to the guidelines
						tscope.log (e);
						throw new XFException(String.Format("Failed to process the document on server. The following RemotingException has occured: \"{0}\".", e.Message), e);
					}
					catch (Exception e)
					{
						// do not log, its logged upon the server!
						throw new XFException(String.Format("Failed to process the document on server. The remote error is: \"{0}\".", e.Message), e);
					}
				}
			}
		}

		private static String logServerMessage()
		{
		   // Builds trace text naming the server at the current round-robin index; with no server
		   // list it stops after the fixed text.
		   string[] servers = RemotingSettings.GetServers(); //array of urls as strings
		   String result = "A document has been send for rendering to server ";
		   if (servers != null)
                result += servers[currentServer];

		   return result;
		}

		/// <summary>
		/// Copies the engine's base URL, formats, timeout and property table into one object for
		/// the remote call; the table is assigned by reference, not cloned.
		/// </summary>
		private static RemotingProperties createRemotingProperties(XFEngine engine)
		{
			// Create serializable structure
            RemotingProperties remProperties = new RemotingProperties();
			remProperties.BaseUrl = engine.BaseUrl;
			remProperties.InputFormat = engine.InputFormat;
			remProperties.OutputFormat = engine.OutputFormat;
			remProperties.Timeout = engine.Timeout;				
			remProperties.properties = engine.properties;

			return remProperties;		
		}

		/// <summary>
		/// A MemoryStream is copied whole; any other stream is rewound and read to its end, the
		/// same as in the Convert overloads.
		/// </summary>
		private static byte[] getStreamBytes (Stream stm)
		{
			// Create input buffer
			if (stm is MemoryStream)
			{
				return ((MemoryStream)stm).ToArray();
			}
			else
			{
				byte[] result = new byte[stm.Length];
				stm.Seek(0, System.IO.SeekOrigin.Begin);
				for (int read = 0, count = 1; read < result.Length && count > 0; read += count)
					count = stm.Read(result, read, result.Length - read);
				return result;
			}
		}
	}
}
