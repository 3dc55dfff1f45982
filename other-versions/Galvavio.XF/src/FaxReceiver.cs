/*
 * Two public fields hold a fax receiver's fax number and name.
 */
namespace Galvavio.XF
{
	public class FaxReceiver
	{
		public string FaxNumber;
		public string Name;
	}
}
