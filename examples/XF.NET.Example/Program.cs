// Example of the XF.NET library: renders an input file to an output file with XFRenderer and
// prints the engine log. With the argument "runner" it does the part of the jobs service instead:
// starts XFJobRunner, which executes the jobs that Job.Dispatch queues, and waits.
using System;
using Galvavio.XF;

namespace XF.NET.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "runner")
            {
                XFJobRunner runner = new XFJobRunner();
                runner.Start();
                Console.WriteLine("Running the jobs of {0}; press Enter to stop.", Settings.GetNormalQueueName());
                Console.ReadLine();
                runner.Stop();
                // Under Mono the message broker's client keeps threads of its own that would keep
                // the process alive.
                Environment.Exit(0);
                return 0;
            }
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: XF.NET.Example.exe inputFile outputFile | runner");
                return 1;
            }
            XFRenderer renderer = new XFRenderer();
            renderer.renderUrl(args[0], args[1]);
            Console.Write(renderer.log.ToString());
            return 0;
        }
    }
}
