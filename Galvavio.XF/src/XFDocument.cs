using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Web;

namespace Galvavio.XF
{
    /// <summary>
    /// Public entry point: holds settings locally and copies them onto a fresh native wrapper at
    /// each load and before each output call, so settings changed after Load still take effect on
    /// export.
    /// </summary>
    [Serializable]
    public class XFDocument : IDisposable
    {
        /// <summary>
        /// Initial capacity of the memory stream used for HTTP output (10 * 1024 = 10240 bytes);
        /// the stream grows past it as needed.
        /// </summary>
        private const int BUFFER_SIZE = 10 * 1024;

        private Hashtable properties;
        private Log logValue;
        private string logXml;
        private XFWrapper wrapper;

        private OutputFormat outputFormat;
        private InputFormat inputFormat;
        private string baseUrl;
        private Encoding encodingOverride;
        private int timeoutVal;

        public XFDocument()
        {
            inputFormat = InputFormat.AUTO;
            outputFormat = OutputFormat.DEFAULT;
            encodingOverride = null;
            baseUrl = null;
            properties = new Hashtable();
        }

        /// <summary>
        /// The finalizer and Dispose share releaseResources, which nulls the wrapper so a second
        /// release does nothing.
        /// </summary>
        ~XFDocument()
        {
            releaseResources();
        }

        public void Dispose()
        {
            releaseResources();
            GC.SuppressFinalize(this);
        }

        private void releaseResources()
        {
            if (wrapper != null)
            {
                wrapper.Dispose();
                wrapper = null;
            }
        }

        /// <summary>
        /// Contains information about the transformation, including any errors
        /// and warnings.
        /// </summary>
        public Log Log
        {
            get
            {
                // The log XML is deserialized lazily, on first read after a load, and cached until
                // the next load resets it.
                if (logValue == null && logXml != null)
                {
                    XmlSerializer ls = new XmlSerializer(typeof(Log));
                    logValue = (Log)ls.Deserialize(new StringReader(logXml));
                }
                return logValue;
            }
        }

        public Encoding EncodingOverride
        {
            get
            {
                return encodingOverride;
            }
            set
            {
                encodingOverride = value;
            }
        }

        public string BaseUrl
        {
            get
            {
                return baseUrl;
            }
            set
            {
                baseUrl = value;
            }
        }

        public InputFormat InputFormat
        {
            get
            {
                return inputFormat;
            }
            set
            {
                inputFormat = value;
            }
        }

        public OutputFormat OutputFormat
        {
            get
            {
                return outputFormat;
            }
            set
            {
                outputFormat = value;
            }
        }

        public int Timeout
        {
            get
            {
                return timeoutVal;
            }
            set
            {
                timeoutVal = value;
            }
        }

        /// <summary>
        /// Properties are stored by name, so the last value set for a name wins whatever its type.
        /// A null name throws from Hashtable.
        /// </summary>
        public void SetProperty(string name, int val)
        {
            if (!properties.ContainsKey(name))
                properties.Add(name, val);
            else
                properties[name] = val;
        }

        /// <summary>
        /// Bool values are stored but updateProperties has no bool branch, so they never reach the
        /// engine; they are read back only locally, for example AutoFlushResponse.
        /// </summary>
        public void SetProperty(string name, bool val)
        {
            if (!properties.ContainsKey(name))
                properties.Add(name, val);
            else
                properties[name] = val;
        }

        public void SetProperty(string name, string val)
        {
            if (!properties.ContainsKey(name))
                properties.Add(name, val);
            else
                properties[name] = val;
        }

        public void SetProperty(string name, double val)
        {
            if (!properties.ContainsKey(name))
                properties.Add(name, val);
            else
                properties[name] = val;
        }

        /// <summary>
        /// Transforms the loaded document and sends it to the printer
        /// specified by name using the specified mode.
        /// </summary>
        /// <param name="printerName">The printer name of the printer</param>
        /// <param name="mode">The print mode</param>
        /// <exception cref="System.Exception">
        /// Thrown when no document has been loaded.
        /// </exception>
        public void PrintTo(string printerName, PrintMode mode)
        {
            if (wrapper == null)
                throw new Exception("You must first load a valid document using Load() or LoadUrl().");

            updateProperties(wrapper);

            wrapper.printTo(printerName, mode);
        }

