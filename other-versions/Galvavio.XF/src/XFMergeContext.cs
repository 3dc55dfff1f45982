/*
 * Merges several documents into one output by rendering them one by one under a shared merge ID
 * from the Engine. Each addStream renders the document held from the previous call with no output,
 * then holds the new one. The final document is therefore rendered only by close, which flags it
 * as last, writes it to the output stream and closes that stream. Dispose and the finalizer both
 * end in close.
 */
using System;
using System.Collections;
using System.IO;
using Galvavio.Ultrascale;

namespace Galvavio.XF;

[Obsolete]
public class XFMergeContext : IDisposable
{
    /// <summary>
    /// Holds the document back until it is known whether another follows; it is null before the
    /// first add and after close.
    /// </summary>
    private Stream lastStream = null;

    private Stream outputStream;

    private string outputUrl;

    private OutputFormat _outputFormat;

    private Hashtable properties;

    private Engine.InputFormat lastInputFormat;

    private string lastBaseUrl;

    private string mergeCtxId;

    public XFMergeContext()
    {
        outputStream = null;
        outputUrl = null;
        _outputFormat = OutputFormat.DEFAULT;
        properties = new Hashtable();
    }

    ~XFMergeContext()
    {
        close();
    }

    public OutputFormat outputFormat
    {
        get { return _outputFormat; }
        set { _outputFormat = value; }
    }

    public void SetOutput(string url)
    {
        this.outputUrl = url;
    }

    public void SetOutput(Stream outputStream)
    {
        // A second call throws while a non-null stream is already set; the context closes this
        // stream when it closes.
        if (this.outputStream != null)
            throw new InvalidOperationException("Output must be set only once");
        this.outputStream = outputStream;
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

    private void close()
    {
        // Renders the held document before closing the output, because that render writes the
        // merged result into it. Setting the field to null makes a second close skip it.
        addLastStream();
        if (outputStream != null)
        {
            outputStream.Close();
            outputStream = null;
        }
    }

    public void Dispose()
    {
        try
        {
            close();
        }
        finally
        {
            // Runs even if close throws, so the finalizer won't try to close again.
            GC.SuppressFinalize(this);
        }
    }

    internal void addStream(Stream inStm, InputFormat inputFormat, string baseUrl)
    {
        if (lastStream != null)
        {
            Engine engine = new Engine();
            RenderingParameters renderingParameters = new RenderingParameters();
            renderingParameters.InputFormat = lastInputFormat;
            // Reads the output format at render time, so changing it between adds affects later
            // documents.
            renderingParameters.OutputFormat = XFEngine.convertOutputFormat(this._outputFormat);
            renderingParameters.BaseUrl = lastBaseUrl;
            renderingParameters.MergeContextID = mergeCtxId;
            engine.Render(lastStream, null, renderingParameters);
        }
        else
        {
            // The first document only obtains a new merge ID; nothing is rendered until a second
            // add or close.
            mergeCtxId = Engine.GetNewMergeContextID();
        }

        lastStream = inStm;
        lastInputFormat = XFEngine.convertInputFormat(inputFormat);
        lastBaseUrl = baseUrl;
    }

    internal void addLastStream()
    {
        if (lastStream != null)
        {
            Engine engine = new Engine();
            RenderingParameters renderingParameters = new RenderingParameters();
            renderingParameters.InputFormat = lastInputFormat;
            renderingParameters.OutputFormat = XFEngine.convertOutputFormat(this._outputFormat);
            renderingParameters.BaseUrl = lastBaseUrl;
            renderingParameters.MergeContextID = mergeCtxId;
            // Only this call sets the flag, which tells the engine to complete the merged output
            // into the output stream.
            renderingParameters.IsLastDocumentInMergeContext = true;
            engine.Render(lastStream, outputStream, renderingParameters);
            lastStream = null;
        }
    }
}
