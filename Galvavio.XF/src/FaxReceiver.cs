/*
 * Holds a fax recipient's number and name as two public fields.
 */
namespace Galvavio.XF
{
    public class FaxReceiver
    {
        public string FaxNumber;
        public string Name;
    }
}
