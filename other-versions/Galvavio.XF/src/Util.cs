using System;
using System.Collections;
using System.IO;

namespace Galvavio.XF;

[Obsolete]
public class Util
{
    /// <summary>
    /// Built lazily; two threads may each build a table at the same time, but the tables are
    /// identical and either one ends up stored.
    /// </summary>
    private static volatile Hashtable outputFormatFromExtension = null;

    public static OutputFormat GetOutputFormatFromFileName(string fileName)
    {
        if (outputFormatFromExtension == null)
        {
            // Capacity 34 with load factor 0.5 leaves room for the 16 extensions.
            Hashtable t = new Hashtable(34, 0.5f);
            t.Add(".pdf", (int) OutputFormat.PDF);
            t.Add(".ps", (int) OutputFormat.POSTSCRIPT);
            t.Add(".afp", (int) OutputFormat.AFP);
            t.Add(".bmp", (int) OutputFormat.BITMAP);
            t.Add(".gif", (int) OutputFormat.GIF);
            t.Add(".htm", (int) OutputFormat.HTML);
            t.Add(".html", (int) OutputFormat.HTML);
            t.Add(".jpg", (int) OutputFormat.JPEG);
            t.Add(".jpeg", (int) OutputFormat.JPEG);
            t.Add(".pcl", (int) OutputFormat.PCL);
            t.Add(".png", (int) OutputFormat.PNG);
            t.Add(".svg", (int) OutputFormat.SVG);
            t.Add(".txt", (int) OutputFormat.TEXT);
            t.Add(".tif", (int) OutputFormat.TIFF);
            t.Add(".tiff", (int) OutputFormat.TIFF);
            t.Add(".fo", (int) OutputFormat.XSLFO);
            outputFormatFromExtension = t;
        }

        // The match ignores case, so "Report.PDF" gives PDF. A name with no extension gives an
        // empty string and then throws.
        string ext = Path.GetExtension(fileName).ToLower();
        object obj = outputFormatFromExtension[ext];
        if (obj != null)
        {
            // The values are stored boxed as int and are switched back to the enum here.
            switch ((int) obj)
            {
                case (int) OutputFormat.PDF:        return OutputFormat.PDF;
                case (int) OutputFormat.POSTSCRIPT: return OutputFormat.POSTSCRIPT;
                case (int) OutputFormat.AFP:        return OutputFormat.AFP;
                case (int) OutputFormat.BITMAP:     return OutputFormat.BITMAP;
                case (int) OutputFormat.GIF:        return OutputFormat.GIF;
                case (int) OutputFormat.HTML:       return OutputFormat.HTML;
                case (int) OutputFormat.JPEG:       return OutputFormat.JPEG;
                case (int) OutputFormat.PCL:        return OutputFormat.PCL;
                case (int) OutputFormat.PNG:        return OutputFormat.PNG;
                case (int) OutputFormat.SVG:        return OutputFormat.SVG;
                case (int) OutputFormat.TEXT:       return OutputFormat.TEXT;
                case (int) OutputFormat.TIFF:       return OutputFormat.TIFF;
                case (int) OutputFormat.XSLFO:      return OutputFormat.XSLFO;
            }
        }
        // Unknown extensions, including ones never listed such as ".xps", end here.
        throw new Exception(string.Format("Unrecognized file extension: \"{0}\".", ext));
    }
}
