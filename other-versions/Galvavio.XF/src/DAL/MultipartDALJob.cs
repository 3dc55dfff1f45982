using System;
using System.Collections;
using System.IO;
using Galvavio.XF.Remoting.Implementation;

namespace Galvavio.XF.DAL
{
	/// <summary>
	/// The class which manages the multi-part job. A multi-part job consists of rendering
	/// several documents together, to produce just one output document. The typical case is
	/// mail merge where each mail-merged document is the result of one invoice or order.
	///
	/// You typically use this job by writing code similar to this:
	///
	/// <code>
	/// MultipartDALJob job = new MultipartDALJob();
	/// job.Begin(xmlJob, "output.pdf");
	/// for (int i = 0; i != 10; ++i)
	/// {
	///		job.AddDocumentUrl("document"+i+".xml");
	/// }
	/// job.End();
	/// </code>
	///
	/// In case of a simple job, where all the invoices are local filesystem files, use
	/// AddDocumentUrl() method. In case the XML documents are available as strings, in memory
	/// streams or byte arrays, use the AddDocument() methods.
	/// </summary>
	public class MultipartDALJob : IDisposable
	{
		/// <summary>
		/// Holds everything between Begin and End when load balancing is on, so that the whole job
		/// can be sent in one remote call.
		/// </summary>
		internal class LoadBalancingData
		{
			internal Stream jobXml;
			internal Stream outputStream;
			/// <summary>
			/// inputDocuments and inputDocumentsProperties must stay the same length, because
			/// RunDALJob pairs them by index.
			/// </summary>
			internal ArrayList inputDocuments = new ArrayList(); // of Streams
			internal ArrayList inputDocumentsProperties = new ArrayList(); // of Hashtables
			/// <summary>
			/// Only streams this class opened itself are listed here; streams supplied by the
			/// caller are never closed here.
			/// </summary>
			internal ArrayList streamsToClose = new ArrayList(); // of Streams
		}

		internal LoadBalancingData loadBalancingData = null;

		/// <summary>
		/// Used internally
		/// </summary>		
		internal Hashtable properties;
		internal bool useLoadBalancing = false;


		/// <summary> Default constructor.
		/// </summary>
		public MultipartDALJob ()
		{
			job = null;
			properties = new Hashtable();
			// The mode is fixed when the job is constructed; Begin, AddDocument and End all branch
			// on it.
			useLoadBalancing = EngineSettings.GetLoadBalancing();
		}

		/// <summary> Destructor.
		/// </summary>
		~MultipartDALJob ()
		{
			// The finalizer calls the same path as Dispose, so a job that was begun but never
			// ended is still rendered or ended from the finalizer thread. Its streams may already
			// be finalized, and an exception here would end the process, so it is dropped.
			try
			{
				releaseResources();
			}
			catch (Exception)
			{
			}
		}

		/// <summary> Dispose.
		/// </summary>
		public void Dispose()
		{
			releaseResources();
			GC.SuppressFinalize(this);
		}

	    /// <summary>
	    /// Only int and string property values reach the native job; values of any other type are
	    /// silently dropped.
	    /// </summary>
	    private void createJobObject() 
	    {
			job = new XFDALWrapper();
			
			// Sets the job properties
			ICollection props = properties.Keys;
			foreach (string key in props)
			{
				object value = properties[key];
				if (value is int)
					job.setProperty (key, value.ToString());
				else if (value is string)
					job.setProperty (key, (string)value);
			}
	    }

		/// <summary> Releases the COM resources.
		/// </summary>
		private void releaseResources()
		{
			// This is where the actual rendering takes place: End, Dispose and the finalizer all
			// come here, and the null check keeps the work to a single run.
			if (useLoadBalancing)
			{
				if (loadBalancingData != null)
				{
					try
					{
						XFRemotingWrapper.RunDALJob(this);
					}
					finally
					{
						// Close output stream (should not be done by XFRemotingWrapper here)
						foreach (Stream stream in loadBalancingData.streamsToClose)
							stream.Close();
						// Cleared in the finally block, so a failed remote run is not retried by a
						// later Dispose.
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
						// The log is captured before disposing, because it is read from the native
						// job, and it is captured even when end throws.
						loadLog(job);
						job.Dispose();
						job = null;
					}
				}
			}
		}

