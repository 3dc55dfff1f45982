// Example of the Galvavio.XF library: renders an input file to an output file with XFEngine and
// prints the engine log. With the argument "serve" it does the part of the "XF Rendering Services"
// host instead: starts the load-balancing server (XFRemotingServer) and waits.
using System;
using Galvavio.XF;
using Galvavio.XF.Remoting.Implementation;

namespace Galvavio.XF.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "serve")
            {
                new XFRemotingServer().StartLoadBalancingService();
                Console.WriteLine("Serving XFRemotingObject; press Enter to stop.");
                Console.ReadLine();
                return 0;
            }
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Galvavio.XF.Example.exe inputFile outputFile | serve");
                return 1;
            }
            XFEngine engine = new XFEngine();
            engine.OutputFormat = Util.GetOutputFormatFromFileName(args[1]);
            engine.RenderUrl(args[0], args[1]);
            Console.Write(engine.Log.ToString());
            return 0;
        }
    }
}
