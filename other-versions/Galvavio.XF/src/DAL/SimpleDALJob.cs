using System.IO;
using System.Collections;

namespace Galvavio.XF.DAL
{
	/// <summary>
	/// This class provides an simple API to process documents with Galvavio XF library.
	/// You possibly use it by writing code similar to this:
	/// <code>
	/// SimpleDALJob job = new SimpleDALJob();
	/// job.Process(xmlJob, "output.pdf");
	/// </code>
	/// </summary>
	public class SimpleDALJob
	{
		/// <summary>
		/// Used internally
		/// </summary>		
		internal Hashtable properties;

		private Log logValue = null;

		/// <summary> Default constructor.
		/// </summary>
		public SimpleDALJob ()
		{
			properties = new Hashtable();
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


		/// <summary>
		/// This overload calls Begin, then End, and reads the log once the job has rendered.
		/// </summary>
		public void Process(string xml, string outputFileName)
		{
			using (MultipartDALJob job = new MultipartDALJob())
			{
				// The dictionary is shared with the job rather than copied, so later SetProperty
				// calls on this object also change the job's dictionary.
				job.properties = properties;
				job.Begin(xml, outputFileName);
				job.End();
				logValue = job.Log;
			}
		}

		public void Process(string xml, Stream outputStream)
		{
			using (MultipartDALJob job = new MultipartDALJob())
			{
				try
				{
					job.properties = properties;
					job.Begin(xml, outputStream);
					job.End();
				}
				finally
				{
					// Read in the finally block so that a failed run still exposes its log.
					logValue = job.Log;
				}
			}
		}

		/// <summary>
		/// Contains the log events from the last operation.
		/// </summary>
		public Log Log
		{
			get
			{
				return logValue;
			}
		}
	}
}
