/*
 * Ordered list of input URLs for merge jobs: Validate needs at least one, GetInput always throws,
 * and RenderingJob instead enumerates the URLs in the order AddUrl added them.
 */
using System;
using System.IO;
using System.Collections;

namespace Galvavio.XF.Jobs
{
    [Serializable]
	public class MultiFileInput : IJobInput, IEnumerable
    {
        ArrayList files = new ArrayList();
	
		public void Validate()
		{
			if (files.Count == 0)
				throw new Exception("No input files provided");
		}

		public Stream GetInput()
		{
			throw new InvalidOperationException(
				"Multiple file input can not be accessed " + 
				"through IJobInput interface.");

		}

		public void AddUrl(String url)
		{
		    files.Add(url); 
		}
		public IEnumerator GetEnumerator()
		{
			return files.GetEnumerator();
		}
	}
}
