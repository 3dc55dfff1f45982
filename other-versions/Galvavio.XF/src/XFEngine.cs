/*
 * Renders an input document to a file, a stream or a printer through the Galvavio.Ultrascale
 * Engine, using the format, base URL and printer settings kept on the instance. Every public
 * Render, RenderUrl and Print overload only prepares the input and output streams and then calls
 * the private render, which builds RenderingParameters from those settings. The static converters
 * translate this library's format enums into the Engine's and are shared with XFDocument and
 * XFMergeContext. Input must be set to something other than AUTO, and output to something other
 * than DEFAULT, or the converters throw XFException.
 */
using System;
using System.Collections;
using System.IO;
using Galvavio.Ultrascale;

namespace Galvavio.XF;

[Serializable]
[Obsolete]
public class XFEngine
{
    public string OutputMimeType
    {
        get
        {
            // Covers more formats than convertOutputFormat accepts: PNG gives image/png even
            // though rendering PNG throws. DEFAULT and any unlisted format fall back to
            // application/pdf.
            switch (outputFormat)
            {
                case OutputFormat.BITMAP: return "image/bmp";
                case OutputFormat.GIF: return "image/gif";
                case OutputFormat.JPEG: return "image/jpeg";
                case OutputFormat.PDF: return "application/pdf";
                case OutputFormat.PNG: return "image/png";
                case OutputFormat.TIFF: return "image/tiff";
                case OutputFormat.POSTSCRIPT: return "application/postscript";
                case OutputFormat.XSLFO: return "text/x-xslfo";
                case OutputFormat.PCL: return "application/vnd.hp-PCL";
                case OutputFormat.SVG: return "image/svg+xml";
                case OutputFormat.HTML: return "text/html";
                case OutputFormat.TEXT: return "text/plain";
                case OutputFormat.AFP: return "application/vnd.ibm.modcap";
                case OutputFormat.XPS: return "application/vnd.ms-xpsdocument";
                case OutputFormat.IOCA: return "application/vnd.ibm.iocap";
                case OutputFormat.INX: return "InDesign.Interchange";
                default: return "application/pdf";
            }
        }
    }

    private OutputFormat outputFormat;

    private InputFormat inputFormat;

    private string baseUrl;

    private string printer;

    private Hashtable properties;

    /// <summary>
    /// printer starts null and is set only by the Print methods.
    /// </summary>
    public XFEngine()
    {
        inputFormat = InputFormat.AUTO;
        outputFormat = OutputFormat.DEFAULT;
        baseUrl = null;
        properties = new Hashtable();
    }

