/*
 * Wraps a caller-supplied stream: GetInput returns that same instance every time, so its position
 * is shared, and whoever closes it, as RenderingJob does, closes the caller's stream.
 */
using System;
using System.IO;

namespace Galvavio.XF.Jobs
{
    [Serializable]
    public class StreamInput : IJobInput
    {
		private Stream stream;
		
		public StreamInput()
		{
			stream = null;
		}
		
		public StreamInput(Stream stream)
		{
			this.stream = stream;
		}
		
		public Stream Stream
		{
			get { return stream; }
			set { stream = value; }
		}


		public void Validate()
		{
			if (stream == null)
				throw new Exception("Input stream must be specified");
		}

		public Stream GetInput()
		{
			return stream;
		}
    }
}
