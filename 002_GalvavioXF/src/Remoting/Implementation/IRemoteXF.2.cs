using System.Collections;

namespace Galvavio.XF.Remoting.Implementation
{
	/// <summary>
	/// This interface describes the commands that can be executed on remote XF
	/// </summary>
	internal interface  IRemoteXF
	{
		byte[] RemoteRender (byte[] inputBytes, RemotingProperties remProperties, out AuxiliaryServerResults results);
		byte[] RemoteUrlRender (string url, RemotingProperties remProperties, out AuxiliaryServerResults results);
		/// <summary>
		/// Every document and its properties travel in one call; the two arrays correspond by
		/// index.
		/// </summary>
		byte[] RemoteDALRender (byte[] jobXml, byte[][] inputDocuments, Hashtable[] inputDocumentsProperties, Hashtable properties, out AuxiliaryServerResults results);
	}
}