	    /// <summary> 
	    /// Starts the job. The job is given as a string and the result is written to a file.
	    /// </summary>     
		/// <param name="xml"> The job xml.</param>
		/// <param name="outputFileName"> The output file name.</param>
		public void Begin (string xml, string outputFileName)
		{
			if (useLoadBalancing)
			{
				if (loadBalancingData != null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");
				}

				loadBalancingData = new LoadBalancingData();
				loadBalancingData.jobXml = new MemoryStream();
				// unicode byte order mark
				loadBalancingData.jobXml.WriteByte(0xFF);
				loadBalancingData.jobXml.WriteByte(0xFE);
				byte[] xmlBytes = System.Text.Encoding.Unicode.GetBytes(xml);
				loadBalancingData.jobXml.Write(xmlBytes, 0, xmlBytes.Length);
				// The file is created immediately, so an existing file is truncated even if End
				// later fails.
				loadBalancingData.outputStream = new FileStream(outputFileName, System.IO.FileMode.Create);
				loadBalancingData.streamsToClose.Add(loadBalancingData.outputStream);
			}
			else
			{
				try
				{
					if (job != null)
					{
						throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");
					}
					createJobObject();
					job.begin(xml, outputFileName);
				}
				finally
				{
					// The log is loaded even on failure. If createJobObject threw, job is still
					// null, and loadLog records that failure as its error event.
					loadLog(job);
				}
			}
		}

	    /// <summary> 
	    /// Starts the job. The job is given as a stream and the result is written to a file.
	    /// </summary>     
		/// <param name="xml"> The job xml.</param>
		/// <param name="outputFileName"> The output file name.</param>
		public void Begin (Stream xml, string outputFileName)
		{
			if (useLoadBalancing)
			{
				if (loadBalancingData != null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");
				}

				loadBalancingData = new LoadBalancingData();
				// The caller's stream is kept without a copy, so it must stay open and unchanged
				// until End.
				loadBalancingData.jobXml = xml;
				loadBalancingData.outputStream = new FileStream(outputFileName, System.IO.FileMode.Create);
				loadBalancingData.streamsToClose.Add(loadBalancingData.outputStream);
			}
			else
			{
				try
				{
					if (job != null)
					{
						throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");
					}
					createJobObject();
					job.begin(xml, outputFileName);
				}
				finally
				{
					loadLog(job);
				}
			}
		}

	    /// <summary> 
	    /// Starts the job. The job is given as a string and the result is written to a stream.
	    /// </summary>     
		/// <param name="xml"> The job xml.</param>
		/// <param name="outputStream"> The output stream.</param>
		public void Begin (string xml, Stream outputStream)
		{
			if (useLoadBalancing)
			{
				if (loadBalancingData != null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");
				}

				loadBalancingData = new LoadBalancingData();
				// Unlike the file-output overload, no byte order mark is written here.
				loadBalancingData.jobXml = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(xml));
				loadBalancingData.outputStream = outputStream;
			}
			else
			{
				try
				{
					if (job != null)
					{
						throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");
					}
					createJobObject();
					job.begin(xml, outputStream);
				}
				finally
				{
					loadLog(job);
				}
			}
		}

	    /// <summary> 
	    /// Starts the job. The job is given as a stream and the result is written to a stream.
	    /// </summary>     
		/// <param name="xml"> The job xml.</param>
		/// <param name="outputStream"> The output stream.</param>
		public void Begin (Stream xml, Stream outputStream)
		{
			if (useLoadBalancing)
			{
				if (loadBalancingData != null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");
				}

				loadBalancingData = new LoadBalancingData();
				loadBalancingData.jobXml = xml;
				loadBalancingData.outputStream = outputStream;
			}
			else
			{
				try
				{
					if (job != null)
					{
						throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() already called.");
					}
					createJobObject();
					job.begin(xml, outputStream);
				}
				finally
				{
					loadLog(job);
				}
			}
		}

