using System;
using System.Collections;
using System.IO;

namespace Galvavio.XF
{
  /// <summary>
  /// A merge context specified for use by an extended Merge API.
  /// </summary>
  public class XFMergeContext : IDisposable
  {
    #region private members and constructors

    private XFComLib.IXFMergeContext outprocCtx;
    private Stream outputStream = null;

    static private bool useInproc = EngineSettings.GetLoadEngineInProc();
    private IntPtr inprocCtx = IntPtr.Zero;

    internal Hashtable properties;

    public XFMergeContext()
    {
      if (useInproc)
        inprocCtx = XFSrvLibImports.createMergeContext();
      else
        outprocCtx = new XFComLib.XFMergeContextClass();

      properties = new Hashtable();
    }

    ~XFMergeContext()
    {
      close();
    }

    private static void CheckCall(int hresult)
    {
      if (hresult != 0)
      {
        string err;
        XFSrvLibImports.getLastErr(out err);
        throw new Exception(err);
      }
    }

    internal XFComLib.IXFMergeContext getCOMIXFMergeContext()
    {
      if (useInproc)
        throw new InvalidOperationException();

      return outprocCtx;
    }

    internal IntPtr getInprocMergeContext()
    {
      if (!useInproc)
        throw new InvalidOperationException();

      return inprocCtx;
    }

    #endregion

    #region Public methods and properties

    public OutputFormat outputFormat { 
      get {
        if (useInproc)
        {
        OutputFormat outForm;
          CheckCall(XFSrvLibImports.getMergeContextOutputFormat(inprocCtx, out outForm));
          return outForm;
        }
        return outprocCtx.outputFormat;
      }
      set {
        if (useInproc)
          CheckCall(XFSrvLibImports.setMergeContextOutputFormat(inprocCtx, value));
        else
          outprocCtx.outputFormat = value;
      }
      
    }
    
    public void SetOutput(string url)
    {
      updateProperties();
      if (useInproc)
        CheckCall(XFSrvLibImports.setMergeContextOutputUrl(inprocCtx, url));
      else
        outprocCtx.output = url;    
    }

    /// <summary>
    /// Set the TransformationContext output to a specific stream.
    /// </summary>
    /// <param name="outputStream">The output stream that shall be used.</param>
    public void SetOutput(Stream outputStream)
    {
      updateProperties();
      if (this.outputStream != null)
        throw new InvalidOperationException("Output must be set only once");
      this.outputStream = outputStream;
      if (useInproc)
        CheckCall(XFSrvLibImports.setMergeContextOutputStream(inprocCtx, 
          new IStreamImpl(outputStream)));
      else
        outprocCtx.output = new IStreamImpl(outputStream);  
    }

    /// <summary>
    /// Set an integer property to the MergeContext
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
    /// Set a boolean property to the MergeContext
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
    /// Set a string property to the MergeContext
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
    /// Set a double property to the MergeContext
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
    #endregion

    private void updateProperties()
    {
      ICollection keys = properties.Keys;
      IEnumerator keyEnum = keys.GetEnumerator();
      while (keyEnum.MoveNext())
      {
        string key = (string)keyEnum.Current;
        object val = properties[key];
        if (val is int)
        {
          if (useInproc)
            CheckCall(XFSrvLibImports.setMergeContextIntProperty(inprocCtx, key, (int)val));
          else
            outprocCtx.setProperty(key, val);
        }
        else if (val is double)
        {
          if (useInproc)
            CheckCall(XFSrvLibImports.setMergeContextDoubleProperty(inprocCtx, key, (double)val));
          else
            outprocCtx.setProperty(key, val);
        }
        else if (val is string)
        {
          if (useInproc)
            CheckCall(XFSrvLibImports.setMergeContextStringProperty(inprocCtx, key, (string)val));
          else
            outprocCtx.setProperty(key, val);
        }
        else if (val is bool)
        {
          if (useInproc)
            CheckCall(XFSrvLibImports.setMergeContextStringProperty(inprocCtx, key, (bool)val ? "true" : "false"));
          else
            outprocCtx.setProperty(key, val);
        }
      }    
    }

    private void close()
    {
      if (useInproc)
      {          
        if (inprocCtx != IntPtr.Zero)
        {
          CheckCall(XFSrvLibImports.closeMergeContext(inprocCtx));
          inprocCtx = IntPtr.Zero;
        }
      }
      else
      {
        if (outprocCtx != null)
        {
          outprocCtx.close();
          outprocCtx = null;
        }
      }
      if (outputStream != null)
        outputStream.Close();
      outputStream = null;
    }

    #region IDisposable Members

    public void Dispose()
    {
      close();
      GC.SuppressFinalize(this); // we cleaned up by ourselves. No need to use finalization anymore. 
    }

    #endregion
  }
}
