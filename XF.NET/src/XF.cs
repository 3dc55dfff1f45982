/*
 * Wraps a document rendering engine that runs either inside the process through native calls or in
 * a separate COM server, with the mode read from Settings once per class. XFCore creates one
 * engine per instance, optionally limited by a shared semaphore. Each of its members forwards to
 * whichever engine the mode selects. Nonzero native return codes become exceptions through
 * CheckCall, and every failure is logged through a TraceScope before it is rethrown.
 * XFMergeContext holds a merge target that XFCore.exportToMergeContext writes into, and it must
 * run in the same mode as XFCore. Dispose on each object frees its native handle or COM object,
 * and XFMergeContext also closes itself in its finalizer.
 */
using System;
using System.Web;
using System.Runtime.InteropServices;
using System.Messaging;

namespace Galvavio.XF
{
	/// <summary>
	/// Each instance holds exactly one engine: a native handle in inproc mode or a COM renderer
	/// object otherwise, and the other field stays empty. The mode, the native server module and
	/// the semaphore are static, set up once in the static constructor and shared by all instances.
	/// </summary>
	internal class XFCore
	{
		private const int LOAD_WITH_ALTERED_SEARCH_PATH = 8;
		/// <summary>
		/// Set by initServerInstance only in inproc mode. It is reset to Zero after
		/// exitServerInstance, so the exit hook shuts the server down at most once.
		/// </summary>
		private static System.IntPtr srvModule = System.IntPtr.Zero;
		/// <summary>
		/// Stays null when the setting is -1, which means no limit on live engines. Otherwise each
		/// XFCore holds one slot from its constructor until Dispose.
		/// </summary>
		static Galvavio.Core.Semaphore sem = null;
		/// <summary>
		/// Set only in the static constructor, so every instance in the AppDomain uses the same
		/// mode.
		/// </summary>
		static bool useInproc = false;

		[System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint="LoadLibraryExW", CharSet=System.Runtime.InteropServices.CharSet.Ansi)]
		private static extern System.IntPtr LoadLibraryEx(string fileName, System.IntPtr hFile, int flags);

		/// <summary>
		/// Registered only in inproc mode. It takes the same lock as the static constructor and
		/// zeroes srvModule, so a repeated call does nothing.
		/// </summary>
		private static void OnProcessExit(object sender, EventArgs e) {
			lock(typeof(XFCore))
				if (srvModule != System.IntPtr.Zero) {
					XFSrvLibImports.exitServerInstance(srvModule);
					srvModule = System.IntPtr.Zero;
				}
		}

		static XFCore() {
			lock(typeof(XFCore)) {
				useInproc = Settings.GetLoadEngineInProc();
				if (useInproc) {
					// The handler is attached before initServerInstance runs. If that call throws,
					// the handler finds srvModule still at Zero and does nothing.
					System.AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
					srvModule = XFSrvLibImports.initServerInstance();
				}
				// A value of -1 disables the limit. Any other value becomes the semaphore count,
				// and the name from Settings decides which instances share that count.
				int maxActiveEngineObjects = Settings.GetMaxActiveEngineObjects();
				if (maxActiveEngineObjects != -1)
					sem = new Galvavio.Core.Semaphore(maxActiveEngineObjects, Settings.GetMaxActiveEngineObjectsSemaphoreName());
			}
		}

		/// <summary>
		/// Turns a native return code into an exception. A code of 0 means success; any other value
		/// fetches the library's last error text through getLastErr and throws it.
		/// </summary>
		private static void CheckCall(int hresult) {
			if (hresult != 0) {
				string errMsg; XFSrvLibImports.getLastErr(out errMsg);
				// When the library gives no text for this one code, a fixed message is used. Other
				// codes with empty text throw with an empty message.
				if (errMsg == "" && hresult == -2147467259) throw new System.Exception("Unspecified error");
				else throw new System.Exception(errMsg);
			}
		}

		/// <summary>
		/// Only the field matching useInproc is set, and Dispose clears it.
		/// </summary>
		IntPtr inprocEngine = IntPtr.Zero;
		XFComLib.IXFRenderer outprocEngine = null;