        /// <summary>
        /// Transforms the loaded document and sends it as a fax to the recipient
        /// specified in the <see cref="FaxReceiver"/> parameter.
        /// </summary>
        /// <param name="faxSender">Information that will be sent to the fax machine (sender name, company name)</param>
        /// <param name="faxRecipient">Information required to identify the recipient on the fax machine</param>
        /// <exception cref="System.Exception">
        /// Thrown when no document has been loaded<br/>
        /// -or-<br/>
        /// the recipient fax number is missing.
        /// </exception>
        public void SendFax (FaxSender faxSender, FaxReceiver faxRecipient)
        {
            if (wrapper == null)
                throw new Exception ("You must first load a valid document using Load() or LoadUrl().");

            // Only the number is checked; sender fields and the recipient name may be null and are
            // stored as such.
            if (faxRecipient.FaxNumber == null )
                throw new Exception("Recipient number is mandatory.");

            // These values stay in the property table after the call, so later exports also send
            // them to the engine.
            SetProperty("FaxSenderName", faxSender.Name);
            SetProperty("FaxSenderCompany", faxSender.Company);
            SetProperty("FaxRecipientName", faxRecipient.Name);
            SetProperty("FaxRecipientNumber", faxRecipient.FaxNumber);

            updateProperties (wrapper);

            wrapper.sendFax();
        }

        /// <summary>
        /// This function will transform the document into the specified target format.
        /// An explicit encoding can be set using the
        /// <see cref="EncodingOverride">EncodingOverride</see> property. 
        /// </summary>
        /// <param name="outputFileName">
        /// Output file to save the result of the transformation.
        /// </param>
        /// <exception cref="System.Exception">
        /// Thrown when no document has been loaded.
        /// </exception>
        public void ExportTo (string outputFileName)
        {
            if (wrapper == null)
                throw new Exception ("You must first load a valid document using Load() or LoadUrl().");

            updateProperties (wrapper);

            wrapper.exportToFile (outputFileName);
        }

        /// <summary>
        /// Transform the document into the specified target output format and save
        /// the result into the provided stream. An explicit encoding can be set using the
        /// <see cref="EncodingOverride">EncodingOverride</see> property. 
        /// </summary>
        /// <param name="outputStream">The stream that will recieve the transformed data.</param>
        /// <exception cref="System.Exception">
        /// Thrown when no document has been loaded.
        /// </exception>
        public void ExportTo(Stream outputStream)
        {
            if (wrapper == null)
                throw new Exception ("You must first load a valid document using Load() or LoadUrl().");

            updateProperties (wrapper);

            wrapper.exportToStream(outputStream);
        }

        /// <summary>
        /// Transform the document into the specified target output format.
        /// The generated document will be attached to the HTTP response. 
        /// </summary>
        /// <exception cref="System.Exception">
        /// Thrown when no document has been loaded.
        /// </exception>
        public void ExportTo(HttpResponse response)
        {
            if (wrapper == null)
                throw new Exception ("You must first load a valid document using Load() or LoadUrl().");

            // Properties are pushed here and again just before the export.
            updateProperties (wrapper);

            MemoryStream stm = new MemoryStream(BUFFER_SIZE);

            updateProperties(wrapper);
            wrapper.exportToStream(stm);

            // The whole document is buffered in memory before anything is written to the response.
            HttpUtils.writeMemoryStreamToHttpResponse(stm, response, this.outputFormat, this.getAutoflushResponse());
        }

        /// <summary>
        /// Transform the document into the specified target output format and save
        /// the result into the destination of the given merge context.
        /// </summary>
        /// <param name="ctx">Context that receives the transformed document</param>
        /// <exception cref="System.Exception">
        /// Thrown when no document has been loaded.
        /// </exception>
        public void ExportTo (XFMergeContext ctx)
        {
            if (wrapper == null)
                throw new Exception ("You must first load a valid document using Load() or LoadUrl().");

            updateProperties (wrapper);

            wrapper.exportToMergeContext(ctx);
        }

        /// <summary>
        /// Draws a page of the loaded document on the given drawing canvas.
        /// </summary>
        /// <param name="g">Object used to draw the page on</param>
        /// <param name="pageIdx">Page number to render</param>
        public void RenderPage (System.Drawing.Graphics g, int pageIdx)
		{
            if (wrapper == null)
                throw new Exception ("You must first load a valid document using Load() or LoadUrl().");

            updateProperties(wrapper);

            wrapper.renderPage(g, pageIdx);
		}// RenderPage


