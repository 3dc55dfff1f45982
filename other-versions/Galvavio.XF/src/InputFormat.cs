/*
 * Enumerates input document kinds, whose values jump from 4 to 8.
 */
namespace Galvavio.XF;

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