	    /// <summary> 
	    /// The next step after begin() is called, is to add one or more documents
	    /// into this batch. The documents are given as a file name (string).
	    /// Most often used for big files.
	    /// </summary>     
		/// <param name="filePath"> The file name of the source document to be added.
	    /// </param>
	    public void AddDocumentUrl (string filePath)
	    {
			// Adds an unique id
			Hashtable properties = new Hashtable();
			// Each document gets a fresh GUID under "id" when the caller passes no properties.
			properties.Add("id", Guid.NewGuid().ToString());
			AddDocumentUrl (filePath, properties);
	    }

	    /// <summary> 
	    /// The next step after begin() is called, is to add one or more documents
	    /// into this batch. The documents are given as a file name (string).
	    /// Most often used for big files.
	    /// </summary>     
		/// <param name="filePath"> The file name of the source document to be added.
	    /// </param>
		/// <param name="properties"> Hashtable of properties.
	    /// </param>
	    public void AddDocumentUrl (string filePath, Hashtable properties)
	    {
			if (useLoadBalancing)
			{
				if (loadBalancingData == null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");
				}

				// open the file to be able to send it to the other server
				Stream inputStream = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				loadBalancingData.inputDocuments.Add(inputStream);
				loadBalancingData.inputDocumentsProperties.Add(properties);
				loadBalancingData.streamsToClose.Add(inputStream);
			}
			else
			{
				if (job == null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");
				}
				string str = getPropertiesString (properties);
				job.addDocumentUrl (filePath, str);
			}
	    }



	    /// <summary> 
	    /// The next step after begin() is called, is to add one or more documents as a
	    /// string.
	    /// </summary>     
		/// <param name="xmlDocument"> The source document to add.
	    /// </param>
	    public void AddDocument (string xmlDocument)
	    {
			// Adds an unique id
			Hashtable properties = new Hashtable();
			properties.Add("id", Guid.NewGuid().ToString());
			AddDocument (xmlDocument, properties);
	    }

	    /// <summary> 
	    /// The next step after begin() is called, is to add one or more documents as a string.
	    /// Most often used for small files.
	    /// </summary>     
		/// <param name="xmlDocument"> The source document to add.
		/// </param>
		/// <param name="properties"> Hashtable of properties.
	    /// </param>
	    public void AddDocument (string xmlDocument, Hashtable properties)
	    {
			Byte[] bytes = System.Text.Encoding.Unicode.GetBytes(xmlDocument);
			AddDocument (bytes, properties);
	    }
	    
	    /// <summary> 
	    /// The next step after begin() is called, is to add one or more documents into this batch.
	    /// The documents are given as a memory stream.
	    /// Most often used for big files.
	    /// </summary>     
		/// <param name="document"> The source document to be added.
	    /// </param>
	    public void AddDocument (Stream document)
	    {
			// Adds an unique id
			Hashtable properties = new Hashtable();
			properties.Add("id", Guid.NewGuid().ToString());
			AddDocument (document, properties);
	    }


	    /// <summary> 
	    /// The next step after begin() is called, is to add one or more documents into this batch.
	    /// The documents are given as a memory stream.
	    /// Most often used for big files.
	    /// </summary>     
		/// <param name="document"> The source document to be added.
		/// </param>
		/// <param name="properties"> Hashtable of properties.
	    /// </param>
	    public void AddDocument (Stream document, Hashtable properties)
	    {
			if (useLoadBalancing)
			{
				if (loadBalancingData == null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");
				}

				// A caller's stream is only referenced here, so it must stay readable until End
				// and is not closed by this class.
				loadBalancingData.inputDocuments.Add(document);
				loadBalancingData.inputDocumentsProperties.Add(properties);
			}
			else
			{
				if (job == null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");
				}
				string str = getPropertiesString (properties);
				job.addDocumentStream (document, str);
			}
	    }

