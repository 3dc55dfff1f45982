/*
 * Wraps one input document with its format settings so it can be rendered to a file, a stream or a
 * printer, or handed to a merge context. A Load or LoadUrl call supplies the input stream that
 * every export and print call passes on, so one of them must come first. Rendering goes through
 * the Galvavio.Ultrascale Engine after XFEngine's static converters translate the formats. Those
 * converters throw XFException for AUTO, DEFAULT or unsupported values.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Galvavio.Ultrascale;

namespace Galvavio.XF;

[Serializable]
[Obsolete]
public class XFDocument : IDisposable
{
    private Hashtable properties;

    private OutputFormat outputFormat;

    private InputFormat inputFormat;

    private string printer;

    private string baseUrl;

    private Stream inStm;
    /// <summary>
    /// True only when LoadUrl opened the stream; streams supplied by callers stay theirs to close.
    /// </summary>
    private bool closeInStmOnDispose;

    public XFDocument()
    {
        inputFormat = InputFormat.AUTO;
        outputFormat = OutputFormat.DEFAULT;
        baseUrl = null;
        printer = null;
        inStm = null;
        closeInStmOnDispose = false;
        properties = new Hashtable();
    }

    ~XFDocument()
    {
        releaseResources();
    }

    public void Dispose()
    {
        releaseResources();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs from both Dispose and the finalizer; only a stream this object opened is closed.
    /// </summary>
    private void releaseResources()
    {
        if (closeInStmOnDispose)
            inStm.Close();
    }

    public Log Log
    {
        get { return new Log(); }
    }

    public Encoding EncodingOverride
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

    public void PrintTo(string printerName, PrintMode mode)
    {
        // The format stays PCL after printing, so a later ExportTo also renders PCL.
        outputFormat = OutputFormat.PCL;
        printer = printerName;
        // Passes a null output stream; the printer name travels in the rendering parameters
        // instead.
        render(inStm, null);
    }

    public void ExportTo(string outputFileName)
    {
        // FileMode.Create truncates an existing file, and the using block closes it even if
        // rendering throws.
        using (Stream outStm = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
        {
            render(inStm, outStm);
        }
    }


    public void ExportTo(Stream outputStream)
    {
        render(inStm, outputStream);
    }

    public void ExportTo(XFMergeContext ctx)
    {
        // Nothing renders here: the context holds this stream and renders it when the next
        // document is added or when the context is disposed, so the stream must stay open until
        // then.
        ctx.addStream(inStm, inputFormat, baseUrl);
    }

    public void LoadUrl(string url)
    {
        inStm = new FileStream(url, FileMode.Open, FileAccess.Read);
        closeInStmOnDispose = true;
    }

    public void Load(string xml)
    {
        // Encodes the text as UTF-8 into a memory stream that starts at position 0.
        inStm = new MemoryStream(Encoding.UTF8.GetBytes(xml));
        closeInStmOnDispose = false;
    }

    public void Load(Stream inputStream)
    {
        inStm = inputStream;
        closeInStmOnDispose = false;
    }

    private void render(Stream inputStm, Stream outputStm)
    {
        Engine engine = new Engine();
        RenderingParameters renderingParameters = new RenderingParameters();

        renderingParameters.InputFormat = XFEngine.convertInputFormat(inputFormat);
        renderingParameters.OutputFormat = XFEngine.convertOutputFormat(outputFormat);
        renderingParameters.BaseUrl = baseUrl;
        if (renderingParameters.OutputFormat == Engine.OutputFormat.OF_PCL)
            renderingParameters.PrinterName = printer;

        engine.Render(inputStm, outputStm, renderingParameters);
    }
}
