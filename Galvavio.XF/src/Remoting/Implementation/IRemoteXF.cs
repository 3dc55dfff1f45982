/*
 * Declares the rendering contract offered by the remoting server object. Work can be submitted
 * three ways, and each call returns the rendered bytes and reports extra server results through an
 * out parameter.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Security.Permissions;
using System.Xml.Serialization;
using Galvavio.XF;

namespace Galvavio.XF.Remoting.Implementation
{
    internal interface IRemoteXF
    {
        /// <summary>
        /// Renders a document passed in as raw bytes.
        /// </summary>
        byte[] RemoteRender(byte[] inputBytes,
                            RemotingProperties remProperties,
                            out AuxiliaryServerResults results);

        /// <summary>
        /// Renders the document found at the given URL.
        /// </summary>
        byte[] RemoteUrlRender(String url,
                               RemotingProperties remProperties,
                               out AuxiliaryServerResults results);

        /// <summary>
        /// Takes a job XML document, several input documents with their own property tables, and
        /// properties for the whole job.
        /// </summary>
        byte[] RemoteDALRender(byte[] jobXml,
                               byte[][] inputDocuments,
                               System.Collections.Hashtable[] inputDocumentsProperties,
                               System.Collections.Hashtable properties,
                               out AuxiliaryServerResults results);    
    }
}
