/*
 * Wraps one rendering engine behind a single set of methods that run it either in this process or
 * out of process. In process it calls the native XFSrvLibImports functions on an engine handle;
 * out of process it calls the XFComLib COM renderer. The EngineSettings choice picks the path, and
 * the constructor creates only the matching engine; every later member branches on the same
 * setting and calls that engine. Native calls return HRESULTs, which CheckCall turns into
 * exceptions carrying the library's last error text. Each member runs inside a TraceScope that
 * logs any exception and rethrows it wrapped in XFException. Callers set formats and properties,
 * load or render input, then call Dispose to release the engine.
 */
using System;

namespace Galvavio.XF
{
    /// <summary>
    /// Owns either inprocEngine or outprocEngine, never both; Dispose releases whichever one is
    /// set.
    /// </summary>
    class XFWrapper : IDisposable
    {
        // The requested DLL file is loaded with the altered search path: 
        // this search path changes to include the directory that contains 
        // the DLL that is explicitly linked to and the specified file.
        private const int LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "LoadLibraryExW")]
        private static extern IntPtr LoadLibraryEx(string fileName,
            IntPtr hFile, int flags);

        /// <summary>
        /// Name of the property that points the COM renderer at a remote server; the constructor
        /// rejects it on the in-process path.
        /// </summary>
        internal static string PROP_REMOTE_COM_SERVER = "RemoteCOMServer";
        /// <summary>
        /// Read from EngineSettings on every access and not stored. Each member therefore relies on
        /// the setting still matching the path chosen in the constructor, since only that path's
        /// engine exists.
        /// </summary>
        static private bool useInproc
        {
            get
            {
                return EngineSettings.GetLoadEngineInProc();
            }
        }

        /// <summary>
        /// Treats any nonzero HRESULT as failure. The message comes from the library's last error.
        /// If that message is empty and the code is E_FAIL (0x80004005), the exception text becomes
        /// Unspecified error; otherwise the message is used as is, even when empty.
        /// </summary>
        static void CheckCall(int hresult)
        {
            if (hresult != 0) /* != S_OK */
            {
                string message;

                XFSrvLibImports.getLastErr(out message);
                // unchecked is required because 0x80004005 is larger than int.MaxValue; the cast
                // keeps its bit pattern as a negative int so it can equal hresult.
                if (message == "" && hresult == unchecked((int)0x80004005L))
                    throw new System.Exception("Unspecified error");
                else
                    throw new System.Exception(message);
            }
        }

        /// <summary>
        /// Native engine handle, set only on the in-process path and reset to zero by Dispose.
        /// </summary>
        IntPtr inprocEngine = System.IntPtr.Zero;
        /// <summary>
        /// COM renderer, set only on the out-of-process path and released by Dispose.
        /// </summary>
        XFComLib.IXFRenderer outprocEngine = null;
		
		/// <summary>
		/// comObjectLocation may be null; when given, it is passed as RemoteCOMServer and is
		/// allowed only out of process. Every failure reaches the outer catch and leaves as
		/// XFException, so the XFException thrown for an in-process location ends up wrapped a
		/// second time.
		/// </summary>
		public XFWrapper(string comObjectLocation)
		{
            using (TraceScope ts = new TraceScope("XFWrapper.XFWrapper"))
            {
                try
                {
                    if (useInproc)
                    {
                        // Checked before the native engine is created, so a rejected call leaves
                        // no handle behind to release.
                        if (comObjectLocation != null)
                            throw new XFException(string.Format("Property {0} can not be specified when rendering in-proc.",PROP_REMOTE_COM_SERVER));
                        inprocEngine = XFSrvLibImports.createEngine();
                     }
                     else
                     {
                        try
                        {
                            outprocEngine = new XFComLib.XFRendererClass();
                            if (comObjectLocation != null)
                                outprocEngine.setProperty(PROP_REMOTE_COM_SERVER, comObjectLocation);
                            // Requests the COM renderer's log in XML format.
                            outprocEngine.logFormat = XFComLib.XFLogFormat.XFLOGFORMAT_XML;
                        }
                        catch (Exception ex)
                        {
                            // When creating or configuring the COM object fails, the Windows
                            // service status selects the message. A stopped service and a running
                            // but unreachable one give different texts, and each keeps the first
                            // error's message.
                            System.ServiceProcess.ServiceController svc = new System.ServiceProcess.ServiceController("XF Rendering Services");
                            using(svc)
                            {
                                if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                                    throw new System.Exception("XF Windows service is not running. The original error was: " + ex.Message);
                                else
                                    throw new System.Exception("Can not connect to the XF Windows service. The original error was: " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
		}

        /// <summary>
        /// Releases whichever engine the current setting points to and clears the field, so a
        /// second Dispose finds nothing to release. Errors are logged and wrapped like in any other
        /// member.
        /// </summary>
        public void Dispose()
        {
            using (TraceScope ts = new TraceScope("XFWrapper.~XFWrapper"))
            {
                try
                {
                    if (!useInproc && outprocEngine != null)
                    {
                        // ReleaseComObject drops the runtime callable wrapper's reference at once,
                        // without waiting for garbage collection.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(outprocEngine);
                        outprocEngine = null;
                    }
                    else
                        if (useInproc && inprocEngine != System.IntPtr.Zero)
                        {
                            XFSrvLibImports.disposeEngine(inprocEngine);
                            inprocEngine = System.IntPtr.Zero;
                        }
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }

            // Reached only when the release succeeded, since an exception above leaves the method
            // first.
            GC.SuppressFinalize(this);
        }

		/// <summary>
		/// Write-only. The in-process path checks the returned HRESULT, while the COM path reports
		/// failure by throwing; the catch wraps both in the same way.
		/// </summary>
		public OutputFormat outputFormat
		{
			set
			{
              using (TraceScope ts = new TraceScope("XFWrapper.set_outputFormat"))
              {
                  try
                  {
                      if (useInproc)
                          CheckCall(XFSrvLibImports.put_outputFormat(inprocEngine, value));
                      else
					        outprocEngine.outputFormat = value;
                  }
                  catch (Exception ex)
                  {
                      ts.log(ex);
                      throw new XFException(ex);
                  }
              }
			}
		}

		public InputFormat inputFormat
		{
			set
			{
              using (TraceScope ts = new TraceScope("XFWrapper.set_inputFormat"))
              {
                  try
                  {
                      if (useInproc)
                          CheckCall(XFSrvLibImports.put_inputFormat(inprocEngine, value));
                      else
					        outprocEngine.inputFormat = value;
                  }
                  catch (Exception ex)
                  {
                      ts.log(ex);
                      throw new XFException(ex);
                  }
              }
			}
		}

		public string encoding
		{
			set
			{
              using (TraceScope ts = new TraceScope("XFWrapper.set_encoding"))
              {
                  try
                  {
                      if (useInproc)
                          CheckCall(XFSrvLibImports.put_encoding(inprocEngine, value));
                      else
					        outprocEngine.encoding = value;
                  }
                  catch (Exception ex)
                  {
                      ts.log(ex);
                      throw new XFException(ex);
                  }
              }
			}
		}

		/// <summary>
		/// Loads XML passed as a string; on the COM path the same load member also accepts a
		/// stream, as loadStream uses it.
		/// </summary>
		public void loadXml(string xml)
		{
          using (TraceScope ts = new TraceScope("XFWrapper.loadXml"))
          {
              try
              {
                  if (useInproc)
                      CheckCall(XFSrvLibImports.loadXml(inprocEngine, xml));
                  else
					    outprocEngine.load(xml);
              }
              catch (Exception ex)
              {
                  ts.log(ex);
                  throw new XFException(ex);
              }
          }
		}

        /// <summary>
        /// The .NET stream is wrapped in a new IStreamImpl for each call so that both the native
        /// call and the COM object can read it; the wrapper is not kept afterwards.
        /// </summary>
        public void loadStream(System.IO.Stream xml)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.loadStream"))
            {
                try
                {
                    if (useInproc)
                        CheckCall(XFSrvLibImports.loadStream(inprocEngine, new IStreamImpl(xml)));
                    else
                        outprocEngine.load(new IStreamImpl(xml));
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

		/// <summary>
		/// The engine fetches url itself; a failed fetch surfaces through CheckCall or as a COM
		/// exception, and both end as XFException.
		/// </summary>
		public void loadUrl(string url)
		{
          using (TraceScope ts = new TraceScope("XFWrapper.loadUrl"))
          {
              try
              {
                  if (useInproc)
                      CheckCall(XFSrvLibImports.loadUrl(inprocEngine, url));
                  else
					    outprocEngine.loadUrl(url);
              }
              catch (Exception ex)
              {
                  ts.log(ex);
                  throw new XFException(ex);
              }
          }
		}

		/// <summary>
		/// val starts at 0, but any failure throws before the return, so 0 is returned only when
		/// the engine reports 0.
		/// </summary>
		public Int32 getPageCount()
		{
          using (TraceScope ts = new TraceScope("XFWrapper.getPageCount"))
          {
              try
              {
                  int val = 0;
                  if (useInproc)
                      CheckCall(XFSrvLibImports.get_pageCount(inprocEngine, out val));
                  else
					    val = outprocEngine.pageCount;
                  return val;
              }
              catch (Exception ex)
              {
                  ts.log(ex);
                  throw new XFException(ex);
              }
          }
		}

		/// <summary>
		/// idx is passed through unchanged; the engine decides which indexes are valid, and a
		/// rejected index surfaces as XFException.
		/// </summary>
		public Double getPageWidth(Int32 idx)
		{
          using (TraceScope ts = new TraceScope("XFWrapper.getPageWidth"))
          {
              try
              {
                  double val = 0;
				    if(useInproc)
                      CheckCall(XFSrvLibImports.get_pageWidth(inprocEngine, idx, out val));
                  else
					    val = outprocEngine.get_pageWidth(idx);
                  return val;
              }
              catch (Exception ex)
              {
                  ts.log(ex);
                  throw new XFException(ex);
              }
          }
		}

		public Double getPageHeight(Int32 idx)
		{
          using (TraceScope ts = new TraceScope("XFWrapper.getPageHeight"))
          {
              try
              {
                  double val = 0;
                  if (useInproc)
                      CheckCall(XFSrvLibImports.get_pageHeight(inprocEngine, idx, out val));
                  else
					    val = outprocEngine.get_pageHeight(idx);
                  return val;
              }
              catch (Exception ex)
              {
                  ts.log(ex);
                  throw new XFException(ex);
              }
          }
		}

        public void printTo(String printerName, Galvavio.XF.PrintMode printMode)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.printTo"))
            {
                try
                {
                    if (useInproc)
                        CheckCall(XFSrvLibImports.printTo(inprocEngine, printerName, printMode));
                    else
                        outprocEngine.printTo(printerName, printMode);
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

		/// <summary>
		/// Unlike the other members, the in-process call takes no engine handle and does not refer
		/// to inprocEngine.
		/// </summary>
		public void sendFax()
		{
          using (TraceScope ts = new TraceScope("XFWrapper.sendFax"))
          {
              try
              {
                  if (useInproc)
                      CheckCall(XFSrvLibImports.sendFax());
                  else
					    outprocEngine.sendFax();
              }
              catch (Exception ex)
              {
                  ts.log(ex);
                  throw new XFException(ex);
              }
          }
		}

		/// <summary>
		/// On the COM path, the same exportTo member receives a path string here, an IStreamImpl in
		/// exportToStream and a merge context in exportToMergeContext.
		/// </summary>
		public void exportToFile(string filePath)
		{
          using (TraceScope ts = new TraceScope("XFWrapper.exportToFile"))
          {
              try
              {
                  if (useInproc)
                      CheckCall(XFSrvLibImports.exportToFile(inprocEngine, filePath));
                  else
					    outprocEngine.exportTo(filePath);
              }
              catch (Exception ex)
              {
                  ts.log(ex);
                  throw new XFException(ex);
              }
          }
		}

        /// <summary>
        /// Wraps stm for each call, as loadStream does; the engine writes the rendered output into
        /// it.
        /// </summary>
        public void exportToStream(System.IO.Stream stm)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.exportToStream"))
            {
                try
                {
                    if (useInproc)
                        CheckCall(XFSrvLibImports.exportToStream(inprocEngine, new IStreamImpl(stm)));
                    else
                        outprocEngine.exportTo(new IStreamImpl(stm));
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

        /// <summary>
        /// The merge context provides one form for each path: getInprocMergeContext for the native
        /// call and getCOMIXFMergeContext for the COM object. ctx is expected to supply the form
        /// this wrapper's path uses.
        /// </summary>
        public void exportToMergeContext(XFMergeContext ctx)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.exportToMergeContext"))
            {
                try
                {
                    if (useInproc)
                        CheckCall(XFSrvLibImports.exportToMergeContext(inprocEngine, ctx.getInprocMergeContext()));
                    else
                        outprocEngine.exportTo(ctx.getCOMIXFMergeContext());
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

        /// <summary>
        /// In process, rendering takes two checked steps, load then export, and a failed load stops
        /// before anything is written; out of process, one COM render call does both.
        /// </summary>
        public void render(string xml, string outputFileName)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.render(xml,outputFileName)"))
            {
                try
                {
                    if (useInproc)
                    {
                      CheckCall(XFSrvLibImports.loadXml(inprocEngine, xml));
                      CheckCall(XFSrvLibImports.exportToFile(inprocEngine, outputFileName));
                    }
                    else
                    outprocEngine.render(xml, outputFileName);
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

        /// <summary>
        /// Same load-then-export order as the file overload, exporting into outputStream through
        /// IStreamImpl.
        /// </summary>
        public void render(string xml, System.IO.Stream outputStream)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.render(xml,outputStream)"))
            {
                try
                {
                    if (useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadXml(inprocEngine, xml));
                        CheckCall(XFSrvLibImports.exportToStream(inprocEngine, new IStreamImpl(outputStream)));
                    }
                    else
                        outprocEngine.render(xml, new IStreamImpl(outputStream));
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

        /// <summary>
        /// The input is read from inputStream through IStreamImpl, then written to outputFileName.
        /// </summary>
        public void render(System.IO.Stream inputStream, string outputFileName)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.render(inputStream,outputFileName)"))
            {
                try
                {
                    if (useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadStream(inprocEngine, new IStreamImpl(inputStream)));
                        CheckCall(XFSrvLibImports.exportToFile(inprocEngine, outputFileName));
                    }
                    else
                        outprocEngine.render(new IStreamImpl(inputStream), outputFileName);
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

        /// <summary>
        /// Both streams are wrapped for each call; in process, the input is fully loaded before the
        /// export starts writing.
        /// </summary>
        public void render(System.IO.Stream inputStream, System.IO.Stream outputStream)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.render(inputStream,outputStream)"))
            {
                try
                {
                    if (useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadStream(inprocEngine, new IStreamImpl(inputStream)));
                        CheckCall(XFSrvLibImports.exportToStream(inprocEngine, new IStreamImpl(outputStream)));
                    }
                    else
                        outprocEngine.render(new IStreamImpl(inputStream), new IStreamImpl(outputStream));
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

        /// <summary>
        /// The engine fetches url itself; in process this means loadUrl followed by exportToFile.
        /// </summary>
        public void renderUrl(string url, string outputFileName)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.render(url,outputFileName)"))
            {
                try
                {
                    if (useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadUrl(inprocEngine, url));
                        CheckCall(XFSrvLibImports.exportToFile(inprocEngine, outputFileName));
                    }
                    else
                        outprocEngine.renderUrl(url, outputFileName);
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

        /// <summary>
        /// Same load-then-export sequence as renderUrl to a file, but exporting into outputStream.
        /// </summary>
        public void renderUrl(string url, System.IO.Stream outputStream)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.render(url,outputStream)"))
            {
                try
                {
                    if (useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadUrl(inprocEngine, url));
                        CheckCall(XFSrvLibImports.exportToStream(inprocEngine, new IStreamImpl(outputStream)));
                    }
                    else
                        outprocEngine.renderUrl(url, new IStreamImpl(outputStream));
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        } 

		/// <summary>
		/// Write-only, like the format setters; the value goes straight to the active engine.
		/// </summary>
		public string baseUrl
		{
			set
			{
              using (TraceScope ts = new TraceScope("XFWrapper.set_baseUrl"))
              {
                  try
                  {
                      if (useInproc)
                          CheckCall(XFSrvLibImports.put_baseUrl(inprocEngine, value));
                      else
					        outprocEngine.baseUrl = value;
                  }
                  catch (Exception ex)
                  {
                      ts.log(ex);
                      throw new XFException(ex);
                  }
              }
			}
		}

		/// <summary>
		/// The only property here with both a getter and a setter; the getter reads back the value
		/// the engine holds, not a cached copy.
		/// </summary>
		public int timeout
		{
			get
			{
              using (TraceScope ts = new TraceScope("XFWrapper.get_timeout"))
              {
                  try
                  {
                      // to starts unassigned; both branches assign it, the in-process one through
                      // the out parameter.
                      int to;
                      if (useInproc)
                          CheckCall(XFSrvLibImports.get_timeout(inprocEngine, out to));
                      else
                          to = outprocEngine.timeout;
                      return to;
                  }
                  catch (Exception ex)
                  {
                      ts.log(ex);
                      throw new XFException(ex);
                  }
              }
			}
			set
			{
              using (TraceScope ts = new TraceScope("XFWrapper.set_timeout"))
              {
                  try
                  {
                      if (useInproc)
                          CheckCall(XFSrvLibImports.put_timeout(inprocEngine, value));
                      else
                          outprocEngine.timeout = value;
                  }
                  catch (Exception ex)
                  {
                      ts.log(ex);
                      throw new XFException(ex);
                  }
              }
			}
		}

		/// <summary>
		/// Read-only text from the engine: in process it comes from get_log, out of process from
		/// the COM log property, which the constructor set to XML format.
		/// </summary>
		public string log
		{
			get
			{
              using (TraceScope ts = new TraceScope("XFWrapper.get_log"))
              {
                  try
                  {
                      string retval;
                      if (useInproc)
                          CheckCall(XFSrvLibImports.get_log(inprocEngine, out retval));
                      else
                          retval = outprocEngine.log;
                      return retval;
                  }
                  catch (Exception ex)
                  {
                      ts.log(ex);
                      throw new XFException(ex);
                  }
              }
			}
		}

        /// <summary>
        /// The three typed setters share one COM setProperty member, while in process each value
        /// type calls its own native function.
        /// </summary>
        public void setIntProperty(string name, int val)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.setIntProperty"))
            {
                try
                {
                    if (useInproc)
                        CheckCall(XFSrvLibImports.setIntProperty(inprocEngine, name, val));
                    else
                        outprocEngine.setProperty(name, val);
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

        /// <summary>
        /// Same dispatch as setIntProperty, for a double value.
        /// </summary>
        public void setDoubleProperty(string name, double val)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.setDoubleProperty"))
            {
                try
                {
                    if (useInproc)
                        CheckCall(XFSrvLibImports.setDoubleProperty(inprocEngine, name, val));
                    else
                        outprocEngine.setProperty(name, val);
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }

        /// <summary>
        /// Same dispatch for a string value; the constructor uses the COM setProperty in this way
        /// to pass RemoteCOMServer.
        /// </summary>
        public void setStringProperty(string name, string val)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.setStringProperty"))
            {
                try
                {
                    if (useInproc)
                        CheckCall(XFSrvLibImports.setStringProperty(inprocEngine, name, val));
                    else
                        outprocEngine.setProperty(name, val);
                }
                catch (Exception ex)
                {
                    ts.log(ex);
                    throw new XFException(ex);
                }
            }
        }
    }
}
