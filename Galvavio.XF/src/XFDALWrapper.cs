/*
 * Wraps a document-assembly engine that runs either in-process through a native handle or
 * out-of-process through a COM object, and puts a simple job API on top of it. XFDALWrapper picks
 * the mode once and creates that engine in its constructor. Each of its begin, addDocument,
 * setProperty, end and log members goes to the matching native import or COM member. Every failure
 * is traced and rethrown as XFException, and Dispose releases whichever engine was created.
 * SimpleDALJob collects properties in a Hashtable, and its Process methods hand them to a
 * MultipartDALJob, run Begin then End, and keep the resulting Log.
 */
namespace Galvavio.XF {
	using System;
	using System.Collections;
	using System.IO;
	using System.Runtime.InteropServices.ComTypes;

	/// <summary>
	/// Drives a multi-document job either through the native library, via a handle, or through the
	/// COM class hosted by the Windows service.
	/// </summary>
	internal class XFDALWrapper : IDisposable {
		/// <summary>
		/// Read once, at construction, so every call goes to the engine that was created.
		/// </summary>
		readonly bool useInproc = EngineSettings.GetLoadEngineInProc();

		/// <summary>
		/// Only an HRESULT of 0 counts as success. On failure the library's last-error text is
		/// preferred, and an empty text falls back to the exception mapped from the HRESULT.
		/// </summary>
		static private void CheckCall(int hresult) {
			if(hresult != 0) {
				string err;
				XFSrvLibImports.getLastErr(out err);
				if(err == "")
					throw System.Runtime.InteropServices.Marshal.GetExceptionForHR(hresult);
				else
					throw new Exception(err);
			}
		}

		/// <summary>
		/// Only one of these two fields is ever set, chosen by useInproc; the other keeps its null
		/// or IntPtr.Zero value for the whole life of the object.
		/// </summary>
		private XFComLib.XFDALJobClass outprocEngine = null;
		private IntPtr inprocEngine = IntPtr.Zero;

		public XFDALWrapper() {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.XFDALWrapper")) {
				try
				{
					if(useInproc) {
						inprocEngine = XFSrvLibImports.createDAL();
					} else {
						try
						{
							outprocEngine = new XFComLib.XFDALJobClass();
						}
						catch(Exception e) {
							// The service status only selects the message. Both branches throw,
							// carrying the COM error text.
							System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController("XF Rendering Services");
							using(serviceController) {
								if (serviceController.Status != System.ServiceProcess.ServiceControllerStatus.Running)
									throw new Exception("XF Windows service is not running. The original error was: " + e.Message);
								else
									throw new Exception("Can not connect to the XF Windows service. The original error was: " + e.Message);
							}
						}
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					// Callers always see XFException, including for the service-status exceptions
					// thrown above.
					throw new XFException(ex);
				}
			}
		}

		public void Dispose() {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.~XFDALWrapper")) {
				try
				{
					// Releases only the engine for the current mode. The field is reset, so a
					// second Dispose does nothing.
					if(!useInproc && outprocEngine != null) {
						System.Runtime.InteropServices.Marshal.ReleaseComObject(outprocEngine);
						outprocEngine = null;
					} else if(useInproc && inprocEngine != IntPtr.Zero) {
						XFSrvLibImports.disposeDAL(inprocEngine);
						inprocEngine = IntPtr.Zero;
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					throw new XFException(ex);
				}
			}
			// This runs only after the release succeeded. If releasing throws, the XFException
			// leaves the method before this line is reached.
			GC.SuppressFinalize(this);
		}

