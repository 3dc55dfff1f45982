/*
 * Collects a multi-document DAL job through Begin, any number of AddDocument or AddDocumentUrl
 * calls, and End, in one of two modes fixed per instance at construction. In direct mode Begin
 * builds an XFDALWrapper, copies the property table into it and forwards each document at once,
 * and End finishes and disposes it. In load-balancing mode the calls only record the job XML,
 * output stream, documents and their property tables in LoadBalancingData, and End hands this
 * object to XFRemotingWrapper.RunDALJob. That call either renders remotely or clears
 * useLoadBalancing and replays the recorded calls on this same object in direct mode. Either way
 * the engine log ends up in logXml, and the Log property parses it on first read.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using Galvavio.XF.Remoting.Implementation;

namespace Galvavio.XF.DAL
{
    public class MultipartDALJob : IDisposable
    {
        /// <summary>
        /// Set by Begin in direct mode and cleared by releaseResources; a non-null value is what
        /// marks Begin as already called in that mode.
        /// </summary>
        XFDALWrapper job;

        //stuff for load balancing
        internal class LoadBalancingData
        {
            internal Stream jobXml;
            internal Stream outputStream;
            /// <summary>
            /// Parallel to inputDocumentsProperties: entry i of one belongs with entry i of the
            /// other, and RunDALJob pairs them by index.
            /// </summary>
            internal ArrayList inputDocuments = new ArrayList();
            internal ArrayList inputDocumentsProperties = new ArrayList();
            /// <summary>
            /// Lists only streams opened here, the output file and AddDocumentUrl files; streams
            /// passed in by the caller are recorded but left open.
            /// </summary>
            internal ArrayList streamsToClose = new ArrayList();
        }
        /// <summary>
        /// Read from EngineSettings once per instance; RunDALJob sets it to false before a local
        /// replay so the replayed calls take the direct path.
        /// </summary>
        internal bool useLoadBalancing;
        /// <summary>
        /// Non-null from a load-balancing Begin until releaseResources, and serves as that mode's
        /// begun flag.
        /// </summary>
        internal LoadBalancingData loadBalancingData;

        /// <summary>
        /// Copied into the wrapper only when createJobObject runs, so in direct mode values set
        /// after Begin do not reach the job, while a remote run sends the table as it stands at
        /// End.
        /// </summary>
        internal Hashtable properties;
        /// <summary>
        /// Parsed form of logXml, cached by Log and cleared by loadLog whenever new XML arrives.
        /// </summary>
        private Log logValue;
        internal string logXml;

        public MultipartDALJob()
        {
            job = null;
            properties = new Hashtable();
            this.useLoadBalancing = EngineSettings.GetLoadBalancing();
        }

        ~MultipartDALJob()
        {
            // An exception on the finalizer thread would end the process; the job's streams may
            // already be finalized here.
            try
            {
                releaseResources();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs any job still pending, so disposing without End still renders and closes the owned
        /// streams; after End it does nothing because both begun flags are cleared.
        /// </summary>
        public void Dispose()
        {
            releaseResources();
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Builds a fresh wrapper and pushes each int or string entry of properties into it as
        /// text, so an int 300 goes as "300"; entries of any other type are skipped.
        /// </summary>
        private void createJobObject()
        {
            //Initialize Document Object
            job = new XFDALWrapper();

            //Set properties in the Document Object
            ICollection keys = properties.Keys;
            System.Collections.IEnumerator e = keys.GetEnumerator();
            while (e.MoveNext())
            {
                string key = (string)e.Current;
                object val = properties[key];
                if (val is int)
                    job.setProperty(key, val.ToString());
                else if (val is string)
                    job.setProperty(key, (string)val);
            }
        }

        /// <summary>
        /// Finishes whichever mode is active; in load-balancing mode the finally closes owned
        /// streams and drops the recorded data even when the run throws, so a later Dispose does
        /// not run the job again.
        /// </summary>
        private void releaseResources()
        {
            if (useLoadBalancing)
            {
                if (loadBalancingData != null)
                {
                
                    try
                    {
                        // For a local replay this calls back into Begin, AddDocument and End on
                        // this object, so loadBalancingData must stay set until it returns.
                        XFRemotingWrapper.RunDALJob(this);
                    }
                    finally
                    {
                        foreach (Stream st in loadBalancingData.streamsToClose)
                            st.Close();
                        loadBalancingData = null;
                    }
                }
            }
            else
            {
                if (job != null)
                {
                    try
                    {
                        job.end();
                    }
                    finally
                    {
                        // Done in finally so the log is captured and the wrapper disposed even
                        // when end throws.
                        loadLog(job);
                        job.Dispose();
                        job = null;
                    }
                }
            }
        }

        /// <summary>
        /// The Begin overloads differ only in how the job XML and output are taken; each throws
        /// DALException when the mode's begun flag is already set.
        /// </summary>
        public void Begin(string xml, string outputFileName)
        {
            if (useLoadBalancing)
            {
                if (loadBalancingData != null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");

                loadBalancingData = new LoadBalancingData();
                loadBalancingData.jobXml = new MemoryStream();
                // 0xFF 0xFE is the UTF-16 little-endian byte order mark, followed by the XML in
                // that encoding; the stream is left positioned at its end.
                loadBalancingData.jobXml.WriteByte(0xff);
                loadBalancingData.jobXml.WriteByte(0xfe);
                byte[] xmlBytes = System.Text.Encoding.Unicode.GetBytes(xml);
                loadBalancingData.jobXml.Write(xmlBytes, 0, xmlBytes.Length);
                // FileMode.Create creates or truncates the output file now, before anything is
                // rendered.
                loadBalancingData.outputStream = new FileStream(outputFileName, FileMode.Create);
                loadBalancingData.streamsToClose.Add(loadBalancingData.outputStream);
            }
            else
            {
                try
                {
                    if (job != null)
                        throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");

                    createJobObject();

                    job.begin(xml, outputFileName);
                }
                finally
                {
                    // Runs even when Begin fails; a repeated Begin reloads the existing job's log,
                    // and with a null job the log read throws inside loadLog and becomes an error
                    // entry.
                    loadLog(job);
                }
            }
        }

        public void Begin(Stream xml, string outputFileName)
        {
            if (useLoadBalancing)
            {
                if (loadBalancingData != null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");

                loadBalancingData = new LoadBalancingData();
                // The caller's stream is kept by reference, not copied, and is not added to
                // streamsToClose.
                loadBalancingData.jobXml = xml;
                loadBalancingData.outputStream = new FileStream(outputFileName, FileMode.Create);
                loadBalancingData.streamsToClose.Add(loadBalancingData.outputStream);
            }
            else
            {
                try
                {
                    if (job != null)
                        throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");

                    createJobObject();

                    job.begin(xml, outputFileName);
                }
                finally
                {
                    loadLog(job);
                }
            }
        }

        public void Begin(string xml, Stream outputStream)
        {
            if (useLoadBalancing)
            {
                if (loadBalancingData != null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");

                loadBalancingData = new LoadBalancingData();
                // Unlike the file-name overload, this encodes the XML as UTF-16 little-endian with
                // no byte order mark.
                loadBalancingData.jobXml = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(xml));
                // A caller-supplied output stream stays open after the run.
                loadBalancingData.outputStream = outputStream;
            }
            else
            {
                try
                {
                    if (job != null)
                        throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");

                    createJobObject();

                    job.begin(xml, outputStream);
                }
                finally
                {
                    loadLog(job);
                }
            }
        }

        public void Begin(Stream xml, Stream outputStream)
        {
            if (useLoadBalancing)
            {
                if (loadBalancingData != null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");

                loadBalancingData = new LoadBalancingData();
                loadBalancingData.jobXml = xml;
                loadBalancingData.outputStream = outputStream;
            }
            else
            {
                try
                {
                    if (job != null)
                        throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");

                    createJobObject();

                    job.begin(xml, outputStream);
                }
                finally
                {
                    loadLog(job);
                }
            }
        }

        public void AddDocumentUrl(string filePath)
        {
            Hashtable properties = new Hashtable();
            // Documents added without properties get a table holding only a new GUID string under
            // "id".
            properties.Add("id", System.Guid.NewGuid().ToString());

            AddDocumentUrl(filePath, properties);
        }

        public void AddDocumentUrl(string filePath, Hashtable properties)
        {
            if (useLoadBalancing)
            {
                if (loadBalancingData == null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");

                // The file is opened now, so a missing path throws at this call rather than at
                // End.
                Stream st = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                loadBalancingData.inputDocuments.Add(st);
                loadBalancingData.inputDocumentsProperties.Add(properties);
                loadBalancingData.streamsToClose.Add(st);
            }
            else
            {
                if (job == null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");

                string propertiesString = getPropertiesString(properties);
                job.addDocumentUrl(filePath, propertiesString);
            }
        }

        public void AddDocument(string xmlDocument)
        {
            Hashtable properties = new Hashtable();
            properties.Add("id", System.Guid.NewGuid().ToString());

            AddDocument(xmlDocument, properties);
        }

        public void AddDocument(string xmlDocument, Hashtable properties)
        {
            // Encoded as UTF-16 little-endian without a byte order mark, then passed on as a
            // MemoryStream.
            byte[] xmlBytes = System.Text.Encoding.Unicode.GetBytes(xmlDocument);
            AddDocument(xmlBytes, properties);
        }

        public void AddDocument(Stream document)
        {
            Hashtable properties = new Hashtable();
            properties.Add("id", System.Guid.NewGuid().ToString());

            AddDocument(document, properties);
        }

        public void AddDocument(Stream document, Hashtable properties)
        {
            if (useLoadBalancing)
            {
                if (loadBalancingData == null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");

                // Only a reference is kept; the stream is read when the job runs and is not closed
                // by this class.
                loadBalancingData.inputDocuments.Add(document);
                loadBalancingData.inputDocumentsProperties.Add(properties);
            }
            else
            {
                if (job == null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");

                string propertiesString = getPropertiesString(properties);
                job.addDocumentStream(document, propertiesString);
            }
        }

        public void AddDocument(byte[] document)
        {
            AddDocument(new MemoryStream(document));
        }

        public void AddDocument(byte[] document, Hashtable properties)
        {
            AddDocument(new MemoryStream(document), properties);
        }

        /// <summary>
        /// Checks the mode's begun flag before running the job; a second End throws because
        /// releaseResources clears that flag.
        /// </summary>
        public void End()
        {
            if (useLoadBalancing)
            {
                if (loadBalancingData == null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");
            }
            else
            {
                if (job == null)
                    throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");
            }
            releaseResources();
        }

        public void SetProperty(string name, int val)
        {
            // A later value replaces an earlier one with the same name, even one of the other
            // type.
            if (!properties.ContainsKey(name))
                properties.Add(name, val);
            else
                properties[name] = val;
        }

        public void SetProperty(string name, string val)
        {
            if (!properties.ContainsKey(name))
                properties.Add(name, val);
            else
                properties[name] = val;
        }

        /// <summary>
        /// Joins entries as key=value separated by ";" in Hashtable enumeration order with no
        /// escaping, so id=abc and page=2 may give "id=abc;page=2", and an empty table gives ""; a
        /// non-string key throws on the cast.
        /// </summary>
        private static string getPropertiesString(Hashtable properties)
        {
            string propertiesString = "";
            ICollection keys = properties.Keys;
            System.Collections.IEnumerator enumerator = keys.GetEnumerator();
            while (enumerator.MoveNext())
            {
                string key = (string)enumerator.Current;
                object val = properties[key];
                if (propertiesString.Length != 0)
                    propertiesString += ";";
                propertiesString += String.Format("{0}={1}", key, val);
            }
            return propertiesString;
        }

        private void loadLog(XFDALWrapper engine)
        {
            try
            {
                // Cleared first so Log parses the new XML instead of returning a stale cache, on
                // the failure path too.
                logValue = null;
                logXml = engine.log;
            }
            catch (Exception e)
            {
                // Any failure, including a null engine, becomes a one-event error log serialised
                // back to XML, so the Log getter handles it like real output.
                LogEvent logEvent = new LogEvent();
                logEvent.severity = Severity.Error;
                logEvent.message = "Failed to load the log: " + e.ToString();
                Log l = new Log();
                l.events = new LogEvent[] { logEvent};
                logXml = l.xml;
            }
        }

        public Log Log
        {
            get
            {
                // A parsed log, including an error one, stays cached until loadLog runs again.
                if (logValue != null)
                    return logValue;

                // With no log XML yet, a new empty Log is returned on each read and nothing is
                // cached.
                if (logXml != null)
                {
                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(Log));
                        // A parse failure is replaced by a single error event rather than thrown
                        // to the caller.
                        logValue = (Log)serializer.Deserialize(new StringReader(logXml));
                    }
                    catch (Exception e)
                    {
                        LogEvent logEvent = new LogEvent();
                        logEvent.severity = Severity.Error;
                        logEvent.message = "Failed to deserialize log xml: " + e.ToString();
                        Log l = new Log();
                        l.events = new LogEvent[] { logEvent };
                        logValue = l;
                    }
                    return logValue;
                }
                else
                    return new Log();
            }
        }
    }
}
