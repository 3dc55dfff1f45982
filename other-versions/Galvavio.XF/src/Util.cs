/*
 * Maps the extension of a file name to an OutputFormat, ignoring case, and throws a plain
 * Exception for any extension not listed.
 */
using System;
using System.IO;

namespace Galvavio.XF;

[Obsolete]
public class Util
{
    public static OutputFormat GetOutputFormatFromFileName(string fileName)
    {
        // ToLower makes "Report.PDF" give ".pdf" and so PDF; a name with no extension also reaches
        // the throw.
        string ext = Path.GetExtension(fileName).ToLower();
        switch (ext)
        {
            case ".pdf":  return OutputFormat.PDF;
            case ".ps":   return OutputFormat.POSTSCRIPT;
            case ".afp":  return OutputFormat.AFP;
            case ".bmp":  return OutputFormat.BITMAP;
            case ".gif":  return OutputFormat.GIF;
            case ".htm":
            case ".html": return OutputFormat.HTML;
            case ".jpg":
            case ".jpeg": return OutputFormat.JPEG;
            case ".pcl":  return OutputFormat.PCL;
            case ".png":  return OutputFormat.PNG;
            case ".svg":  return OutputFormat.SVG;
            case ".txt":  return OutputFormat.TEXT;
            case ".tif":
            case ".tiff": return OutputFormat.TIFF;
            case ".fo":   return OutputFormat.XSLFO;
        }
        throw new Exception(string.Format("Unrecognized file extension: \"{0}\".", ext));
    }
}
