/*
 * Declares the numeric codes used for input and output document formats, printer modes and message
 * severity levels.
 */
namespace Galvavio.XF
{
    public enum InputFormat
    {
        AUTO = 1,
        SVG = 2,
        XSLFO = 3,
        XCHART = 4,
        XHTML = 8,
        RTF = 9,
        WORDML = 10,
        HTML = 11,
        DOCX = 12,
        PDF = 13,
        XFD = 14,
        XML = 15
    }

    public enum OutputFormat
    {
        DEFAULT = 6,
        BITMAP = 1,
        GIF = 2,
        PNG = 3,
        JPEG = 4,
        PDF = 5,
        HTML = 7,
        POSTSCRIPT = 8,
        SVG = 9,
        TIFF = 10,
        PCL = 11,
        AFP = 13,
        TEXT = 15,
        XSLFO = 16,
        XPS = 17,
        IOCA = 18,
        INX = 19,
        XSL = 20
    }

    public enum PrintMode
    {
        POSTSCRIPT = 1,
        PCL = 2,
        GDI = 3
    }

    /// <summary>
    /// Each severity level is a single bit, so levels combine with |, and All equals 1|2|4 = 7,
    /// which is every level at once.
    /// </summary>
    [System.Flags]
    public enum Severity
    {
        Information = 1,
        Warning = 2,
        Error = 4,
        All = 7
    }
}
