/*
 * Renders XML text, input streams or URLs into the chosen output format by driving an XFCore
 * engine, in one of two ways. Each render or renderUrl call creates its own engine, configures it,
 * loads, exports, records the log and disposes the engine in a finally block. Calling load or
 * loadUrl instead keeps the engine in t_renderer, so later print, fax, export and page queries
 * work on that loaded document until the next load or dispose. Settings kept in fields and in the
 * properties table are copied to the engine by updateRenderingProperties before loads and outputs.
 * HttpResponse overloads render into a MemoryStream first and then write it out with a content
 * type and length.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Collections;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using Galvavio.XF;

namespace Galvavio.XF {
	/// <summary>
	/// Obsolete. Use Galvavio.XF.XFEngine and Galvavio.XF.XFDocument instead.
	/// </summary>
	[Serializable]
	[Obsolete("Use instead XFEngine or XFDocument from Zensatec.XF.x.x.dll")]
	public class XFRenderer: IDisposable {
		#region OutputFormat enum
		/// <summary>
		/// Values are set explicitly and are not in declaration order (AFP is 13, ZLAYOUT is 14),
		/// so existing numbers must stay as they are; outputMimeType sends DEFAULT, and any value
		/// it does not list, to application/pdf.
		/// </summary>
		public enum OutputFormat {
			BITMAP = 1,
			GIF = 2,
			PNG = 3,
			JPEG = 4,
			PDF = 5,
			DEFAULT = 6,
			HTML = 7,
			POSTSCRIPT = 8,
			SVG = 9,
			TIFF = 10,
			PCL = 11,
			LAYOUT = 12,
			ZLAYOUT = 14,
			AFP = 13,
			TEXT = 15,
			XSLFO = 16
		}
		#endregion
		#region PrintMode enum
		public enum PrintMode {
			POSTSCRIPT = 1,
			PCL = 2,
			GDI = 3
		}
		#endregion
		#region InputFormat enum
		public enum InputFormat {
			AUTO = 1,
			SVG = 2,
			XSLFO = 3,
			XCHART = 4,
			LAYOUT = 6,
			ZLAYOUT = 7,
			XHTML = 8,
			RTF = 9,
			WORDML = 10
		}
		#endregion

		#region constants and private fields

		/// <summary>
		/// Only the starting capacity of the buffer used by the HttpResponse overloads; the
		/// MemoryStream grows past it for larger output.
		/// </summary>
		private const int BUFFER_SIZE = 10*1024;

		/// <summary>
		/// logXml holds the raw log text taken from the last engine; logValue caches its parsed
		/// form and is reset by loadLog so the next read of log parses the new text.
		/// </summary>
		private Log logValue = null;
		private string logXml = null;
		private OutputFormat outputFormatVal = OutputFormat.DEFAULT;
		private InputFormat inputFormatVal = InputFormat.AUTO;
		private Encoding encodingVal = null;
		private string baseUrlVal = null;
		/// <summary>
		/// Passed to the engine on every update even when it is 0, unlike the string settings,
		/// which are skipped while null.
		/// </summary>
		private int timeoutVal = 0;

		private string renderedImagesBaseUrlVal = null;
		private string renderedImagesFolderVal = null;
		/// <summary>
		/// Entries are never removed here, so image names from earlier renders stay unless a later
		/// image with the same name replaces them.
		/// </summary>
		private Hashtable renderedImagesStreamsVal = new Hashtable();

		/// <summary>
		/// Holds int, double, string and bool values by name; setting a name again overwrites it.
		/// Only int, double and string values reach the engine, while the bool AutoFlushResponse is
		/// read by writeMemoryStreamToHttpResponse.
		/// </summary>
		private Hashtable properties = new Hashtable();

		/// <summary>
		/// Not serialized, so a deserialized instance has no loaded document and needs load or
		/// loadUrl before output calls.
		/// </summary>
		[NonSerialized]
		private XFCore t_renderer = null;

		#endregion

		public XFRenderer() {
		}

		/// <summary>
		/// Releases a kept engine when Dispose was never called.
		/// </summary>
		~XFRenderer() {
			dispose();
		}

		#region one step rendering

		public void render(string xml, string outputFileName) {
			XFCore renderer = instantiateEngine();

			try {
				updateRenderingProperties(renderer);
				// Set after the user properties are applied, so it overrides any
				// RenderDocumentNoCache value passed to setProperty.
				renderer.setStringProperty("RenderDocumentNoCache", "true");
				renderer.loadXml(xml);
				renderer.exportToFile(outputFileName);

			} finally {
				// Runs even when loading or exporting throws, so the engine's log stays readable
				// for the failure before the engine is disposed.
				loadLog(renderer);
				renderer.Dispose();
			}
		}

		/// <summary>
		/// Unlike the file overload, this one also copies HTML images into renderedImagesStreams.
		/// </summary>
		public void render(string xml, Stream outputStream) {
			XFCore renderer = instantiateEngine();

			try {
				updateRenderingProperties(renderer);
				renderer.setStringProperty("RenderDocumentNoCache", "true");
				renderer.loadXml(xml);
				renderer.exportToStream(outputStream);
				transferSubdocuments(renderer);

			} finally {
				loadLog(renderer);
				renderer.Dispose();
			}
		}

		/// <summary>
		/// Buffering first means the full length is known for the Content-Length header before
		/// anything is written.
		/// </summary>
		public void render(string xml, HttpResponse response) {
			MemoryStream mem = new MemoryStream(BUFFER_SIZE);
			render(xml, mem);
			writeMemoryStreamToHttpResponse(mem, response);
		}

		public void render(Stream inputStream, string outputFileName) {
			XFCore renderer = instantiateEngine();

			try {
				updateRenderingProperties(renderer);
				renderer.setStringProperty("RenderDocumentNoCache", "true");
				renderer.loadStream(inputStream);
				renderer.exportToFile(outputFileName);

			} finally {
				loadLog(renderer);
				renderer.Dispose();
			}
		}

		public void render(Stream inputStream, Stream outputStream) {
			XFCore renderer = instantiateEngine();

			try {
				updateRenderingProperties(renderer);
				renderer.setStringProperty("RenderDocumentNoCache", "true");
				renderer.loadStream(inputStream);
				renderer.exportToStream(outputStream);
				transferSubdocuments(renderer);

			} finally {
				loadLog(renderer);
				renderer.Dispose();
			}
		}

		public void render(Stream inputStream, HttpResponse response) {
			MemoryStream mem = new MemoryStream(BUFFER_SIZE);
			render(inputStream, mem);
			writeMemoryStreamToHttpResponse(mem, response);
		}

		/// <summary>
		/// RenderDocumentNoCache is not forced here, so a value set through setProperty applies.
		/// </summary>
		public void renderUrl(string url, string outputFileName) {
			XFCore renderer = instantiateEngine();

			try {
				updateRenderingProperties(renderer);
				renderer.loadUrl(url);
				renderer.exportToFile(outputFileName);
				transferSubdocuments(renderer);

			} finally {
				loadLog(renderer);
				renderer.Dispose();
			}
		}
		
		public void renderUrl(string url, Stream outputStream) {
			XFCore renderer = instantiateEngine();

			try {
				updateRenderingProperties(renderer);
				renderer.loadUrl(url);
				renderer.exportToStream(outputStream);
				transferSubdocuments(renderer);

			} finally {
				loadLog(renderer);
				renderer.Dispose();
			}
		}

		public void renderUrl(string url, HttpResponse response) {
			MemoryStream mem = new MemoryStream(BUFFER_SIZE);
			renderUrl(url, mem);
			writeMemoryStreamToHttpResponse(mem, response);
		}

		#endregion
		#region properties

		/// <summary>
		/// Stored only; it reaches the engine at the next load, render or output call.
		/// </summary>
		public void setProperty(string name, int val) => properties[name] = val;

		public void setProperty(string name, bool val) => properties[name] = val;

		public void setProperty(string name, string val) => properties[name] = val;

		public void setProperty(string name, double val) => properties[name] = val;

		public OutputFormat outputFormat {
			get { return outputFormatVal; }
			set { outputFormatVal = value; }
		}

		public InputFormat inputFormat {
			set { inputFormatVal = value; }
		}

		public Encoding encoding {
			set { encodingVal = value; }
		}

		public string baseUrl {
			get { return baseUrlVal; }
			set { baseUrlVal = value; }
		}

		public int timeout {
			get { return timeoutVal; }
			set { timeoutVal = value; }
		}

		/// <summary>
		/// For example, GIF gives image/gif, while DEFAULT has no case and gives application/pdf.
		/// </summary>
		public string outputMimeType {
			get {
				switch (outputFormat) {
				case OutputFormat.BITMAP:
					return "image/bmp";
				case OutputFormat.GIF:
					return "image/gif";
				case OutputFormat.JPEG:
					return "image/jpeg";
				case OutputFormat.PDF:
					return "application/pdf";
				case OutputFormat.PNG:
					return "image/png";
				case OutputFormat.TIFF:
					return "image/tiff";
				case OutputFormat.POSTSCRIPT:
					return "application/postscript";
				case OutputFormat.XSLFO:
					return "text/x-xslfo";
				case OutputFormat.PCL:
					return "application/vnd.hp-PCL";
				case OutputFormat.SVG:
					return "image/svg+xml";
				case OutputFormat.HTML:
					return "text/html";
				case OutputFormat.TEXT:
					return "text/plain";
				case OutputFormat.LAYOUT:
					return "application/xf-layout";
				case OutputFormat.ZLAYOUT:
					return "application/xf-zip-layout";
				case OutputFormat.AFP:
					return "application/vnd.ibm.modcap";
				default:
					return "application/pdf";
				}
			}
		}

		public string renderedImagesBaseUrl {
			get { return renderedImagesBaseUrlVal; }
			set { renderedImagesBaseUrlVal = value; }
		}

		public string renderedImagesFolder {
			get { return renderedImagesFolderVal; }
			set { renderedImagesFolderVal = value; }
		}

		/// <summary>
		/// Filled only for HTML output when renderedImagesFolder is null, keyed by image name; an
		/// image with the name of an earlier one replaces it.
		/// </summary>
		public Hashtable renderedImagesStreams {
			get { return renderedImagesStreamsVal; }
		}

		public Log log {
			get {
				// Parses on first read after a load or render; later reads return the cached
				// object until loadLog clears it. Returns null when no log text was captured.
				if (logValue == null && logXml != null) {
					XmlSerializer s = new XmlSerializer(typeof(Log));
					logValue = (Log)s.Deserialize(new StringReader(logXml));
				}
				return logValue;
			}
		}

		#endregion
		#region methods

		#region load

		/// <summary>
		/// The engine is kept in t_renderer so print, fax, export and page queries can reuse the
		/// loaded document. An engine from an earlier load is disposed before it is replaced.
		/// </summary>
		public void loadUrl(string url) {
			// If the engine's load throws, t_renderer stays set to the new engine, which keeps its
			// log and is released by the next load or dispose.
			dispose();
			t_renderer = instantiateEngine();

			try {
				updateRenderingProperties(t_renderer);
				t_renderer.loadUrl(url);
			} finally {
				loadLog(t_renderer);
			}
		}

		public void load(string xml) {
			dispose();
			t_renderer = instantiateEngine();

			try {
				updateRenderingProperties(t_renderer);
				t_renderer.loadXml(xml);
			} finally {
				loadLog(t_renderer);
			}
		}

		public void load(Stream inputStream) {
			dispose();
			t_renderer = instantiateEngine();

			try {
				updateRenderingProperties(t_renderer);
				t_renderer.loadStream(inputStream);
			} finally {
				loadLog(t_renderer);
			}
		}

		#endregion
		#region output methods

		public void printTo(string printerName, PrintMode mode) {
			// Output calls need a document loaded by load or loadUrl; page queries check the same
			// and skip the property update.
			if (t_renderer == null)	throw new Exception("You must first load a valid document using load() or loadUrl().");
			updateRenderingProperties(t_renderer);
			t_renderer.printTo(printerName, mode);
		}

		public void sendFax(FaxSender faxSender, FaxReceiver faxRecipient) {
			if (t_renderer == null)	throw new Exception("You must first load a valid document using load() or loadUrl().");
			// Only the recipient number is required; a null name or company is stored as null and
			// then skipped, because setRendererProperties passes on only int, double and string
			// values.
			if (faxRecipient.FaxNumber == null) throw new Exception("Recipient number is mandatory.");

			// These go into the shared properties table, so they stay set and are sent to the
			// engine on later renders too.
			setProperty("FaxSenderName", faxSender.Name);
			setProperty("FaxSenderCompany", faxSender.Company);
			setProperty("FaxRecipientName", faxRecipient.Name);
			setProperty("FaxRecipientNumber", faxRecipient.FaxNumber);

			updateRenderingProperties(t_renderer);
			t_renderer.sendFax();
		}

		public void exportTo(string outputFileName) {
			if (t_renderer == null)	throw new Exception("You must first load a valid document using load() or loadUrl().");
			updateRenderingProperties(t_renderer);
			t_renderer.exportToFile(outputFileName);
		}

		public void exportTo(Stream outputStream) {
			if (t_renderer == null)	throw new Exception("You must first load a valid document using load() or loadUrl().");
			updateRenderingProperties(t_renderer);
			t_renderer.exportToStream(outputStream);
			transferSubdocuments(t_renderer);
		}

		public void exportTo(XFMergeContext ctx) {
			if (t_renderer == null)	throw new Exception("You must first load a valid document using load() or loadUrl().");
			updateRenderingProperties(t_renderer);
			t_renderer.exportToMergeContext(ctx);
		}

		#endregion

		public int getPageCount() {
			if (t_renderer == null)	throw new Exception("You must first load a valid document using load() or loadUrl().");
			return t_renderer.getPageCount();
		}

		public double getPageWidth(int idx) {
			if (t_renderer == null)	throw new Exception("You must first load a valid document using load() or loadUrl().");
			return t_renderer.getPageWidth(idx);
		}

		public double getPageHeight(int idx) {
			if (t_renderer == null)	throw new Exception("You must first load a valid document using load() or loadUrl().");
			return t_renderer.getPageHeight(idx);
		}

		public void dispose() {
			// Nulls the field after disposing, so repeated calls and the finalizer do nothing
			// more.
			if (t_renderer != null) {
				t_renderer.Dispose();
				t_renderer = null;
			}
		}

		#endregion

		#region private methods

		private void writeMemoryStreamToHttpResponse(MemoryStream mem, HttpResponse response) {
			response.ContentType = outputMimeType;
			// MemoryStream.WriteTo writes the whole buffer whatever its position, so the length
			// and the written bytes match without rewinding.
			response.AddHeader("Content-Length", mem.Length.ToString());
			mem.WriteTo(response.OutputStream);
			
			// With no AutoFlushResponse set, HTML returns without flushing and every other format
			// flushes and ends the response; when it is set, only a bool true flushes and ends,
			// and any other value returns.
			object flush = properties["AutoFlushResponse"];
			if (flush == null) {
				if (outputFormat == OutputFormat.HTML) return;
			} else {
				if (!(flush is bool)) return;
				if (!((bool) flush)) return;
			}

			response.Flush();
			response.End();
		}

		private XFCore instantiateEngine() => new XFCore();

		private void updateRenderingProperties(XFCore renderer) {
			renderer.outputFormat = outputFormatVal;
			renderer.inputFormat = inputFormatVal;
			if (baseUrlVal != null) renderer.baseUrl = baseUrlVal;
			// WebName gives the name the engine receives, for example "utf-8" for Encoding.UTF8.
			if (encodingVal != null) renderer.encoding = encodingVal.WebName;
			if (renderedImagesBaseUrlVal != null) renderer.renderedImagesBaseUrl = renderedImagesBaseUrlVal;
			if (renderedImagesFolderVal != null) renderer.renderedImagesFolder = renderedImagesFolderVal;
			renderer.timeout = timeoutVal;

			setRendererProperties(renderer);
		}

		private void setRendererProperties(XFCore renderer) {
			ICollection keys = properties.Keys;
			// Keys are strings because every setProperty overload takes a string name.
			foreach (string key in keys) {
				object val = properties[key];
				if (val is int)
					renderer.setIntProperty(key, (int)val);
				else if (val is double)
					renderer.setDoubleProperty(key, (double)val);
				else if (val is string)
					renderer.setStringProperty(key, (string)val);
			}
		}

		private void transferSubdocuments(XFCore renderer) {
			// Images are collected only for HTML output that has no images folder; otherwise the
			// engine wrote them to disk.
			if (outputFormat != OutputFormat.HTML) return;
			if (renderedImagesFolderVal != null) return; // images were written to disk, no need to transfer
			
			// The count is read from the engine on each pass through the loop.
			for (int i=0; i!=renderer.getRenderedImagesCount(); i++) {
				Stream outStream = new MemoryStream();
				System.Runtime.InteropServices.UCOMIStream instream = renderer.getRenderedImageStream(i);
				
				try {
                    COMUtil.transfer(instream, outStream);
					// Keyed by image name, so a second image with the same name replaces the
					// first.
					renderedImagesStreamsVal[renderer.getRenderedImageName(i)] = outStream;
				} finally {
					// The COM stream is released in finally so it is freed even when the copy
					// throws.
					if (instream != null)
						System.Runtime.InteropServices.Marshal.ReleaseComObject(instream);
				}
			}
		}

		private void loadLog(XFCore renderer) {
			// Clearing the cache makes the next read of log parse this engine's log rather than
			// the previous one.
			logValue = null;
			logXml = renderer.log;
		}

		#endregion

		#region IDisposable implementation
		public void Dispose() {
			dispose();
			// The engine is already released, so the finalizer has nothing left to do.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
