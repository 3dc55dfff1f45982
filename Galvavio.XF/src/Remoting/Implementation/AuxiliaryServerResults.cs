/*
 * Serializable carrier for the log XML that a remote render returns.
 */
namespace Galvavio.XF.Remoting.Implementation {
	using System;

	[Serializable]
	public class AuxiliaryServerResults {
		public string logXml;
	}
}
