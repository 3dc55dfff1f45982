/*
 * Internal contract for two remote render calls, taking input bytes or a URL.
 */
namespace Galvavio.XF.Remoting.Implementation
{
    internal interface IRemoteXFEngine
    {
        /// <summary>
        /// Implementers must assign results before returning, as C# requires for out parameters.
        /// </summary>
        byte[] RemoteRender(byte[] inputBytes, RemotingProperties remProperties, out AuxiliaryServerResults results);
         byte[] RemoteUrlRender(string url, RemotingProperties remProperties, out AuxiliaryServerResults results);
   }
}
