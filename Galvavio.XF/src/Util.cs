/*
 * Maps a file name's extension to an OutputFormat value. Matching ignores case and accepts both
 * spellings of .htm/.html, .jpg/.jpeg and .tif/.tiff.
 */
using System;
using System.IO;
using System.Drawing.Printing;

namespace Galvavio.XF
{
  public class Util
  {
    public static OutputFormat GetOutputFormatFromFileName(string fileName)
    {
      // GetExtension keeps the leading dot, so "Report.PDF" becomes ".pdf" and maps to PDF. A name
      // with no extension gives an empty string.
      string fileExt=Path.GetExtension(fileName).ToLower();

      switch(fileExt)
      {
        case ".pdf":
          return OutputFormat.PDF;
        case ".ps":
          return OutputFormat.POSTSCRIPT;
        case ".afp":
          return OutputFormat.AFP;
        case ".bmp":
          return OutputFormat.BITMAP;
        case ".gif":
          return OutputFormat.GIF;
        case ".htm":
        case ".html":
          return OutputFormat.HTML;
        case ".jpg":
        case ".jpeg":
          return OutputFormat.JPEG;
        case ".pcl":
          return OutputFormat.PCL;
        case ".png":
          return OutputFormat.PNG;
        case ".svg":
          return OutputFormat.SVG;
        case ".txt":
          return OutputFormat.TEXT;
        case ".tif":
        case ".tiff":
          return OutputFormat.TIFF;
        case ".fo":
          return OutputFormat.XSLFO;
        default:
          // Any unmatched extension, including the empty one, throws a plain Exception that quotes
          // the lowercased extension.
          throw new Exception(string.Format("Unrecognized file extension: \"{0}\".", fileExt));
      }
    }
  }
}
