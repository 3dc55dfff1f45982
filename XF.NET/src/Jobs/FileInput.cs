/*
 * File-path job input: Validate rejects an empty path and GetInput opens a new read-only stream,
 * shared for reading, on every call, which the caller must close.
 */
using System;
using System.IO;

namespace Galvavio.XF.Jobs
{
    [Serializable]
	public class FileInput : IJobInput
    {
        private string path = "";
		
		public FileInput()
		{}

		public FileInput(string path)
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
				throw new Exception("Input file path must be specified");
		}

		public Stream GetInput()
		{
			return new FileStream(this.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
		}
    }
}
