/*
 * Drives a document rendering engine through one of two back ends: native functions in
 * XFSrvLibImports that take an engine handle, or an XFComLib renderer object. Each member opens a
 * TraceScope and branches on useInproc. On any failure it logs the exception and rethrows it
 * wrapped in XFException. Native calls return a status code that CheckCall turns into an exception
 * carrying the engine's last error text. A caller sets formats and properties, loads input,
 * exports or renders, reads the log, and then calls Dispose, which frees whichever handle the mode
 * created.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.ServiceProcess;
using XFComLib;

namespace Galvavio.XF
{
    /// <summary>
    /// Wraps one rendering engine, either loaded into this process through native calls or reached
    /// through the COM renderer object. Every member picks the path from useInproc, which is read
    /// once, at construction.
    /// </summary>
    internal class XFWrapper : IDisposable
    {
        /// <summary>
        /// Read from settings once, when the instance is created, so a later change to the setting
        /// does not send calls to a handle that was never created.
        /// </summary>
        readonly bool useInproc = EngineSettings.GetLoadEngineInProc();

        

        [DllImport("Kernel32.dll", EntryPoint = "LoadLibraryExW")]
        static extern IntPtr LoadLibraryEx(string fileName, IntPtr hFile, int flags);

        const int LOAD_WITH_ALTERED_SEARCH_PATH = 8;

        /// <summary>
        /// Zero means success. Any other code fetches the last error text from the native library
        /// and throws it. If that text is empty and the code is E_FAIL (0x80004005, or -2147467259
        /// as a signed int), the message becomes "Unspecified error". Any other code with empty
        /// text throws with an empty message.
        /// </summary>
        static void CheckCall(int hresult)
        {
            if (hresult != 0)
            {
                string errMsg;
                XFSrvLibImports.getLastErr(out errMsg);
                if (errMsg == "" && hresult == -2147467259)
                    throw new Exception("Unspecified error");
                else
                    throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// Only one of these two is used for the object's lifetime, chosen by useInproc; the other
        /// keeps its default value.
        /// </summary>
        private IntPtr inprocEngine = IntPtr.Zero;
        private XFComLib.IXFRenderer outprocEngine;

        /// <summary>
        /// Property name under which the constructor passes a remote COM server location to the
        /// renderer. It also appears in the error text for in-process mode.
        /// </summary>
        internal static string PROP_REMOTE_COM_SERVER = "RemoteCOMServer";

        /// <summary>
        /// In-process mode rejects a server location and creates a native engine handle.
        /// Out-of-process mode creates the COM renderer, passes the location as a property when one
        /// is given, and requests XML logs.
        /// </summary>
        public XFWrapper(string comObjectLocation)
        {
            using (TraceScope ts = new TraceScope("XFWrapper.XFWrapper"))
            {
                try
                {
                    if (useInproc)
                    {
                        if (comObjectLocation != null)
                            throw new XFException(string.Format("Property {0} can not be specified when rendering in-proc.", PROP_REMOTE_COM_SERVER));

                        // The handle stays IntPtr.Zero until this call returns; Dispose checks for
                        // that value before freeing.
                        inprocEngine = XFSrvLibImports.createEngine();
                    }
                    else
                    {
                        try
                        {
                            // A COM creation failure lands in the inner catch below, which
                            // replaces it with a message based on the service status.
                            outprocEngine = new XFComLib.XFRenderer();
                            if (comObjectLocation != null)
                                outprocEngine.setProperty(PROP_REMOTE_COM_SERVER, comObjectLocation);
                            // Setting XML here means the log property returns XML text in
                            // out-of-process mode.
                            outprocEngine.logFormat = XFComLib.XFLogFormat.XML;
                        }
                        catch (Exception e)
                        {
                            // A renderer made before the failure is released, since no Dispose
                            // follows a failed constructor.
                            if (outprocEngine != null)
                                Marshal.ReleaseComObject(outprocEngine);
                            // The service status decides the message: not running, or running but
                            // unreachable, both carrying the original error text. If the status
                            // query itself fails, for example because the service is not
                            // installed, that exception reaches the outer catch instead.
                            ServiceController svc = new ServiceController("XF Rendering Services");
                            using (svc)
                            {
                                if (svc.Status != ServiceControllerStatus.Running)
                                    throw new Exception("XF Windows service is not running. The original error was: " + e.Message);

                                else
                                    throw new Exception("Can not connect to the XF Windows service. The original error was: " + e.Message);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every failure from either branch is logged and wrapped in a new XFException,
                    // including the XFException thrown for a location in in-process mode. Callers
                    // therefore see an XFException whose inner exception holds the cause.
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }


        /// <summary>
        /// Releases the handle that matches the mode and clears the field, so a second call does
        /// nothing. A failure during release is logged and rethrown wrapped, and SuppressFinalize
        /// is then skipped.
        /// </summary>
        public void Dispose()
        {
            using (TraceScope ts = new TraceScope("XFWrapper.~XFWrapper"))
            {
                try
                {
                    if (!useInproc && outprocEngine != null)
                    {
                        // Drops this wrapper's reference to the COM renderer; clearing the field
                        // keeps later calls from reaching the released object.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(outprocEngine);
                        outprocEngine = null;
                    }
                    else if (useInproc && inprocEngine != IntPtr.Zero)
                    {
                        // Frees the native engine; resetting the handle to zero keeps a repeated
                        // Dispose from freeing it twice.
                        XFSrvLibImports.disposeEngine(inprocEngine);
                        inprocEngine = IntPtr.Zero;
                    }
                }
                catch (Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// The format setters forward the value to the native put call, checked by CheckCall, or to
        /// the same-named COM property. There is no getter, so the value cannot be read back
        /// through this class.
        /// </summary>
        public OutputFormat outputFormat
        {
            set
            {
                using(TraceScope ts = new TraceScope("XFWrapper.set_outputFormat"))
                try
                    {
                        if(useInproc)
                            CheckCall(XFSrvLibImports.put_outputFormat(inprocEngine, value)); 
												else
													outprocEngine.outputFormat=value;
                    }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        public InputFormat inputFormat
        {
            set 
            {
                using(TraceScope ts = new TraceScope("XFWrapper.set_inputFormat"))
                    try
                    {
                        if(useInproc)
                            CheckCall(XFSrvLibImports.put_inputFormat(inprocEngine, value)); 
												else
													outprocEngine.inputFormat=value;
                    }
                    catch(Exception e)
                    {
                        ts.log(e);
                        throw new XFException(e);
                    }
            }
        }
        /// <summary>
        /// Same forwarding pattern as the format setters, with a string value.
        /// </summary>
        public string encoding
        {
            set
            {
                using(TraceScope ts = new TraceScope("XFWrapper.set_encoding"))
                    try
                    {
                        if(useInproc)
                            CheckCall(XFSrvLibImports.put_encoding(inprocEngine, value)); 
												else
													outprocEngine.encoding=value;
                    }
                    catch(Exception e)
                    {
                        ts.log(e);
                        throw new XFException(e);
                    }
            }
        }
				
        /// <summary>
        /// Loads input without producing output; an export member then writes the result. In COM
        /// mode, one overloaded load method takes both string and stream input.
        /// </summary>
        public void loadXml(string xml)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.loadXml"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.loadXml(inprocEngine, xml));
										else
											outprocEngine.load(xml);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        public void loadStream(Stream xml)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.loadStream"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.loadStream(inprocEngine, new IStreamImpl(xml)));
										else
											outprocEngine.load(new IStreamImpl(xml));
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        /// <summary>
        /// Passes the URL string to the engine rather than document content.
        /// </summary>
        public void loadUrl(string url)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.loadUrl"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.loadUrl(inprocEngine, url));
										else
											outprocEngine.loadUrl(url);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        /// <summary>
        /// The initial 0 is never returned on failure, because CheckCall throws before the return.
        /// </summary>
        public int getPageCount()
        {
            using(TraceScope ts = new TraceScope("XFWrapper.getPageCount"))
            {
                try
                {
                    int iCount = 0;
                    if(useInproc)
                        CheckCall(XFSrvLibImports.get_pageCount(inprocEngine, out iCount));
										else
                      iCount = outprocEngine.pageCount;
                    return iCount;
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        /// <summary>
        /// The page index goes to the engine without a range check here. Width and height come back
        /// as doubles, as the engine reports them.
        /// </summary>
        public double getPageWidth(int idx)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.getPageWidth"))
            {
                try
                {
                    double width = 0;
                    if(useInproc)
                        CheckCall(XFSrvLibImports.get_pageWidth(inprocEngine, idx, out width));
										else
                      width = outprocEngine.get_pageWidth(idx);
                    return width;
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        public double getPageHeight(int idx)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.getPageHeight"))
            {
                try
                {
                    double height = 0;
                    if(useInproc)
                        CheckCall(XFSrvLibImports.get_pageHeight(inprocEngine, idx, out height));
										else
                      height = outprocEngine.get_pageHeight(idx);
                    return height;
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
		        
        public void printTo(string printerName, PrintMode printMode)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.printTo"))
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.printTo(inprocEngine, printerName, printMode));
										else
											outprocEngine.printTo(printerName, printMode);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
        }

        /// <summary>
        /// Unlike the other in-process calls, this native call takes no engine handle.
        /// </summary>
        public void sendFax()
        {
            using(TraceScope ts = new TraceScope("XFWrapper.sendFax"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.sendFax());
										else
											outprocEngine.sendFax();
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        /// <summary>
        /// COM mode uses one overloaded exportTo for file paths, IStreamImpl adapters and merge
        /// contexts.
        /// </summary>
        public void exportToFile(string filePath)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.exportToFile"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.exportToFile(inprocEngine, filePath));
										else
											outprocEngine.exportTo(filePath);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        /// <summary>
        /// Output is written through IStreamImpl.Write at the stream's current position, and the
        /// stream is not rewound afterwards.
        /// </summary>
        public void exportToStream(Stream stm)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.exportToStream"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.exportToStream(inprocEngine, new IStreamImpl(stm)));
										else
											outprocEngine.exportTo(new IStreamImpl(stm));
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        /// <summary>
        /// Each mode takes its own form of the context from ctx: a native handle for in-process
        /// calls, and a COM object otherwise.
        /// </summary>
        public void exportToMergeContext(XFMergeContext ctx)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.exportToMergeContext"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.exportToMergeContext(inprocEngine, ctx.getInprocMergeContext()));
										else
											outprocEngine.exportTo(ctx.getCOMIXFMergeContext());
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        public void renderPage(Graphics g, int pageIdx)
        {
						// Drawing onto a Graphics object needs the native engine. Out-of-process
						// mode therefore throws before any trace scope opens, and that exception
						// is not wrapped again.
						if(!useInproc)
							throw new XFException("Rendering to a System.Drawing.Graphics object is supported only in inproc mode.");

            using(TraceScope ts = new TraceScope("XFWrapper.exportToMergeContext"))
            {
                try
                {
                    // A GraphicsAdapter wraps g, and RenderParams carries it together with the
                    // page index into the native export call.
                    GraphicsAdapter ga = new GraphicsAdapter(g);
                    CheckCall(XFSrvLibImports.exportToGraphicsAdapter(
                        inprocEngine, 
                        new GraphicsAdapter.RenderParams(ga, pageIdx)));
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        /// <summary>
        /// Combines load and export. In-process mode makes two checked native calls, so a failed
        /// load stops before any output is written. Out-of-process mode has the COM renderer do
        /// both in one call.
        /// </summary>
        public void render(string xml, string outputFileName)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.render(xml,outputFileName)"))
            {
                try
                {
                    if(useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadXml(inprocEngine, xml));
                        CheckCall(XFSrvLibImports.exportToFile(inprocEngine, outputFileName));
                    }
										else
											outprocEngine.render(xml, outputFileName);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        /// <summary>
        /// Same as the file overload, with the output written through an IStreamImpl adapter on
        /// outputStream.
        /// </summary>
        public void render(string xml, Stream outputStream)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.render(xml,outputStream)"))
            {
                try
                {
                    if(useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadXml(inprocEngine, xml));
                        CheckCall(XFSrvLibImports.exportToStream(inprocEngine, new IStreamImpl(outputStream)));
                    }
										else
											outprocEngine.render(xml, new IStreamImpl(outputStream));
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        /// <summary>
        /// Input is read through IStreamImpl from inputStream's current position and then exported
        /// to the file.
        /// </summary>
        public void render(Stream inputStream, string outputFileName)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.render(inputStream,outputFileName)"))
            {
                try
                {
                    if(useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadStream(inprocEngine, new IStreamImpl(inputStream)));
                        CheckCall(XFSrvLibImports.exportToFile(inprocEngine, outputFileName));
                    }
										else
											outprocEngine.render(new IStreamImpl(inputStream), outputFileName);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        /// <summary>
        /// Each stream gets its own IStreamImpl adapter. In-process, the input load finishes before
        /// the output export starts.
        /// </summary>
        public void render(Stream inputStream, Stream outputStream)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.render(inputStream,outputStream)"))
            {
                try
                {
                    if(useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadStream(inprocEngine, new IStreamImpl(inputStream)));
                        CheckCall(XFSrvLibImports.exportToStream(inprocEngine, new IStreamImpl(outputStream)));
                    }
										else
											outprocEngine.render(new IStreamImpl(inputStream), new IStreamImpl(outputStream));
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        /// <summary>
        /// URL counterpart of render, with the same two-step split in-process.
        /// </summary>
        public void renderUrl(string url, string outputFileName)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.render(url,outputFileName)"))
            {
                try
                {
                    if(useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadUrl(inprocEngine, url));
                        CheckCall(XFSrvLibImports.exportToFile(inprocEngine, outputFileName));
                    }
										else
											outprocEngine.renderUrl(url, outputFileName);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        public void renderUrl(string url, Stream outputStream)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.render(url,outputStream)"))
            {
                try
                {
                    if(useInproc)
                    {
                        CheckCall(XFSrvLibImports.loadUrl(inprocEngine, url));
                        CheckCall(XFSrvLibImports.exportToStream(inprocEngine, new IStreamImpl(outputStream)));
                    }
										else
											outprocEngine.renderUrl(url, new IStreamImpl(outputStream));
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }

        public string baseUrl
        {
            set
            {
                using(TraceScope ts = new TraceScope("XFWrapper.set_baseUrl"))
                {
                    try
                    {
                        if(useInproc)
                            CheckCall(XFSrvLibImports.put_baseUrl(inprocEngine, value));
												else
													outprocEngine.baseUrl=value;
                    }
                    catch(Exception e)
                    {
                        ts.log(e);
                        throw new XFException(e);
                    }
                }
            }
        }
        /// <summary>
        /// The only property here with both a getter and a setter. Both sides go to the engine, so
        /// the value read back is whatever the engine holds, not a cached copy.
        /// </summary>
        public int timeout
        {
            get
            {
                using(TraceScope ts = new TraceScope("XFWrapper.get_timeout"))
                {
                    try
                    {
                        int timeout;
                        if(useInproc)
                            CheckCall(XFSrvLibImports.get_timeout(inprocEngine, out timeout));
												else
                          timeout = outprocEngine.timeout;
                        return timeout;
                    }
                    catch(Exception e)
                    {
                        ts.log(e);
                        throw new XFException(e);
                    }
                }
            }
            set
            {
                using(TraceScope ts = new TraceScope("XFWrapper.set_timeout"))
                {
                    try
                    {
                        if(useInproc)
                            CheckCall(XFSrvLibImports.put_timeout(inprocEngine, value));
												else
													outprocEngine.timeout=value;
                    }
                    catch(Exception e)
                    {
                        ts.log(e);
                        throw new XFException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the engine's log text. Out-of-process, the constructor requested the XML log
        /// format; in-process, no format is set here.
        /// </summary>
        public string log
        {
            get
            {
                using(TraceScope ts = new TraceScope("XFWrapper.get_log"))
                {
                    try
                    {
                        string log;
                        if(useInproc)
                            CheckCall(XFSrvLibImports.get_log(inprocEngine, out log));
												else
													log=outprocEngine.log;

                        return log;
                    }
                    catch(Exception e)
                    {
                        ts.log(e);
                        throw new XFException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Each typed setter maps to its own native function, while COM mode passes every type to
        /// the single setProperty method.
        /// </summary>
        public void setIntProperty(string name, int val)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.setIntProperty"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.setIntProperty(inprocEngine, name, val));
										else
                      outprocEngine.setProperty(name, val);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        public void setDoubleProperty(string name, double val)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.setDoubleProperty"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.setDoubleProperty(inprocEngine, name, val));
										else
                      outprocEngine.setProperty(name, val);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        public void setStringProperty(string name, string val)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.setStringProperty"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.setStringProperty(inprocEngine, name, val));
										else
                      outprocEngine.setProperty(name, val);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
        /// <summary>
        /// Property names are not checked here. Any rejection comes from the engine and surfaces,
        /// through CheckCall or the COM call, as XFException.
        /// </summary>
        public void setBoolProperty(string name, bool val)
        {
            using(TraceScope ts = new TraceScope("XFWrapper.setBoolProperty"))
            {
                try
                {
                    if(useInproc)
                        CheckCall(XFSrvLibImports.setBoolProperty(inprocEngine, name, val));
										else
                      outprocEngine.setProperty(name, val);
                }
                catch(Exception e)
                {
                    ts.log(e);
                    throw new XFException(e);
                }
            }
        }
    }
}