		public void begin(string xml, string output) {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.begin"))
			{
				try
				{
					if(useInproc) {
						// Expected call order is begin, then addDocumentUrl or addDocumentStream
						// per document, then end; log is read afterwards.
						CheckCall(XFSrvLibImports.dalBeginXmlToFile(inprocEngine, xml, output));
					} else {
						// The COM call returns no HRESULT, so CheckCall is not used. Interop turns
						// a failing COM result into an exception, which the catch below wraps like
						// the in-process errors.
						outprocEngine.begin(xml, output);
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					throw new XFException(ex);
				}
			}
		}

		public void begin(string xml, Stream output) {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.begin"))
			{
				try
				{
					if(useInproc) {
						// The stream is wrapped, not copied. The caller keeps ownership and must
						// keep it open until the job ends.
						CheckCall(XFSrvLibImports.dalBeginXmlToStream(inprocEngine, xml, new IStreamImpl(output)));
					} else {
						outprocEngine.begin(xml, new IStreamImpl(output));
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					throw new XFException(ex);
				}
			}
		}

		public void begin(Stream xml, string output) {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.begin"))
			{
				try
				{
					if(useInproc) {
						// A new IStreamImpl is made for each call, here around the input XML
						// stream. As with the output stream, the caller's stream must stay usable
						// for as long as the engine reads from it.
						CheckCall(XFSrvLibImports.dalBeginStreamToFile(inprocEngine, new IStreamImpl(xml), output));
					} else {
						outprocEngine.begin(new IStreamImpl(xml), output);
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					throw new XFException(ex);
				}
			}
		}

		public void begin(Stream xml, Stream output) {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.begin"))
			{
				try
				{
					if(useInproc) {
						CheckCall(XFSrvLibImports.dalBeginStreamToStream(inprocEngine, new IStreamImpl(xml), new IStreamImpl(output)));
					} else {
						outprocEngine.begin(new IStreamImpl(xml), new IStreamImpl(output));
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					throw new XFException(ex);
				}
			}
		}

		public void addDocumentUrl(string url, string properties) {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.addDocument"))
			{
				try
				{
					if(useInproc) {
						// The properties string goes through unchanged for this one document,
						// separate from the job-wide values set with setProperty.
						CheckCall(XFSrvLibImports.dalAddDocumentUrl(inprocEngine, url, properties));
					} else {
						outprocEngine.addDocument(url, properties);
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					throw new XFException(ex);
				}
			}
		}

		public void addDocumentStream(Stream xml, string properties) {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.addDocument"))
			{
				try
				{
					if(useInproc) {
						// The same call as the URL form, except that the document content comes
						// from a wrapped caller stream.
						CheckCall(XFSrvLibImports.dalAddDocumentStream(inprocEngine, new IStreamImpl(xml), properties));
					} else {
						outprocEngine.addDocument(new IStreamImpl(xml), properties);
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					throw new XFException(ex);
				}
			}
		}

		public void end() {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.end"))
			{
				try
				{
					if(useInproc) {
						// After end succeeds the job output is complete, and the log property then
						// returns its result.
						CheckCall(XFSrvLibImports.dalEnd(inprocEngine));
					} else {
						outprocEngine.end();
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					throw new XFException(ex);
				}
			}
		}

		public void setProperty(string name, string value) {
			using (TraceScope traceScope = new TraceScope("XFDALWrapper.end"))
			{
				try
				{
					if(useInproc) {
						CheckCall(XFSrvLibImports.dalSetProperty(inprocEngine, name, value));
					} else {
						outprocEngine.setProperty(name, value);
					}
				}
				catch (Exception ex) {
					traceScope.log(ex);
					throw new XFException(ex);
				}
			}
		}

		public string log {
			get {
				using (TraceScope traceScope = new TraceScope("XFWrapper.get_log"))
				{
					try
					{
						string logXml;
						if(useInproc) {
							CheckCall(XFSrvLibImports.dalGetLog(inprocEngine, out logXml));
						} else {
							// In COM mode the log is a plain property read. In native mode it
							// comes back through an out parameter that is only trusted once
							// CheckCall has passed.
							logXml = outprocEngine.log;
						}
						return logXml;
					}
					catch (Exception ex) {
						traceScope.log(ex);
						throw new XFException(ex);
					}
				}
			}
		}
	}
}

namespace Galvavio.XF.DAL {
	using System;
	using System.Collections;
	using System.IO;

  /// <summary>
  /// Holds job-wide properties between calls. Each Process call runs one single-document job on a
  /// fresh MultipartDALJob and remembers that job's log.
  /// </summary>
  public class SimpleDALJob {
    internal Hashtable properties;
    private Log logValue;

    public SimpleDALJob() {
      properties = new Hashtable();
    }

    /// <summary>
    /// A name that is already present gets its value overwritten. int and string values share one
    /// table, so SetProperty("x", 5) followed by SetProperty("x", "a") leaves "a".
    /// </summary>
    public void SetProperty(string name, int val) {
      if (!properties.ContainsKey(name))
        properties.Add(name, val);
      else
        properties[name] = val;
    }

    public void SetProperty(string name, string val) {
      if (!properties.ContainsKey(name))
        properties.Add(name, val);
      else
        properties[name] = val;
    }

    public void Process(string xml, string outputFileName) {
      using(MultipartDALJob multipartDALJob = new MultipartDALJob()) {
        // The job gets a reference to the same Hashtable, not a copy, so it sees every property
        // set on this object before Process was called.
        multipartDALJob.properties = properties;
        multipartDALJob.Begin(xml, outputFileName);
        multipartDALJob.End();
        // In the file overload the log is read only when Begin and End both succeed. An exception
        // leaves logValue holding the previous run's log, or null.
        logValue = multipartDALJob.Log;
      }
    }

    public void Process(string xml, Stream outputStream) {
      using(MultipartDALJob multipartDALJob = new MultipartDALJob()) {
        try {
          multipartDALJob.properties = properties;
          multipartDALJob.Begin(xml, outputStream);
          multipartDALJob.End();
        }
        finally {
          // The stream overload reads the log in a finally block, so Log is updated even when
          // Begin or End throws and can describe the failed run.
          logValue = multipartDALJob.Log;
        }
      }
    }

    /// <summary>
    /// Returns null until a Process call has stored a log. After that it returns the log from the
    /// most recent Process call that reached its log read.
    /// </summary>
    public Log Log {
      get { return logValue; }
    }
  }
}
