/*
 * Two public fields hold a fax sender's name and company.
 */
namespace Galvavio.XF
{
	public class FaxSender
	{
		public string Name;
		public string Company;

	}
}
