/*
 * Renders one input file to one output file with an XFEngine, timing the render with the Windows
 * high-resolution performance counter. It then prints both paths, the elapsed seconds and the
 * engine's log; any exception prints only its message to standard error.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Galvavio.XF;

namespace rnet
{
    class Application
    {
        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceCounter(ref long x);

        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceFrequency(ref long x);

        [STAThread]
        static void Main(string[] args)
        {
			// Exactly two arguments are required; otherwise usage goes to standard error and
			// nothing renders.
			if (args.Length != 2) {
				Console.Error.WriteLine("rnet - Render XSL-F0, SVG or xChart documents using XF Rendering Services for .NET");
				Console.Error.WriteLine("");
				Console.Error.WriteLine("Usage rnet.exe inputFile outputFile");
				return;
			}
            try {
                long start = 0;
                long stop = 0;
                long freq = 0;

                // Elapsed seconds is the tick difference over ticks per second: 30,000,000 ticks
                // at 10,000,000 per second prints 3.000.
                QueryPerformanceFrequency(ref freq);
                QueryPerformanceCounter(ref start);

                XFEngine engine = new XFEngine();
                string input = Path.GetFullPath(args[0]);
                string output = Path.GetFullPath(args[1]);

                // Convert the file.
                engine.RenderUrl(input, output);

                QueryPerformanceCounter(ref stop);
                Console.WriteLine("Rendering {0} to {1}", input, output);
                // Multiplying by 1.0 makes the division floating-point instead of truncating.
                Console.WriteLine("Took {0:0.000} seconds", (stop - start)
                    * 1.0 / freq);
                Console.WriteLine("---------------------------------------------");
                Console.Write(engine.Log.ToString());
                Console.WriteLine("---------------------------------------------");
            } catch (Exception e) {
				Console.Error.WriteLine(e.Message);
            }
        }
    }
}
