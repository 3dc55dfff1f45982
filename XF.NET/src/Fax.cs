/*
 * Two plain field-only types for a fax sender and receiver; both are marked obsolete, so any use
 * draws a compiler warning.
 */
using System;
using System.Xml.Serialization;

namespace Galvavio.XF
{
	[Obsolete("Use instead the same class from Galvavio.XF.x.x.dll")]
	public class FaxSender
	{
		public string Name;
		public string Company;
	}

	[Obsolete("Use instead the same class from Galvavio.XF.x.x.dll")]
	public class FaxReceiver 
	{
		public string FaxNumber;
		public string Name;
	}
}
