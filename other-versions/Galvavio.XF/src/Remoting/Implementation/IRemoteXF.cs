/*
 * Defines the data that crosses the remoting boundary for rendering. RemotingProperties carries
 * the engine settings from the caller, AuxiliaryServerResults carries the log XML back, and
 * IRemoteXF lists the three render calls that use them.
 */
using System;
using System.Collections;

namespace Galvavio.XF.Remoting.Implementation
{
    [Serializable]
    public class AuxiliaryServerResults
    {
        /// <summary>
        /// Holds the engine log as XML text; the server leaves it null when the engine produced no
        /// log.
        /// </summary>
        public string logXml;
    }

    [Serializable]
    public class RemotingProperties
    {
        private InputFormat inputFormat;
        private OutputFormat outputFormat;
        private string baseUrl;
        private int timeoutVal = 0;
        /// <summary>
        /// This is a public field, so extra engine properties travel with the object; the server
        /// adds a loadBalancingRequest entry to this same table.
        /// </summary>
        public Hashtable properties = new Hashtable();

        public string BaseUrl
        {
            get { return baseUrl; }
            set { baseUrl = value; }
        }

        public InputFormat InputFormat
        {
            get { return inputFormat; }
            set { inputFormat = value; }
        }

        public OutputFormat OutputFormat
        {
            get { return outputFormat; }
            set { outputFormat = value; }
        }

        public int Timeout
        {
            get { return timeoutVal; }
            set { timeoutVal = value; }
        }
    }

	/// <summary>
	/// This interface describes the commands that can be executed on remote XF
	/// </summary>
	internal interface  IRemoteXF
	{
		byte[] RemoteRender (byte[] inputBytes, RemotingProperties remProperties, out AuxiliaryServerResults results);
		byte[] RemoteUrlRender (string url, RemotingProperties remProperties, out AuxiliaryServerResults results);
		byte[] RemoteDALRender (byte[] jobXml, byte[][] inputDocuments, Hashtable[] inputDocumentsProperties, Hashtable properties, out AuxiliaryServerResults results);
	}
}