		/// <summary>
		/// Takes a semaphore slot with WaitOne before creating the engine, and gives it back in the
		/// catch if creation fails. A constructor that throws therefore leaves the count as it was.
		/// </summary>
		public XFCore() {
			if (sem != null)
				sem.WaitOne();
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.XFCore")) {
				try {
					if (useInproc)
						this.inprocEngine = XFSrvLibImports.createEngine();
					else {
						try { 
							this.outprocEngine = new XFComLib.XFRendererClass();
							// The COM engine's log format is set to XML right after creation. The
							// inproc engine gets no such setting here.
							this.outprocEngine.logFormat = XFComLib.XFLogFormat.Xml;
						}
						catch (Exception ex) {
							// On a failed COM creation, the service state is checked. If the
							// service is not running, the error is rethrown with the original
							// message attached; otherwise the original error is rethrown.
							System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController("XF Rendering Services");
							// The using disposes the ServiceController whether the status check
							// throws or falls through.
							using(service)
								if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
									throw new Exception("XF Windows service is not running. The original error was: " + ex.Message);
							// A bare throw rethrows the COM creation error unchanged, and the
							// outer catch then logs it.
							throw;
						}
					}
				}
				catch (Exception e) {
					scope.log(e);
					// No engine was made, so the slot taken above is given back.
					if (sem != null)
						sem.ReleaseSemaphore();
					throw e;
				}
			}
		}

		/// <summary>
		/// Gives back the semaphore slot first, while an engine is still held, then frees only the
		/// engine that belongs to the current mode.
		/// </summary>
		public void Dispose() {
			// The slot is given back only while an engine is still held. After a successful
			// Dispose both fields are cleared, so a second call does not release the slot again.
			if (sem != null && (outprocEngine != null || inprocEngine != IntPtr.Zero))
				sem.ReleaseSemaphore();
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.~XFCore")) {
				try {
					// Only the engine of the current mode is freed. Its field is cleared
					// afterwards, so later Dispose calls find nothing to free.
					if (!useInproc && outprocEngine != null) {
						Marshal.ReleaseComObject(outprocEngine);
						outprocEngine = null;
					} else
					if (useInproc && inprocEngine != IntPtr.Zero) {
						XFSrvLibImports.disposeEngine(inprocEngine);
						inprocEngine = IntPtr.Zero;
					}
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}

			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Every member below follows one pattern. It opens a TraceScope named after the member,
		/// then either calls the native function with inprocEngine and checks its return code, or
		/// uses the COM member of the same meaning. Any exception is logged and rethrown.
		/// </summary>
		public XFRenderer.OutputFormat outputFormat {
			get {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.get_outputFormat")) {
					try {
						if (useInproc)
						{
							XFRenderer.OutputFormat v;
							// The native getter fills v through an out parameter, and v is
							// returned only after CheckCall found a zero code.
							CheckCall(XFSrvLibImports.get_outputFormat(inprocEngine, out v));
							return v;
						}
						else
							return outprocEngine.outputFormat;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
			set {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.set_outputFormat")) {
					try {
						if (useInproc)
							CheckCall(XFSrvLibImports.put_outputFormat(inprocEngine, value));
						else
							outprocEngine.outputFormat = value;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
		}

		/// <summary>
		/// Write-only, like encoding and baseUrl, so these values cannot be read back through this
		/// class.
		/// </summary>
		public XFRenderer.InputFormat inputFormat {
			set {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.set_inputFormat")) {
					try {
						if (useInproc)
							CheckCall(XFSrvLibImports.put_inputFormat(inprocEngine, value));
						else
							outprocEngine.inputFormat = value;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
		}

		public string encoding {
			set {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.set_encoding")) {
					try {
						if (useInproc)
							CheckCall(XFSrvLibImports.put_encoding(inprocEngine, value));
						else
							outprocEngine.encoding = value;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
		}

		public void loadXml(string xml) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.loadXml")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.loadXml(inprocEngine, xml));
					else
						outprocEngine.load(xml);
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		/// <summary>
		/// The .NET stream is wrapped in NETStreamToStream in both modes, so either engine reads it
		/// through the same adapter. This method does not close the stream.
		/// </summary>
		public void loadStream(System.IO.Stream xml) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.loadStream")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.loadStream(inprocEngine, new Galvavio.Core.NETStreamToStream(xml)));
					else
						outprocEngine.load(new Galvavio.Core.NETStreamToStream(xml));
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		public void loadUrl(string url) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.loadUrl")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.loadUrl(inprocEngine, url));
					else
						outprocEngine.loadUrl(url);
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		/// <summary>
		/// In inproc mode n is filled through the out parameter; in COM mode it comes from the
		/// pageCount property.
		/// </summary>
		public int getPageCount() {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.getPageCount")) {
				try {
					int n = 0;
					if (useInproc)
						CheckCall(XFSrvLibImports.get_pageCount(inprocEngine, out n));
					else
						n = outprocEngine.pageCount;
					return n;
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		/// <summary>
		/// idx is passed unchanged to either engine with no range check here. getPageHeight below
		/// works the same way.
		/// </summary>
		public double getPageWidth(int idx) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.getPageWidth")) {
				try {
					double w = 0;
					if (useInproc)
						CheckCall(XFSrvLibImports.get_pageWidth(inprocEngine, idx, out w));
					else
						w = outprocEngine.get_pageWidth(idx);
					return w;
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		public double getPageHeight(int idx) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.getPageHeight")) {
				try {
					double h = 0;
					if (useInproc)
						CheckCall(XFSrvLibImports.get_pageHeight(inprocEngine, idx, out h));
					else
						h = outprocEngine.get_pageHeight(idx);
					return h;
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		public void printTo(string printerName, XFRenderer.PrintMode printMode) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.printTo")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.printTo(inprocEngine, printerName, printMode));
					else
						outprocEngine.printTo(printerName, printMode);
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		public void sendFax() {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.sendFax")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.sendFax());
					else
						outprocEngine.sendFax();
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		/// <summary>
		/// On the COM side a single method name, exportTo, takes a path here, a stream in
		/// exportToStream and a merge context in exportToMergeContext.
		/// </summary>
		public void exportToFile(string filePath) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.exportToFile")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.exportToFile(inprocEngine, filePath));
					else
						outprocEngine.exportTo(filePath);
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		public void exportToStream(System.IO.Stream xml) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.exportToStream")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.exportToStream(inprocEngine, new Galvavio.Core.NETStreamToStream(xml)));
					else
						outprocEngine.exportTo(new Galvavio.Core.NETStreamToStream(xml));
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		/// <summary>
		/// ctx hands over its handle for the current mode. If ctx holds the other mode, its getter
		/// throws InvalidOperationException, which is logged and rethrown here.
		/// </summary>
		public void exportToMergeContext(XFMergeContext ctx) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.exportToMergeContext")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.exportToMergeContext(inprocEngine, ctx.getInprocMergeContext()));
					else
						outprocEngine.exportTo(ctx.getCOMIXFMergeContext());
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		public string baseUrl {
			set {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.set_baseUrl")) {
					try {
						if (useInproc)
							CheckCall(XFSrvLibImports.put_baseUrl(inprocEngine, value));
						else
							outprocEngine.baseUrl = value;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
		}

		/// <summary>
		/// Both get and set go straight to the engine; no value is cached in this class.
		/// </summary>
		public int timeout {
			get {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.get_timeout")) {
					try {
						int v;
						if (useInproc)
							CheckCall(XFSrvLibImports.get_timeout(inprocEngine, out v));
						else
							v = outprocEngine.timeout;
						return v;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
			set {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.set_timeout")) {
					try {
						if (useInproc)
							CheckCall(XFSrvLibImports.put_timeout(inprocEngine, value));
						else
							outprocEngine.timeout = value;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
		}

		public string renderedImagesBaseUrl {
			get {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.get_renderedImagesBaseUrl")) {
					try {
						string v;
						if (useInproc)
							CheckCall(XFSrvLibImports.get_renderedImagesBaseUrl(inprocEngine, out v));
						else
							v = outprocEngine.renderedImagesBaseUrl;
						return v;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
			set {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.set_renderedImagesBaseUrl")) {
					try {
						if (useInproc)
							CheckCall(XFSrvLibImports.put_renderedImagesBaseUrl(inprocEngine, value));
						else
							outprocEngine.renderedImagesBaseUrl = value;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
		}

		public string renderedImagesFolder {
			get {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.get_renderedImagesFolder")) {
					try {
						string v;
						if (useInproc)
							CheckCall(XFSrvLibImports.get_renderedImagesFolder(inprocEngine, out v));
						else
							v = outprocEngine.renderedImagesFolder;
						return v;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
			set {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.set_renderedImagesFolder")) {
					try {
						if (useInproc)
							CheckCall(XFSrvLibImports.put_renderedImagesFolder(inprocEngine, value));
						else
							outprocEngine.renderedImagesFolder = value;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
		}

		/// <summary>
		/// Read-only. In COM mode the text is in XML, because the constructor set logFormat to Xml.
		/// </summary>
		public string log {
			get {
				using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.get_log")) {
					try {
						string v;
						if (useInproc)
							CheckCall(XFSrvLibImports.get_log(inprocEngine, out v));
						else
							v = outprocEngine.log;
						return v;
					}
					catch (Exception e) {
						scope.log(e);
						throw e;
					}
				}
			}
		}

		/// <summary>
		/// The three property setters differ only in the native entry point, which has one function
		/// per value type. The COM side receives all three through the same setProperty name.
		/// </summary>
		public void setIntProperty(string name, int val) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.setIntProperty")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.setIntProperty(inprocEngine, name, val));
					else
						outprocEngine.setProperty(name, val);
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		public void setDoubleProperty(string name, double val) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.setDoubleProperty")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.setDoubleProperty(inprocEngine, name, val));
					else
						outprocEngine.setProperty(name, val);
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		public void setStringProperty(string name, string val) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.setStringProperty")) {
				try {
					if (useInproc)
						CheckCall(XFSrvLibImports.setStringProperty(inprocEngine, name, val));
					else
						outprocEngine.setProperty(name, val);
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		/// <summary>
		/// In COM mode the image collection is fetched anew on each call and released in finally,
		/// so no COM reference is kept between calls. A null collection counts as zero images.
		/// </summary>
		public int getRenderedImagesCount() {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.getRenderedImagesCount")) {
				try {
					if (useInproc) {
						int i;
						CheckCall(XFSrvLibImports.getRenderedImagesCount(inprocEngine, out i));
						return i;
					}
					else {
						XFComLib.IImageCollection col = null;
						try {
							col = outprocEngine.renderedImages;
							if (col == null)
								return 0;
							else
								return col.Count;
						}
						finally {
							if (col != null)
								Marshal.ReleaseComObject(col);
						}
					}
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		/// <summary>
		/// The collection and item wrappers are released in finally. The returned stream is not
		/// released here and passes to the caller.
		/// </summary>
		public System.Runtime.InteropServices.UCOMIStream getRenderedImageStream(int idx) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.getRenderedImageStream")) {
				try {
					if (useInproc) {
						System.Runtime.InteropServices.UCOMIStream str;
						CheckCall(XFSrvLibImports.getRenderedImageStream(inprocEngine, idx, out str));
						return str;
					}
					else {
						XFComLib.IImageCollection col = null;
						XFComLib.IImageItem imgi = null;
						try {
							col = outprocEngine.renderedImages;
							imgi = col[idx];
							return (System.Runtime.InteropServices.UCOMIStream)imgi.stream;
						}
						finally {
							if (col != null)
								Marshal.ReleaseComObject(col);
							if (imgi != null)
								Marshal.ReleaseComObject(imgi);
						}
					}
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}

		/// <summary>
		/// Uses the same fetch and release steps as getRenderedImageStream, but returns the item's
		/// name.
		/// </summary>
		public string getRenderedImageName(int idx) {
			using (Galvavio.Core.TraceScope scope = new Galvavio.Core.TraceScope ("XFCore.getRenderedImageName")) {
				try {
					if (useInproc) {
						string s;
						CheckCall(XFSrvLibImports.getRenderedImageName(inprocEngine, idx, out s));
						return s;
					}
					else {
						XFComLib.IImageCollection col = null;
						XFComLib.IImageItem imgi = null;
						try {
							col = outprocEngine.renderedImages;
							imgi = col[idx];
							return imgi.name;
						}
						finally {
							if (col != null)
								Marshal.ReleaseComObject(col);
							if (imgi != null)
								Marshal.ReleaseComObject(imgi);
						}
					}
				}
				catch (Exception e) {
					scope.log(e);
					throw e;
				}
			}
		}
	}

	/// <summary>
	/// This class is OBSOLETE - please avoid any usage in new code.
	/// Instead use XFMergeContext from the XF .dll.
	/// </summary>
	[Obsolete("Use instead the same class from Galvavio.XF.x.x.dll")]
	public class XFMergeContext : IDisposable
	{
		/// <summary>
		/// Read by this class's own static constructor from the same setting as XFCore.useInproc.
		/// The two must agree, because XFCore.exportToMergeContext asks this class for the handle
		/// of XFCore's mode.
		/// </summary>
		static bool useInproc = false;

		static XFMergeContext() {
			useInproc = Settings.GetLoadEngineInProc();
		}

		/// <summary>
		/// The finalizer closes a context that was never disposed. A failure there is dropped, since
		/// an exception on the finalizer thread would end the process.
		/// </summary>
		~XFMergeContext() {
			try { close(); } catch (Exception) {}
		}

		/// <summary>
		/// Gives XFCore the COM context. It throws InvalidOperationException in inproc mode, where
		/// outprocCtx is never set.
		/// </summary>
		internal XFComLib.IXFMergeContext getCOMIXFMergeContext() {
			if (useInproc) throw new InvalidOperationException();
			return this.outprocCtx;
		}

		/// <summary>
		/// Gives XFCore the native handle. It throws InvalidOperationException in COM mode, where
		/// inprocCtx stays Zero.
		/// </summary>
		internal IntPtr getInprocMergeContext() {
			if (!useInproc) throw new InvalidOperationException();
			return this.inprocCtx;
		}

		/// <summary>
		/// Only the field of the current mode is set. bridge stays null until setOutput(Stream) is
		/// called.
		/// </summary>
		IntPtr inprocCtx = IntPtr.Zero;
		XFComLib.IXFMergeContext outprocCtx = null;
		Galvavio.Core.NETStreamToStream bridge = null;

		/// <summary>
		/// Creates the context right away. Unlike XFCore, it takes no semaphore slot.
		/// </summary>
		public XFMergeContext() {
			if (useInproc)
				this.inprocCtx = XFSrvLibImports.createMergeContext();
			else
				this.outprocCtx = new XFComLib.XFMergeContextClass();
		}

		/// <summary>
		/// Works like XFCore.CheckCall, but has no fixed text for an empty message.
		/// </summary>
		private static void CheckCall(int hresult) {
			if (hresult != 0) {
				string errMsg; XFSrvLibImports.getLastErr(out errMsg);
				throw new System.Exception(errMsg);
			}
		}

		/// <summary>This property is OBSOLETE - please avoid any usage in new code.
		/// Instead use the propeties of XFRenderer class from the XF .dll.</summary>
		[Obsolete("Use instead the same method from Galvavio.XF.x.x.dll")]
		public XFRenderer.OutputFormat outputFormat {
			get {
				if (useInproc) {
					XFRenderer.OutputFormat v;
					CheckCall(XFSrvLibImports.getMergeContextOutputFormat(inprocCtx, out v));
					return v;
				}
				else
					return outprocCtx.outputFormat;
			}
			set {
				if (useInproc)
					CheckCall(XFSrvLibImports.setMergeContextOutputFormat(inprocCtx, value));
				else
					outprocCtx.outputFormat = value;
			}
		}

		/// <summary>This method is OBSOLETE
		/// Instead use the method from XFRenderer class from the XF .dll.</summary>
		[Obsolete("Use instead the same method from Galvavio.XF.x.x.dll")]
		public void setOutput(string url) {
			// A URL output goes straight to the context with no adapter, and bridge is left
			// untouched.
			if (useInproc)
				CheckCall(XFSrvLibImports.setMergeContextOutputUrl(inprocCtx, url));
			else
				outprocCtx.output = url;
		}

		/// <summary>This method is OBSOLETE
		/// Instead use the method from XFRenderer class from the XF .dll.</summary>
		[Obsolete("Use instead the same method from Galvavio.XF.x.x.dll")]
		public void setOutput(System.IO.Stream stream) {
			// bridge doubles as a flag: a second stream output throws before a new adapter could
			// replace the first one.
			if (bridge != null)
				throw new InvalidOperationException("Output must be set only once");
			// Keeping the adapter in a field holds a managed reference to it for the context's
			// lifetime, not just for this call.
			bridge = new Galvavio.Core.NETStreamToStream(stream);

			if (useInproc)
				CheckCall(XFSrvLibImports.setMergeContextOutputStream(inprocCtx, bridge));
			else
				outprocCtx.output = bridge;
		}

		/// <summary>
		/// The handle or reference is cleared after a successful close, so any later call, from
		/// Dispose or the finalizer, does nothing.
		/// </summary>
		private void close() {
			if (useInproc) {
				if (inprocCtx != IntPtr.Zero) {
					CheckCall(XFSrvLibImports.closeMergeContext(inprocCtx));
					inprocCtx = IntPtr.Zero;
				}
			}
			else {
				if (outprocCtx != null) {
					outprocCtx.close();
					outprocCtx = null;
				}
			}
		}

		/// <summary>
		/// close runs before SuppressFinalize. If close throws, the finalizer stays registered and
		/// will try close again.
		/// </summary>
		public void Dispose() {
			close();
			System.GC.SuppressFinalize(this);
		}
	}
}
