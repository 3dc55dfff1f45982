/*
 * File-path job output: Validate rejects an empty path and SetOutput writes the data to that file.
 */
using System;
using System.IO;

namespace Galvavio.XF.Jobs
{
    [Serializable]
    public class FileOutput : IJobOutput
    {
        private string path = "";

		public FileOutput()
		{}

		public FileOutput(string path)
		{
			this.path = path;
		}

		public String Path
		{
			get { return path;}
			set { path = value; }
		}

		public void Validate()
		{
			if (Path.Length == 0)
				throw new Exception("Output file path must be specified");
		}

		public void SetOutput(Stream data, string jobName, string mimeType) 
		{    
			// FileMode.Create truncates an existing file. Data is copied from its current position
			// until Read returns 0; the final zero-length Write does nothing.
			FileStream wf=new FileStream(this.Path, FileMode.Create, FileAccess.Write, FileShare.None);
			try
			{

				byte[] buffer = new byte[1024 * 100];
				int count;

				do
				{
					count = data.Read(buffer, 0, buffer.Length);
					wf.Write(buffer, 0, count);
				} while (count > 0);
			}
			finally
			{
				wf.Close();
			}
		}

	}
}