    public void Render(string xml, string outputFileName)
    {
        // Encodes the string as UTF-8 before rendering; the Seek makes sure reading starts at byte
        // 0.
        byte[] inBuf = System.Text.Encoding.UTF8.GetBytes(xml);
        MemoryStream inStm = new MemoryStream(inBuf);
        inStm.Seek(0, SeekOrigin.Begin);

        // Create truncates any existing file, and the using block closes the output file.
        using (Stream outStm = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
        {
            render(inStm, outStm);
        }
    }

    public void Render(string xml, Stream outputStream)
    {
        byte[] inBuf = System.Text.Encoding.UTF8.GetBytes(xml);
        MemoryStream inStm = new MemoryStream(inBuf);
        inStm.Seek(0, SeekOrigin.Begin);

        render(inStm, outputStream);
    }


    /// <summary>
    /// The caller's input stream is left open; only the output file is closed here.
    /// </summary>
    public void Render(Stream inputStream, string outputFileName)
    {
        using (Stream outStm = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
        {
            render(inputStream, outStm);
        }
    }


    /// <summary>
    /// Both streams belong to the caller and are not closed here.
    /// </summary>
    public void Render(Stream inputStream, Stream outputStream)
    {
        render(inputStream, outputStream);
    }


    public void RenderUrl(string url, string outputFileName)
    {
        // Opens the url as a local file path with FileStream; both files close when rendering ends
        // or throws.
        using (Stream inStm = new FileStream(url, FileMode.Open, FileAccess.Read))
        {
            using (Stream outStm = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
            {
                render(inStm, outStm);
            }
        }
    }


    public void RenderUrl(string url, Stream outputStream)
    {
        using (Stream inStm = new FileStream(url, FileMode.Open, FileAccess.Read))
        {
            render(inStm, outputStream);
        }
    }


    public void Print(string xml, string printerName, PrintMode mode)
    {
        // Printing switches the output format to PCL and keeps it, so later Render calls also
        // produce PCL until OutputFormat is set again.
        outputFormat = OutputFormat.PCL;
        printer = printerName;
        byte[] inBuf = System.Text.Encoding.UTF8.GetBytes(xml);
        MemoryStream inStm = new MemoryStream(inBuf);
        inStm.Seek(0, SeekOrigin.Begin);
        // Gives no output stream; render passes the printer name because the format is PCL.
        render(inStm, null);
    }

    public void Print(Stream inputStream, string printerName, PrintMode mode)
    {
        outputFormat = OutputFormat.PCL;
        printer = printerName;
        render(inputStream, null);
    }

    public void PrintUrl(string url, string printerName, PrintMode mode)
    {
        outputFormat = OutputFormat.PCL;
        printer = printerName;
        using (Stream inStm = new FileStream(url, FileMode.Open, FileAccess.Read))
        {
            render(inStm, null);
        }
    }


    /// <summary>
    /// Each get returns a new, empty Log.
    /// </summary>
    public Log Log
    {
        get { return new Log(); }
    }


    public System.Text.Encoding EncodingOverride
    {
        get { return null; }
        set { }
    }


    public string BaseUrl
    {
        get { return baseUrl; }
        set { baseUrl = value; }
    }


    public InputFormat InputFormat
    {
        get { return inputFormat; }
        set { inputFormat = value; }
    }


    public OutputFormat OutputFormat
    {
        get { return outputFormat; }
        set { outputFormat = value; }
    }


    public int Timeout
    {
        get { return 0; }
        set { }
    }


    /// <summary>
    /// Adds the value under name or replaces an existing value of any type; Hashtable rejects a
    /// null name with ArgumentNullException.
    /// </summary>
    public void SetProperty(string name, int val)
    {
        if (!properties.ContainsKey(name))
            properties.Add(name, val);
        else
            properties[name] = val;
    }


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


    private void render(Stream inputStm, Stream outputStm)
    {
        Engine engine = new Engine();
        RenderingParameters renderingParameters = new RenderingParameters();

        // Converting here means an unset or unsupported format throws XFException before the
        // Engine is asked to render.
        renderingParameters.InputFormat = convertInputFormat(inputFormat);
        renderingParameters.OutputFormat = convertOutputFormat(outputFormat);
        renderingParameters.BaseUrl = baseUrl;
        // Only PCL output carries the printer name; other formats leave PrinterName unset.
        if (renderingParameters.OutputFormat == Engine.OutputFormat.OF_PCL)
            renderingParameters.PrinterName = printer;

        engine.Render(inputStm, outputStm, renderingParameters);
    }

    /// <summary>
    /// HTML and XHTML both map to the Engine's XHTML reader, so HTML (11) gives IF_XHTML. AUTO has
    /// its own message, and XML, XCHART, RTF and XFD fall through to the unsupported throw.
    /// </summary>
    internal static Engine.InputFormat convertInputFormat(InputFormat inputFormat)
    {
        switch (inputFormat)
        {
            case InputFormat.XSLFO:    return Engine.InputFormat.IF_FO;
            case InputFormat.WORDML:   return Engine.InputFormat.IF_WORD2003;
            case InputFormat.SVG:      return Engine.InputFormat.IF_SVG;
            case InputFormat.DOCX:     return Engine.InputFormat.IF_OOXML_DOCX;
            case InputFormat.HTML:     return Engine.InputFormat.IF_XHTML;
            case InputFormat.XHTML:    return Engine.InputFormat.IF_XHTML;
            case InputFormat.PDF:      return Engine.InputFormat.IF_PDF;

            case InputFormat.AUTO: throw new XFException("Input format must be set to a value other than AUTO.");
            case InputFormat.XML:
            default:
                throw new XFException("Unsupported input format.");
        }
    }

    /// <summary>
    /// Accepts seven formats: AFP, HTML, TIFF, PDF, POSTSCRIPT, XPS and PCL. DEFAULT gets its own
    /// message, and every other value, including TEXT and INX, throws as unsupported.
    /// </summary>
    internal static Engine.OutputFormat convertOutputFormat(OutputFormat outputFormat)
    {
        switch (outputFormat)
        {
            case OutputFormat.AFP:        return Engine.OutputFormat.OF_AFP;
            case OutputFormat.HTML:       return Engine.OutputFormat.OF_HTML;
            case OutputFormat.TIFF:       return Engine.OutputFormat.OF_TIFF;
            case OutputFormat.PDF:        return Engine.OutputFormat.OF_PDF;
            case OutputFormat.POSTSCRIPT: return Engine.OutputFormat.OF_POSTSCRIPT;
            case OutputFormat.XPS:        return Engine.OutputFormat.OF_XPS;
            case OutputFormat.PCL:        return Engine.OutputFormat.OF_PCL;

            case OutputFormat.DEFAULT:  throw new XFException("Output format must be set to a value other than DEFAULT.");
            case OutputFormat.BITMAP:
            case OutputFormat.PNG:
            case OutputFormat.JPEG:
            case OutputFormat.SVG:
            case OutputFormat.GIF:
            case OutputFormat.XSLFO:
            case OutputFormat.IOCA:
            case OutputFormat.XSL:
            default:
                throw new XFException("Unsupported output format.");
        }
    }
}
