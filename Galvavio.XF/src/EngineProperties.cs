using System.Text;

//for hashtable
using System.Collections;

namespace Galvavio.XF
{
	class EngineProperties
	{
		//buffer size for copy
		private const int BUFFER_SIZE = 10 * 1024;

		/// <summary>
		/// Defaults to automatic detection of the input format when the caller sets nothing.
		/// </summary>
		public InputFormat inputFormat = InputFormat.AUTO;
		public OutputFormat outputFormat = OutputFormat.DEFAULT;
		public Encoding encodingOverride = Encoding.UTF8;

		/// <summary>
		/// Empty by default, not null.
		/// </summary>
		public string baseUrl = "";

		//log variables
		public string logXml = null;
		public Log logValue = null;
		public string OutputMimeType
		{
			get
			{
				// Derived on each read from outputFormat, so it always matches the current format.
				return HttpUtils.getOutputMimeType(outputFormat);
			}
		}
		
		//advanced properties stored as a hashtable
		//default is null
		public Hashtable properties = null;
		
		//default timeout value
		public int timeoutVal=0;
	
	}
}