	    /// <summary> 
	    /// The next step after begin() is called, is to add one or more documents into this batch.
	    /// The documents are given as an array of byte.
	    /// </summary>     
		/// <param name="document"> The source document to be added.
	    /// </param>
	    public void AddDocument (byte[] document)
	    {
			AddDocument(new MemoryStream(document));
	    }

	    /// <summary> 
	    /// The next step after begin() is called, is to add one or more documents into this batch.
	    /// The documents are given as an array of byte.
	    /// </summary>     
		/// <param name="document"> The source document to be added.
		/// </param>
		/// <param name="properties"> Hashtable of properties.
	    /// </param>
	    public void AddDocument (byte[] document, Hashtable properties)
	    {
			AddDocument(new MemoryStream(document), properties);
	    }



	    /// <summary> 
	    /// Ends the job, once all the documents are added. The added documents are rendered
	    /// into the output document and the resources of the job are released.
	    /// </summary>     
		public void End() 
		{
			if (useLoadBalancing)
			{
				if (loadBalancingData == null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");
				}
			}
			else
			{
				if (job == null)
				{
					throw new DALException("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.");
				}
			}
			// An End without a matching Begin throws here instead of silently doing nothing in
			// releaseResources.
			releaseResources();
		}

	    /// <summary> 
	    /// Sets a job property.
	    /// </summary>     
		/// <param name="name"> The property name.</param>
		/// <param name="val"> The integer value.
	    /// </param>
		public void SetProperty(string name, int val)
		{
			if (!this.properties.ContainsKey(name))
				this.properties.Add(name, val);
			else
				this.properties[name] = val;
		}

	    /// <summary> 
	    /// Sets a job property.
	    /// </summary>     
		/// <param name="name"> The property name.</param>
		/// <param name="val"> The string value.
	    /// </param>
		public void SetProperty(string name, string val)
		{
			if (!this.properties.ContainsKey(name))
				this.properties.Add(name, val);
			else
				this.properties[name] = val;
		}


		/// <summary> Builds a string containing all the semicolon sepparated properties.
		/// </summary>
		private static string getPropertiesString(Hashtable properties)
		{
			// Builds "key=value" pairs joined by ';' with no escaping; for example, id=abc and n=2
			// give "id=abc;n=2" in hash order. Values containing ';' or '=' are therefore
			// ambiguous.
			string str = "";
			ICollection keys = properties.Keys;
			foreach (string key in keys)
			{
				object val = properties[key];
				if (str.Length > 0)
				{
					str += ";";
				}
				str += string.Format("{0}={1}", key, val);
			}
			return str;
		}

		private void loadLog(XFDALWrapper engine)
		{
			try
			{
				// Clearing the cached Log forces the next read to parse the new XML.
				this.logValue = null;
				this.logXml = engine.log;
			}
			catch (Exception e)
			{
				LogEvent evt = new LogEvent();
				evt.severity = Severity.Error;
				evt.message = "Failed to load the log: " + e.ToString();
				// A read failure is turned into a one-event log, so the Log property always has
				// something to report.
				this.logXml = new Log { events = new LogEvent[] { evt }}.xml;
			}

		}

		/// <summary>
		/// Reference to the underlying job object
		/// </summary>
		private XFDALWrapper job;


		public Log Log
		{
			get 
			{
				// The parsed log is cached; when there is no XML at all, a new empty Log is
				// returned each time and nothing is cached.
				if (this.logValue == null)
				{
					if (this.logXml != null)
					{
						try
						{
							System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Log));
							this.logValue = (Log) serializer.Deserialize(new StringReader(this.logXml));
						}
						catch (Exception e)
						{
							LogEvent evt = new LogEvent();
							evt.severity = Severity.Error;
							evt.message = "Failed to deserialize log xml: " + e.ToString();
							this.logValue = new Log { events = new LogEvent[] { evt }};
						}
						return this.logValue;
					}
					return new Log();
				}
				return this.logValue;
			}
		}
		private Log logValue = null;
		internal string logXml = null;
	}
}
