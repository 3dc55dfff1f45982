using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Collections;
using Galvavio.XF.Remoting.Implementation;

namespace Galvavio.XF
{
  /// <summary>
  /// A stateful XML conversion engine. This class should only be used to convert
  /// either one XML document one time, or one XML document several times (with different
  /// output formats, for example), or several different XML documents in parallel.
  /// It is recommended to use for one-time-conversion only.
  /// </summary>
  /// <remarks>
  /// You should only use one instance of this class at once; using the same
  /// engine in parallel will severely degrade performance.
  /// </remarks>
  [Serializable]
  public class XFEngine
  {
    private const int BUFFER_SIZE = 10 * 1024;

    private Log logValue;
    private string logXml;
    private InputFormat inputFormat;
    private OutputFormat outputFormat;
    private Encoding encodingOverride;
    private string baseUrl;
    internal Hashtable properties;
    private int timeoutVal;
    internal bool useLoadBalancing;

    public string OutputMimeType
    {
      get
      {

        switch (outputFormat)
        {
          case Galvavio.XF.OutputFormat.BITMAP:
            return "image/bmp";
          case Galvavio.XF.OutputFormat.GIF:
            return "image/gif";
          case Galvavio.XF.OutputFormat.JPEG:
            return "image/jpeg";
          case Galvavio.XF.OutputFormat.PDF:
            return "application/pdf";
          case Galvavio.XF.OutputFormat.PNG:
            return "image/png";
          case Galvavio.XF.OutputFormat.TIFF:
            return "image/tiff";
          case Galvavio.XF.OutputFormat.POSTSCRIPT:
            return "application/postscript";
          case Galvavio.XF.OutputFormat.XSLFO:
            return "text/x-xslfo";
          case Galvavio.XF.OutputFormat.PCL:
            return "application/vnd.hp-PCL";
          case Galvavio.XF.OutputFormat.SVG:
            return "image/svg+xml";
          case Galvavio.XF.OutputFormat.HTML:
            return "text/html";
          case Galvavio.XF.OutputFormat.TEXT:
            return "text/plain";
          case Galvavio.XF.OutputFormat.AFP:
            return "application/vnd.ibm.modcap";
          case Galvavio.XF.OutputFormat.XPS:
            return "application/vnd.ms-xpsdocument";
          case Galvavio.XF.OutputFormat.IOCA:
            return "application/vnd.ibm.iocap";
          case Galvavio.XF.OutputFormat.INX:
            return "InDesign.Interchange";
        }
        return "application/pdf";
      }
    }

    public XFEngine()
		{
      useLoadBalancing = EngineSettings.GetLoadBalancing();

			inputFormat = InputFormat.AUTO;
      outputFormat = OutputFormat.DEFAULT;
      encodingOverride = null;
      baseUrl = null;

      properties = new Hashtable();
		  properties["AutoFlushResponse"] = true;
    }


    /// <summary>
    /// Convert an XML string to a file.
    /// </summary>
    /// <param name="xml">The XML string to convert.</param>
		/// <remarks>
		/// Set <see cref="InputFormat"/> and <see see="OutputFormat"/> first.
		/// </remarks>
		/// <param name="outputFileName">The path where the output should be written.</param>
		public void Render(String xml, String outputFileName)
    {
      if (useLoadBalancing)
        XFRemotingWrapper.Convert(xml, outputFileName, this);
      else
      {
        using (XFWrapper xf = new XFWrapper(getComObjectLocation())) 
        {
          try 
          {
            updateProperties(xf);
            xf.render(xml, outputFileName);
          } 
          finally
          {
            loadLog(xf);
          }
        }
      }
    }

