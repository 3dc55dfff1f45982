/*
 * Lists the printer modes passed to the print methods.
 */
namespace Galvavio.XF;

public enum PrintMode
{
    POSTSCRIPT = 1,
    PCL = 2,
    GDI = 3
}
