using System;
using System.Runtime.InteropServices;
using System.IO;

#pragma warning disable 108

namespace Galvavio.XF {
	/// <summary>
	/// Wrapper around native XF Job COM class.
	/// </summary>
	internal class XFDALWrapper : IDisposable
	{
		
		private IntPtr inprocEngine = IntPtr.Zero; 
		private XFComLib.IXFDALJob outprocEngine = null;
		
		/// <summary>
		/// Tells whether the engine is loaded in process.
		/// </summary>	
		private static bool useInproc
		{
			get { return EngineSettings.GetLoadEngineInProc(); }
		}

		/// <summary>
		/// Checks a method call and throws an exception in case of an error.
		/// </summary>
		private static void CheckCall(int hresult)
		{
			if (hresult != 0)
			{
				string str;
				XFSrvLibImports.getLastErr(out str);
				if (str == "")
					throw new Exception(string.Format("Exception occured, HRESULT={0}", hresult));
				else
					throw new Exception(str);
			}
		}

		///	<summary>
		///	Constructor.
		///	</summary>
		public XFDALWrapper()
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.XFDALWrapper"))
			{
				try
				{
					if (useInproc)
					{
						inprocEngine = XFSrvLibImports.createDAL();
					}
					else
					{
						try
						{
							outprocEngine = new XFComLib.XFDALJobClass();
						}
						// Create the failure message based on the exception thrown.
						catch(Exception ex)
						{
							// The service controller can tell us if the service is running.
			                System.ServiceProcess.ServiceController pcController =
			                   new System.ServiceProcess.ServiceController("XF Rendering Services");
			                using(pcController)
			                {
			                   if (pcController.Status !=
			                      System.ServiceProcess.ServiceControllerStatus.Running)
			                   {
			                      throw new Exception("XF Windows service is not running. The original error was: "+ex.Message);
			                   }
			                   // Otherwise present the original error text.
			                   throw new Exception("Can not connect to the XF Windows service. The original error was: "+ex.Message);
			                }
						}
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
		}

		/// <summary>
		/// Releases the engine.
		/// </summary>
		public void Dispose()
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.~XFDALWrapper"))
			{
				try
				{
					if ((!useInproc) && (outprocEngine != null))
					{
						Marshal.ReleaseComObject(outprocEngine);
						outprocEngine = null;
					}
					else if (useInproc && (inprocEngine != IntPtr.Zero))
					{
						XFSrvLibImports.disposeDAL(inprocEngine);
						inprocEngine = IntPtr.Zero;
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
			GC.SuppressFinalize(this);
		}   




		/// <summary> 
		/// Starts the job.
		/// </summary>     
		/// <param name="xml"> xml.</param>
		/// <param name="output"> output.
		/// </param>
		public void begin(string xml, string output) 
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.begin"))
			{
				try
				{
					if (useInproc)
					{
						CheckCall(XFSrvLibImports.dalBeginXmlToFile(inprocEngine, xml, output));
					}
					else
					{
						outprocEngine.begin(xml, output);
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
		}



		
		/// <summary> 
		/// Starts the job.
		/// </summary>     
		/// <param name="xml"> xml.</param>
		/// <param name="output"> output.
		/// </param>
		public void begin(string xml, Stream output) 
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.begin"))
			{
				try
				{
					if (useInproc)
					{
						CheckCall(XFSrvLibImports.dalBeginXmlToStream(inprocEngine, xml, new IStreamImpl(output)));
					}
					else
					{
						outprocEngine.begin(xml, new IStreamImpl(output));
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
		}


		
		
		/// <summary> 
		/// Starts the job.
		/// </summary>     
		/// <param name="xml"> xml.</param>
		/// <param name="output"> output.
		/// </param>
		public void begin(Stream xml, string output) 
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.begin"))
			{
				try
				{
					if (useInproc)
					{
						CheckCall(XFSrvLibImports.dalBeginStreamToFile(inprocEngine, new IStreamImpl(xml), output));
					}
					else
					{
						outprocEngine.begin(new IStreamImpl(xml), output);
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
		}


		
		/// <summary> 
		/// Starts the job.
		/// </summary>     
		/// <param name="xml"> xml.</param>
		/// <param name="output"> output.
		/// </param>
		public void begin(Stream xml, Stream output) 
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.begin"))
			{
				try
				{
					if (useInproc)
					{
						CheckCall(XFSrvLibImports.dalBeginStreamToStream(inprocEngine, new IStreamImpl(xml), new IStreamImpl(output)));
					}
					else
					{
						outprocEngine.begin(new IStreamImpl(xml), new IStreamImpl(output));
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
		}


       
        /// <summary> 
        /// Adds a document to the job.
        /// </summary>     
		/// <param name="url"> The source document to add.</param>
		/// <param name="properties"> Properties; semicolon sepparated.
        /// </param>
		public void addDocumentUrl (string url, string properties)
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.addDocument"))
			{
				try
				{
					if (useInproc)
					{
						CheckCall(XFSrvLibImports.dalAddDocumentUrl(inprocEngine, url, properties));
					}
					else
					{
						outprocEngine.addDocument(url, properties);
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
		}

        
        /// <summary> 
        /// Adds a document to the job.
        /// </summary>     
		/// <param name="xml"> The memory stream to add.</param>
		/// <param name="properties"> Properties; semicolon sepparated.
        /// </param>
		public void addDocumentStream (Stream xml, string properties)
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.addDocument"))
			{
				try
				{
					if (useInproc)
					{
						CheckCall(XFSrvLibImports.dalAddDocumentStream(inprocEngine, new IStreamImpl(xml), properties));
					}
					else
					{
						outprocEngine.addDocument(new IStreamImpl(xml), properties);
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
		}


        
		/// <summary> 
		/// Ends the job.
		/// </summary>     
		public void end() 
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.end"))
			{
				try
				{
					if (useInproc)
					{
						CheckCall(XFSrvLibImports.dalEnd(inprocEngine));
					}
					else
					{
						outprocEngine.end();
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
		}

			
        /// <summary> 
        /// Sets a job property.
        /// </summary>     
		/// <param name="name"> The name of the property.</param>
		/// <param name="value"> The value of this property.
        /// </param>
		public void setProperty (string name, string value) 
		{
			using (TraceScope tscope = new TraceScope("XFDALWrapper.end"))
			{
				try
				{
					if (useInproc)
					{
						CheckCall(XFSrvLibImports.dalSetProperty(inprocEngine, name, value));
					}
					else
					{
						outprocEngine.setProperty(name, value);
					}
				}
				catch (Exception ex)
				{
					tscope.log(ex);
					throw new XFException(ex);
				}
			}
		}





		/// <summary>
		/// Gets the log XML.
		/// </summary>
		public string log
		{
			get 
			{
				using (TraceScope tscope = new TraceScope("XFWrapper.get_log"))
				{
					try
					{
						string result;
						if (useInproc)
						{
							CheckCall(XFSrvLibImports.dalGetLog(inprocEngine, out result));
						}
						else
						{
							result = outprocEngine.log;
						}
						return result;
					}
					catch (Exception ex)
					{
						tscope.log(ex);
						throw new XFException(ex);
					}
				}
			} 
		}
	}

}
