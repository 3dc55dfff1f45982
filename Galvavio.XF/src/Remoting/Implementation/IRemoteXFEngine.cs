/*
 * Declares the remoting contract for rendering either supplied input bytes or a URL, returning
 * output bytes and passing auxiliary results back through an out parameter.
 */
using System;

namespace Galvavio.XF.Remoting.Implementation
{
	internal interface IRemoteXFEngine
	{
		//=================================
		//render methods for remoting calls
		//=================================
		byte[] RemoteRender(byte[] inputBytes, RemotingProperties remProperties, out AuxiliaryServerResults results);
		/// <summary>
		/// Same shape as RemoteRender, but the input is given as a URL string instead of bytes.
		/// </summary>
		byte[] RemoteUrlRender(String url, RemotingProperties remProperties, out AuxiliaryServerResults results);			
	}
}