    /// <summary>
    /// Convert an XML string to a stream.
    /// </summary>
    /// <param name="xml">The XML string to convert.</param>
    /// <remarks>
    /// Set <see cref="InputFormat"/> and <see see="OutputFormat"/> first.
    /// </remarks>
    /// <param name="outputStream">The output stream to which the rendered data should be written.</param>
    public void Render(String xml, Stream outputStream)
    {
      if (useLoadBalancing)
        XFRemotingWrapper.Convert(xml, outputStream, this);
      else
      {
        using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
        {
          try
          {
            updateProperties(xf);
            xf.render(xml, outputStream);
          }
          finally
          {
            loadLog(xf);
          }
        }
      }
    }
    
    /// <summary>
    /// Convert an XML string to a HttpResponse.
    /// </summary>
    /// <param name="xml">The XML string to convert.</param>
    /// <remarks>
    /// Set <see cref="InputFormat"/> and <see see="OutputFormat"/> first.
    /// </remarks>
    /// <param name="response">An HTTP response that will receive the rendered output.</param>
    public void Render(String xml, System.Web.HttpResponse response)
    {
      if (useLoadBalancing)
      {
        MemoryStream memStream = new MemoryStream(BUFFER_SIZE);
        XFRemotingWrapper.Convert(xml, memStream, this);
        HttpUtils.writeMemoryStreamToHttpResponse(memStream, response, this.outputFormat, this.getAutoflushResponse());
      }
      else
      {
        using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
        {
          try
          {
            MemoryStream memStream = new MemoryStream(BUFFER_SIZE);
            updateProperties(xf);
            xf.render(xml, memStream);
            HttpUtils.writeMemoryStreamToHttpResponse(memStream, response, this.outputFormat, this.getAutoflushResponse());
          }
          finally
          {
            loadLog(xf);
          }
        }
      }
    }

    /// <summary>
    /// Convert an XML Stream to a file.
    /// </summary>
    /// <param name="inputStream">The Stream to convert.</param>
    /// <remarks>
    /// Set <see cref="InputFormat"/> and <see see="OutputFormat"/> first.
    /// </remarks>
    /// <param name="outputFileName">The path where the output should be written.</param>
    public void Render(Stream inputStream, String outputFileName)
    {
      if (useLoadBalancing)
        XFRemotingWrapper.Convert(inputStream, outputFileName, this);
      else
      {
        using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
        {
          try
          {
            updateProperties(xf);
            xf.render(inputStream, outputFileName);
          }
          finally
          {
            loadLog(xf);
          }
        }
      }
    }

    /// <summary>
    /// Convert an XML Stream to another Stream.
    /// </summary>
    /// <param name="inputStream">The Stream to convert.</param>
    /// <remarks>
    /// Set <see cref="InputFormat"/> and <see see="OutputFormat"/> first.
    /// </remarks>
    /// <param name="outputStream">The output stream to which the rendered data should be written.</param>
    public void Render(Stream inputStream, Stream outputStream)
    {
      if (useLoadBalancing)
        XFRemotingWrapper.Convert(inputStream, outputStream, this);
      else
      {
        using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
        {
          try
          {
            updateProperties(xf);
            xf.render(inputStream, outputStream);
          }
          finally
          {
            loadLog(xf);
          }
        }
      }
    }

    /// <summary>
    /// Convert an XML Stream to a HTTP Response.
    /// </summary>
    /// <param name="inputStream">The Stream to convert.</param>
    /// <remarks>
    /// Set <see cref="InputFormat"/> and <see see="OutputFormat"/> first.
    /// </remarks>
    /// <param name="response">An HTTP response that will receive the rendered output.</param>
    public void Render(Stream inputStream, System.Web.HttpResponse response)
    {
      if (useLoadBalancing)
      {
        MemoryStream memStream = new MemoryStream(BUFFER_SIZE);
        XFRemotingWrapper.Convert(inputStream, memStream, this);
        HttpUtils.writeMemoryStreamToHttpResponse(memStream, response, this.outputFormat, this.getAutoflushResponse());
      }
      else
      {
        using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
        {
          try
          {
            MemoryStream memStream = new MemoryStream(BUFFER_SIZE);
            updateProperties(xf);
            xf.render(inputStream, memStream);
            HttpUtils.writeMemoryStreamToHttpResponse(memStream, response, this.outputFormat, this.getAutoflushResponse());
          }
          finally
          {
            loadLog(xf);
          }
        }
      }
    }

