// STAND-IN for the XF engine's COM server ("XF Rendering Services", interop namespace XFComLib),
// which does not exist here. Written from the callers in this repository, with only the members
// they call. It is not the real engine: it renders by the plain rules in the README ("Engine
// stand-ins"), one page per page-sequence and a text rendering, so that every job can run and its
// result can be checked. stubs/XFSrvLib, the in-process engine, follows the same rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using ComStream = System.Runtime.InteropServices.ComTypes.IStream;
using UCOMIStream = System.Runtime.InteropServices.UCOMIStream;

namespace XFComLib
{
    public enum XFLogFormat { Text = 0, XML = 1, Xml = XML }

    public interface IXFRenderer
    {
        dynamic outputFormat { get; set; }
        object inputFormat { get; set; }
        string encoding { get; set; }
        string baseUrl { get; set; }
        int timeout { get; set; }
        XFLogFormat logFormat { get; set; }
        string renderedImagesBaseUrl { get; set; }
        string renderedImagesFolder { get; set; }
        string log { get; }
        int pageCount { get; }
        IImageCollection renderedImages { get; }
        double get_pageWidth(int idx);
        double get_pageHeight(int idx);
        void setProperty(string name, object value);
        void load(object input);
        void loadUrl(string url);
        void printTo(string printerName, object printMode);
        void sendFax();
        void exportTo(object output);
        void render(object input, object output);
        void renderUrl(string url, object output);
    }

    public interface IXFMergeContext
    {
        dynamic outputFormat { get; set; }
        object output { get; set; }
        void setProperty(string name, object value);
        void close();
    }

    public interface IImageCollection
    {
        int Count { get; }
        IImageItem this[int index] { get; }
    }

    public interface IImageItem
    {
        object stream { get; }
        string name { get; }
    }

    [ComVisible(true)]
    public class ComIdentity { }