        /// <summary>
        /// Returns the number of pages of the loaded document.
        /// This function is useful for paging implementations.
        /// </summary>
        /// <returns>
        /// The number of pages.
        /// </returns>
        public int GetPageCount()
        {
            // Page queries do not push properties, so they reflect the settings in force at the
            // last load or output call.
            if (wrapper == null)
                throw new Exception ("You must first load a valid document using Load() or LoadUrl().");

            return wrapper.getPageCount();
        }// GetPageCount

        public double GetPageWidth(int idx)
        {
            if (wrapper == null)
                throw new Exception ("You must first load a valid document using Load() or LoadUrl().");

            return wrapper.getPageWidth(idx);
        }

        public double GetPageHeight(int idx)
        {
            if (wrapper == null)
                throw new Exception ("You must first load a valid document using Load() or LoadUrl().");

            return wrapper.getPageHeight(idx);
        }

        /// <summary>
        /// Each load disposes the previous wrapper before it replaces it.
        /// </summary>
        public void LoadUrl(string url)
        {
            releaseResources();
            // A null location is passed when no remote server property was set.
            wrapper = new XFWrapper (getComObjectLocation());

            // The log is captured in finally so that Log holds the engine's messages even when
            // loading throws.
            try
            {
                updateProperties(wrapper);
                wrapper.loadUrl(url);
            }
            finally
            {
                loadLog(wrapper);
            }
        }// loadUrl

        public void Load(string xml)
        {
            releaseResources();
            wrapper = new XFWrapper (getComObjectLocation());

            try
            {
                updateProperties(wrapper);
                wrapper.loadXml(xml);
            }
            finally
            {
                loadLog(wrapper);
            }
        }

        public void Load(System.IO.Stream inputStream)
        {
            releaseResources();
            wrapper = new XFWrapper (getComObjectLocation());

            try
            {
                updateProperties(wrapper);
                wrapper.loadStream(inputStream);
            }
            finally
            {
                loadLog(wrapper);
            }
        }

        private void updateProperties(XFWrapper engine)
        {
            // AUTO, DEFAULT and a null base URL or encoding mean "leave the engine's own value",
            // so a value set once cannot be cleared back by setting the default.
            if (inputFormat != InputFormat.AUTO)
                engine.inputFormat = inputFormat;

            if (outputFormat != OutputFormat.DEFAULT)
                engine.outputFormat = outputFormat;

            if (baseUrl != null)
                engine.baseUrl = baseUrl;

            if (encodingOverride != null)
                engine.encoding = encodingOverride.WebName;

            // The timeout is always sent, including the default of zero.
            engine.timeout = timeoutVal;

            ICollection keys = properties.Keys;
            foreach (string key in keys)
            {
                object val = properties[key];
                // Only int, double and string values are forwarded; bool and any other type are
                // skipped without notice.
                if (val is int)
                    engine.setIntProperty(key, (int)val);
                else if (val is double)
                    engine.setDoubleProperty(key, (double)val);
                else if (val is string)
                    engine.setStringProperty(key, (string)val);
            }
        }

        private string getComObjectLocation()
        {
            // The cast throws if this property was stored as a non-string value.
            if (properties.ContainsKey(XFWrapper.PROP_REMOTE_COM_SERVER))
                return (string)properties[XFWrapper.PROP_REMOTE_COM_SERVER];

            return null;
        }

        private void loadLog(XFWrapper engine)
        {
            // The cached Log is dropped so the next read parses the new XML.
            logValue = null;
            logXml = engine.log;
        }

        /// <summary>
        /// Without an explicit AutoFlushResponse, HTML output is not flushed and every other format
        /// is. An explicit value that is not a bool counts as false.
        /// </summary>
        private bool getAutoflushResponse()
        {
            object propertyValue = properties["AutoFlushResponse"];
            if (propertyValue == null)
            {
                if (outputFormat == OutputFormat.HTML)
                    return false;
                return true;
            }
            else
            {
                if (!(propertyValue is bool))
                    return false;
                return (bool)propertyValue;
            }
        }
    }
}