    /// <summary>
    /// Convert a (XML) file to another file.
    /// </summary>
    /// <param name="url">The URL of the file to convert.</param>
    /// <param name="outputFileName">The path where the output should be written.</param>
    public void RenderUrl(String url, String outputFileName)
    {
      if (useLoadBalancing)
        XFRemotingWrapper.ConvertUrl(url, outputFileName, this);
      else
      {
        using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
        {
          try
          {
            updateProperties(xf);
            xf.renderUrl(url, outputFileName);
          }
          finally
          {
            loadLog(xf);
          }
        }
      }
    }

    /// <summary>
    /// Convert a (XML) file to another stream.
    /// </summary>
    /// <param name="url">The URL of the file to convert.</param>
    /// <param name="outputStream">The output stream to which the rendered data should be written.</param>
    public void RenderUrl(String url, Stream outputStream)
    {
      if (useLoadBalancing)
        XFRemotingWrapper.ConvertUrl(url, outputStream, this);
      else
      {
        using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
        {
          try
          {
            updateProperties(xf);
            xf.renderUrl(url, outputStream);
          }
          finally
          {
            loadLog(xf);
          }
        }
      }
    }

    /// <summary>
    /// Convert an XML file to a HTTP Response.
    /// </summary>
    /// <param name="url">The URL of the file to convert.</param>
    /// <param name="response">An HTTP response that will receive the rendered output.</param>
    public void RenderUrl(String url, System.Web.HttpResponse response)
    {
      if (useLoadBalancing)
      {
        MemoryStream memStream = new MemoryStream(BUFFER_SIZE);
        XFRemotingWrapper.ConvertUrl(url, memStream, this);
        HttpUtils.writeMemoryStreamToHttpResponse(memStream, response, this.outputFormat, this.getAutoflushResponse());
      }
      else
      {
        using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
        {
          try
          {
            MemoryStream memStream = new MemoryStream(BUFFER_SIZE);
            updateProperties(xf);
            xf.renderUrl(url, memStream);
            HttpUtils.writeMemoryStreamToHttpResponse(memStream, response, this.outputFormat, this.getAutoflushResponse());
          }
          finally
          {
            loadLog(xf);
          }
        }
      }
    }

    public void Print(String xml, String printerName, PrintMode mode)
    {
      using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
      {
        try 
        {
          updateProperties(xf);
          xf.loadXml(xml);
          xf.printTo(printerName, mode);
        } 
        finally
        {
          loadLog(xf);
        }
      }
    }

    public void Print(Stream inputStream, String printerName, PrintMode mode)
    {
      using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
      {
        try 
        {
          updateProperties(xf);
          xf.loadStream(inputStream);
          xf.printTo(printerName, mode);
        } 
        finally
        {
          loadLog(xf);
        }
      }
    }

    public void PrintUrl(String url, String printerName, PrintMode mode)
    {
      using (XFWrapper xf = new XFWrapper(getComObjectLocation()))
      {
        try 
        {
          updateProperties(xf);
          xf.loadUrl(url);
          xf.printTo(printerName, mode);
        } 
        finally
        {
          loadLog(xf);
        }
      }
    }

		/// <summary>
		/// Retrieve the log for the last conversion.
		/// </summary>
		/// <remarks>
		/// Returns null if the conversion has not been run yet on this XEngine.
		/// </remarks>
		public Log Log
		{
			get
			{
        if (logValue == null && logXml != null)
        {
          XmlSerializer serializer = new XmlSerializer(typeof(Log));
          logValue = (Log)serializer.Deserialize(new StringReader(this.logXml));
        }
        return logValue;
			}
		}

