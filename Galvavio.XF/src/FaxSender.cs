/*
 * Holds a fax sender's name and company as two public fields.
 */
namespace Galvavio.XF
{
    public class FaxSender
    {
        public string Name;
        public string Company;
    }
}
