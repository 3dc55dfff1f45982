/*
 * Runs one render of an input file to an output file and prints either its elapsed time or the
 * error message, tagged with the job's ordinal.
 */
using System;
using System.Runtime.InteropServices;
using Galvavio.XF;

namespace LoadTest.NET {
	internal class RenderingOperation {
		private int ordinal;
		private string inputFile;
		private string outputFile;

		public RenderingOperation(string inputFile, string outputFile, int ordinal) {
			this.inputFile = inputFile;
			this.outputFile = outputFile;
			this.ordinal = ordinal;
		}

		[DllImport("kernel32.dll")]
		private static extern short QueryPerformanceCounter(ref long x);

		[DllImport("kernel32.dll")]
		private static extern short QueryPerformanceFrequency(ref long x);


		public void run() {
			XFEngine xfe = new XFEngine();
			try {
				long start = 0;
				long end = 0;
				long freq = 0;

				// Elapsed seconds are counter ticks divided by ticks per second, so start 1000,
				// end 5000 and freq 2000 print 2.00 sec.
				QueryPerformanceFrequency(ref freq);
				QueryPerformanceCounter(ref start);
				xfe.RenderUrl(inputFile, outputFile);
				QueryPerformanceCounter(ref end);

				Console.Out.WriteLine("[[Job# {0} took {1:0.00} sec\n{2} - {3}\n]]",
					ordinal, (end-start)*1.0/freq, inputFile, outputFile);
			}
			catch(Exception e) {
				Console.Out.WriteLine("[[Job# {0} failed - the error message is: {1}\n{2} - {3}\n]]",
					ordinal, e.Message, inputFile, outputFile);
			}
		}
	}
}