    /// <summary>
    /// Under Mono a class derived from a COM import class is a COM object, so that
    /// Marshal.ReleaseComObject accepts it, once the static constructor of each concrete class has
    /// registered how its COM identity is made.
    /// </summary>
    public abstract class ComObject : ComObjectBase
    {
        protected static void RegisterCreation()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(outer => Marshal.GetIUnknownForObject(new ComIdentity()));
        }
    }

    /// <summary>A loaded document: its pages' text, the first page master's size, its images.</summary>
    internal class Document
    {
        internal readonly List<string> Pages = new List<string>();
        internal readonly List<string> ImageSources = new List<string>();
        internal double Width = 612, Height = 792;
        internal string Folder;

        /// <summary>Input is an XML string, a COM stream, or with isUrl a path or file URL.</summary>
        internal static Document Load(object input, bool isUrl)
        {
            XmlDocument xml = new XmlDocument();
            Document doc = new Document();
            if (isUrl)
            {
                string path = LocalPath((string)input);
                xml.Load(path);
                doc.Folder = Path.GetDirectoryName(Path.GetFullPath(path));
            }
            else if (input is string text)
                xml.LoadXml(text);
            else
                xml.Load(new MemoryStream(Streams.ReadAll(input)));

            XmlNodeList sequences = xml.SelectNodes("//*[local-name()='page-sequence']");
            if (sequences.Count == 0)
                doc.Pages.Add(Normalize(xml.DocumentElement.InnerText));
            foreach (XmlNode sequence in sequences)
                doc.Pages.Add(Normalize(sequence.InnerText));

            XmlElement master = (XmlElement)xml.SelectSingleNode("//*[local-name()='simple-page-master']");
            if (master != null)
            {
                doc.Width = Length(master.GetAttribute("page-width"), doc.Width);
                doc.Height = Length(master.GetAttribute("page-height"), doc.Height);
            }
            foreach (XmlElement image in xml.SelectNodes("//*[local-name()='external-graphic' or local-name()='img'][@src]"))
                doc.ImageSources.Add(image.GetAttribute("src").Trim().Replace("url(", "").TrimEnd(')').Trim('\'', '"'));
            return doc;
        }

        internal static string LocalPath(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : url;
        }

        static string Normalize(string text)
        {
            return string.Join(" ", text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>A length in points from "8.5in", "21cm", "210mm" or "612pt".</summary>
        static double Length(string value, double fallback)
        {
            string[] units = { "pt", "in", "cm", "mm" };
            double[] points = { 1, 72, 72 / 2.54, 72 / 25.4 };
            for (int i = 0; i != units.Length; i++)
                if (value.EndsWith(units[i]))
                    return double.Parse(value.Substring(0, value.Length - 2), System.Globalization.CultureInfo.InvariantCulture) * points[i];
            return fallback;
        }

        /// <summary>The output format's name, as the caller's own enum gives it; DEFAULT is PDF.</summary>
        internal static string FormatName(object format)
        {
            return format == null || format.ToString() == "DEFAULT" ? "PDF" : format.ToString();
        }

        internal byte[] Render(string name)
        {
            StringBuilder text = new StringBuilder();
            text.AppendFormat("XF {0} {1} page(s)\n", name, Pages.Count);
            foreach (string page in Pages)
                text.Append(page).Append('\n');
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        internal void CheckPage(int idx)
        {
            if (idx < 0 || idx >= Pages.Count)
                throw new COMException(string.Format("Page index {0} is out of range.", idx));
        }
    }

    /// <summary>Reads and writes the callers' COM streams, file paths and merge contexts.</summary>
    internal static class Streams
    {
        internal static byte[] ReadAll(object stream)
        {
            ComStream com = stream as ComStream;
            UCOMIStream ucom = stream as UCOMIStream;
            MemoryStream data = new MemoryStream();
            byte[] buffer = new byte[81920];
            IntPtr count = Marshal.AllocHGlobal(8);
            try
            {
                if (com != null) com.Seek(0, 0, IntPtr.Zero); else ucom.Seek(0, 0, IntPtr.Zero);
                while (true)
                {
                    if (com != null) com.Read(buffer, buffer.Length, count); else ucom.Read(buffer, buffer.Length, count);
                    int read = Marshal.ReadInt32(count);
                    if (read <= 0)
                        return data.ToArray();
                    data.Write(buffer, 0, read);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(count);
            }
        }

        internal static void Write(object output, byte[] data)
        {
            if (output is string path)
                File.WriteAllBytes(Document.LocalPath(path), data);
            else if (output is ComStream com)
                com.Write(data, data.Length, IntPtr.Zero);
            else
                ((UCOMIStream)output).Write(data, data.Length, IntPtr.Zero);
        }

        /// <summary>The print spool: $XF_SPOOL_DIR, else xf-spool in the temp folder.</summary>
        internal static string Spool(string folder)
        {
            string root = Environment.GetEnvironmentVariable("XF_SPOOL_DIR") ?? Path.Combine(Path.GetTempPath(), "xf-spool");
            return Directory.CreateDirectory(Path.Combine(root, folder)).FullName;
        }

        internal static byte[] Join(List<byte[]> parts)
        {
            MemoryStream all = new MemoryStream();
            foreach (byte[] part in parts)
                all.Write(part, 0, part.Length);
            return all.ToArray();
        }
    }

    /// <summary>The engine log, given out as XML in the namespace Galvavio.XF reads.</summary>
    internal class EngineLog
    {
        readonly List<string[]> events = new List<string[]>();

        internal void Add(string severity, string message)
        {
            lock (events)
                events.Add(new[] { severity, message });
        }

        internal COMException Fail(Exception e)
        {
            Add("Error", e.Message);
            return new COMException(e.Message, e);
        }

        /// <summary>Loads a document; a failure is logged and thrown with the parser's message.</summary>
        internal Document Load(object input, bool isUrl)
        {
            try
            {
                return Document.Load(input, isUrl);
            }
            catch (Exception e)
            {
                throw Fail(e);
            }
        }

        internal string Xml
        {
            get
            {
                StringBuilder text = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    writer.WriteStartElement("log", "http://www.galvavio.com/xlog");
                    lock (events)
                        foreach (string[] e in events)
                        {
                            writer.WriteStartElement("event", "http://www.galvavio.com/xlog");
                            writer.WriteAttributeString("severity", e[0]);
                            writer.WriteAttributeString("message", e[1]);
                            writer.WriteEndElement();
                        }
                    writer.WriteEndElement();
                }
                return text.ToString();
            }
        }
    }

    public class XFRendererClass : ComObject, IXFRenderer
    {
        static XFRendererClass() { RegisterCreation(); }

        readonly Hashtable properties = new Hashtable();
        readonly EngineLog events = new EngineLog();
        readonly ImageCollection images = new ImageCollection();
        object format;
        Document document;

        public dynamic outputFormat { get { return format; } set { format = value; } }
        public object inputFormat { get; set; }
        public string encoding { get; set; }
        public string baseUrl { get; set; }
        public int timeout { get; set; }
        public XFLogFormat logFormat { get; set; }
        public string renderedImagesBaseUrl { get; set; }
        public string renderedImagesFolder { get; set; }
        public string log { get { return events.Xml; } }
        public IImageCollection renderedImages { get { return images; } }
        public int pageCount { get { return Loaded.Pages.Count; } }

        public double get_pageWidth(int idx)
        {
            Loaded.CheckPage(idx);
            return document.Width;
        }

        public double get_pageHeight(int idx)
        {
            Loaded.CheckPage(idx);
            return document.Height;
        }

        public void setProperty(string name, object value) { properties[name] = value; }

        public void load(object input) { Load(input, false); }

        public void loadUrl(string url) { Load(url, true); }

        void Load(object input, bool isUrl)
        {
            document = null;
            document = events.Load(input, isUrl);
        }

        Document Loaded
        {
            get
            {
                if (document == null)
                    throw events.Fail(new InvalidOperationException("No document is loaded."));
                return document;
            }
        }

        /// <summary>Renders the loaded document; HTML output also renders its images.</summary>
        byte[] Render(object format)
        {
            string name = Document.FormatName(format);
            byte[] rendering = Loaded.Render(name);
            images.Clear();
            if (name == "HTML")
                foreach (string source in document.ImageSources)
                {
                    string path = Path.Combine(Document.LocalPath(baseUrl ?? document.Folder ?? Environment.CurrentDirectory), Document.LocalPath(source));
                    if (!File.Exists(path))
                        continue;
                    if (renderedImagesFolder != null)
                        File.Copy(path, Path.Combine(renderedImagesFolder, Path.GetFileName(path)), true);
                    else
                        images.Add(new ImageItem(Path.GetFileName(path), File.ReadAllBytes(path)));
                }
            events.Add("Information", string.Format("Rendered {0} page(s)", document.Pages.Count));
            return rendering;
        }

        public void exportTo(object output)
        {
            try
            {
                XFMergeContextClass context = output as XFMergeContextClass;
                if (context != null)
                    context.Add(Render(context.Format() ?? format));
                else
                    Streams.Write(output, Render(format));
            }
            catch (COMException) { throw; }
            catch (Exception e) { throw events.Fail(e); }
        }

        public void render(object input, object output)
        {
            load(input);
            exportTo(output);
        }

        public void renderUrl(string url, object output)
        {
            loadUrl(url);
            exportTo(output);
        }

        public void printTo(string printerName, object printMode)
        {
            string folder = Streams.Spool(printerName);
            exportTo(Path.Combine(folder, (Directory.GetFiles(folder, "*.prn").Length + 1) + ".prn"));
        }

        public void sendFax()
        {
            string number = properties["FaxRecipientNumber"] as string;
            if (string.IsNullOrEmpty(number))
                throw events.Fail(new ArgumentException("The FaxRecipientNumber property is missing."));
            exportTo(Path.Combine(Streams.Spool("fax"), number + ".fax"));
        }
    }

    public class XFRenderer : XFRendererClass
    {
        static XFRenderer() { RegisterCreation(); }
    }

    public class XFMergeContextClass : ComObject, IXFMergeContext
    {
        static XFMergeContextClass() { RegisterCreation(); }

        readonly List<byte[]> documents = new List<byte[]>();
        readonly Hashtable properties = new Hashtable();
        object format;

        public dynamic outputFormat { get { return format; } set { format = value; } }
        public object output { get; set; }

        // Another stand-in object's fields can't be read from outside it: under Mono it is a proxy.
        internal object Format() { return format; }

        public void setProperty(string name, object value) { properties[name] = value; }

        internal void Add(byte[] rendering) { documents.Add(rendering); }

        /// <summary>Writes every document exported into the context, in order.</summary>
        public void close()
        {
            if (output != null)
                Streams.Write(output, Streams.Join(documents));
        }
    }

    public class XFDALJobClass : ComObject
    {
        static XFDALJobClass() { RegisterCreation(); }

        readonly List<byte[]> renderings = new List<byte[]>();
        readonly List<string> ids = new List<string>();
        readonly Hashtable properties = new Hashtable();
        readonly EngineLog events = new EngineLog();
        object output;

        public string log { get { return events.Xml; } }

        public void setProperty(string name, string value) { properties[name] = value; }

        /// <summary>
        /// Takes the job XML (a string or a stream), which it renders first, and the output (a path
        /// or a stream).
        /// </summary>
        public void begin(object jobXml, object output)
        {
            Add(events.Load(jobXml, false));
            this.output = output;
        }

        void Add(Document doc)
        {
            renderings.Add(doc.Render("PDF"));
            events.Add("Information", string.Format("Rendered {0} page(s)", doc.Pages.Count));
        }

        /// <summary>Renders a document (a path or a stream) with its properties "k=v;k=v".</summary>
        public void addDocument(object document, string properties)
        {
            Document doc = events.Load(document, document is string);
            string id = null;
            foreach (string pair in (properties ?? "").Split(';'))
                if (pair.StartsWith("id="))
                    id = pair.Substring(3);
            Add(doc);
            ids.Add(id);
        }

        public void end()
        {
            Streams.Write(output, Streams.Join(renderings));
            foreach (string id in ids)
                events.Add("Information", string.Format("Document {0} added to the output", id));
        }
    }

    public class ImageCollection : ComObject, IImageCollection
    {
        static ImageCollection() { RegisterCreation(); }

        readonly List<IImageItem> items = new List<IImageItem>();

        public int Count { get { return items.Count; } }
        public IImageItem this[int index] { get { return items[index]; } }

        internal void Add(IImageItem item) { items.Add(item); }
        internal void Clear() { items.Clear(); }
    }

    public class ImageItem : ComObject, IImageItem
    {
        static ImageItem() { RegisterCreation(); }

        readonly byte[] data;

        internal ImageItem(string name, byte[] data)
        {
            this.name = name;
            this.data = data;
        }

        public string name { get; private set; }
        public object stream { get { return new ImageStream(data); } }
    }

    /// <summary>A rendered image's bytes as the COM stream the callers read (Seek, Stat, Read).</summary>
    public class ImageStream : ComObject, UCOMIStream
    {
        static ImageStream() { RegisterCreation(); }

        readonly MemoryStream data;

        internal ImageStream(byte[] bytes) { data = new MemoryStream(bytes, false); }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = data.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, read);
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = data.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
                Marshal.WriteInt64(plibNewPosition, position);
        }

        public void Stat(out System.Runtime.InteropServices.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.STATSTG();
            pstatstg.cbSize = data.Length;
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
        public void Revert() { throw new NotSupportedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void Clone(out UCOMIStream ppstm) { throw new NotSupportedException(); }
    }
}