    /// <summary>
    /// Gets or sets the encoding used to read the input and write the output. 
    /// </summary>
    public System.Text.Encoding EncodingOverride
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

    /// <summary>
    /// Gets or sets the base URL to be used to resolve relative URLs in the input.
    /// </summary>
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

    /// <summary>
    /// Gets or sets the input format of the input document. 
    /// </summary>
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

		/// <summary>
		/// Gets or sets the output format of the output document. 
		/// </summary>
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

    /// <summary>
    /// Gets or sets the timeout for the conversion. 
    /// </summary>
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
    /// Set an integer property on the wrapper.
    /// </summary>
    /// <param name="name">Name of the property.</param>
    /// <param name="val">Integer value of the property.</param>
    public void SetProperty(string name, int val)
    {
      if (!properties.ContainsKey(name))
        properties.Add(name, val);
      else
        properties[name] = val;
    }

    /// <summary>
    /// Set a boolean property on the wrapper.
    /// </summary>
    /// <param name="name">Name of the property.</param>
    /// <param name="val">Boolean value of the property.</param>
    public void SetProperty(string name, bool val)
    {
      if (!properties.ContainsKey(name))
        properties.Add(name, val);
      else
        properties[name] = val;
    }

    /// <summary>
    /// Set a string property on the wrapper.
    /// </summary>
    /// <param name="name">Name of the property.</param>
    /// <param name="val">String value of the property.</param>
    public void SetProperty(string name, string val)
    {
      if (!properties.ContainsKey(name))
        properties.Add(name, val);
      else
        properties[name] = val;
    }

    /// <summary>
    /// Set a double property on the wrapper.
    /// </summary>
    /// <param name="name">Name of the property.</param>
    /// <param name="val">Double value of the property.</param>
    public void SetProperty(string name, double val)
    {
      if (!properties.ContainsKey(name))
        properties.Add(name, val);
      else
        properties[name] = val;
    }

    private void updateProperties(XFWrapper engine)
    {
      if (this.inputFormat != InputFormat.AUTO)
        engine.inputFormat = inputFormat;
      if (this.outputFormat != OutputFormat.DEFAULT)
        engine.outputFormat = this.outputFormat;
      if (this.baseUrl != null)
        engine.baseUrl = this.baseUrl;
      if (this.encodingOverride != null)
        engine.encoding = this.encodingOverride.WebName;
      engine.timeout = timeoutVal;

      ICollection keys = properties.Keys;
      IEnumerator keyEnum = keys.GetEnumerator();
      while (keyEnum.MoveNext())
      {
        string key = (string)keyEnum.Current;
        object val = properties[key];
        if (val is int)
          engine.setIntProperty(key, (int)val);
        else if (val is double)
          engine.setDoubleProperty(key, (double)val);
        else if (val is string)
          engine.setStringProperty(key, (string)val);
        else if (val is bool)
          engine.setBoolProperty(key, (bool)val);
      }
    }

    private String getComObjectLocation()
    {
      if (properties.ContainsKey(XFWrapper.PROP_REMOTE_COM_SERVER))
        return (string)properties[XFWrapper.PROP_REMOTE_COM_SERVER];
      return null;
    }

    private void loadLog(XFWrapper engine)
    {
      this.logValue = null;
      this.logXml = engine.log;
    }

    internal void loadLog(AuxiliaryServerResults responseToClient)
    {
      this.logValue = null;
      this.logXml = responseToClient.logXml;
    }
    private bool getAutoflushResponse()
    {
      Object propertyValue = this.properties["AutoFlushResponse"];
      if (propertyValue == null)
      {
        if (outputFormat == OutputFormat.HTML)
          return false;
        return true;
      }

      if (propertyValue is bool)
      {
        return (bool)propertyValue;
      }
      return false;
    }
  }
}
