/*
 * Lists output kinds; DEFAULT is 6, and values 12 and 14 are unassigned.
 */
namespace Galvavio.XF;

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
