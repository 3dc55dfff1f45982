using System.Web;
using System.IO;

namespace Galvavio.XF
{
  /// <summary> Provides XFEngine code that's duplicated in several places.
  /// </summary>
  internal class HttpUtils
  {
    /// <summary>
    /// Maps from OutputFormat enum to MIME type.
    /// </summary>
    internal static string getOutputMimeType(OutputFormat outputFormat)
    {
      // Any format not listed falls back to "application/pdf", the same type as PDF itself.
      switch (outputFormat)
      {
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
        case OutputFormat.AFP:
          return "application/vnd.ibm.modcap";
        case OutputFormat.XPS:
          return "application/vnd.ms-xpsdocument";
        case OutputFormat.IOCA:
          return "application/vnd.ibm.iocap";
        case OutputFormat.INX:
          return "InDesign.Interchange";
      }
      // DEFAULT  
      return "application/pdf";
    }

    /// <summary>
    /// Writes a rendered document held in memory to an HTTP response.
    /// </summary>
    internal static void writeMemoryStreamToHttpResponse(MemoryStream mem, HttpResponse response,
      OutputFormat outputFormat, bool autoFlushResponse)
    {
      // Set response type based on requested conversion
      response.ContentType = getOutputMimeType(outputFormat);

      // Tell how big our document is
      response.AddHeader("Content-Length", mem.Length.ToString());

      // Write document data to response
      mem.WriteTo(response.OutputStream);

      // MemoryStream.WriteTo copies the whole buffer whatever its Position, so the body always
      // matches the Content-Length of mem.Length.
      if (autoFlushResponse)
      {
        // Flush response
        response.Flush();
        // End stops the rest of the request, so a caller passing true gets no further output into
        // this response.
        response.End();
      }
    }
  }
}
