/*
 * Tests rendering and DAL jobs handed to a remote server. Server starts the example program with
 * the serve argument in a child mono process, after writing registry values that name a free port
 * for the server and for the client's server list. Each test builds its documents in temp folders.
 * Because the server runs in its own folder, a relative doc.fo resolves there, and the text in the
 * output shows which side rendered it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Galvavio.XF;
using Galvavio.XF.DAL;
using Xunit;

namespace XF.Tests
{
    public class LoadBalancingTests
    {
        /// <summary>
        /// The example program serving XFRemotingObject in its own process and folder, listed as the
        /// client's only remote server.
        /// </summary>
        class Server : IDisposable
        {
            readonly Process process;
            readonly RegistryValues[] values;

            public Server(string folder, string useLocalHost)
            {
                // Port 0 lets the system pick a free port. The listener is stopped again so that
                // the server can take that port.
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
                free.Stop();
                values = new[]
                {
                    new RegistryValues(@"SOFTWARE\Galvavio\Remoting\Server\Tcp", port, ""),
                    new RegistryValues(@"SOFTWARE\Galvavio\Remoting\Client\Servers", "tcp://localhost:" + port, ""),
                    new RegistryValues(@"SOFTWARE\Galvavio\Remoting\Client", "Use Remote Servers", "true", "Use LocalHost", useLocalHost),
                };
                // If starting the process or the check below fails, Dispose removes the registry
                // values before the exception passes on.
                try
                {
                    process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Programs.Bin, "Galvavio.XF.Example.exe") + "\" serve")
                    {
                        WorkingDirectory = folder,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                    });
                    // Blocks until the server prints its first line, which must start with
                    // Serving, before any test call is made.
                    Assert.StartsWith("Serving", process.StandardOutput.ReadLine());
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                // process is null when Process.Start threw; in that case only the registry values
                // are undone.
                if (process != null && !process.HasExited)
                {
                    // The test ends the server by closing its standard input, then waits up to 10
                    // seconds for it to exit.
                    process.StandardInput.Close();
                    process.WaitForExit(10000);
                }
                // The registry values are removed only after the process, so they stay set while
                // the server runs.
                foreach (RegistryValues v in values)
                    v.Dispose();
            }
        }

        static string Folder(string text)
        {
            string folder = Programs.TempFolder();
            File.WriteAllText(Path.Combine(folder, "doc.fo"), Documents.Fo(text));
            return folder;
        }

        [Fact]
        public void RendersAndRunsDalJobsOnTheServer()
        {
            // With Use LocalHost false, the text Served in the output shows that the render took
            // place on the server.
            using (new Server(Folder("Served"), "false"))
            {
                XFEngine engine = new XFEngine { OutputFormat = OutputFormat.TEXT };
                MemoryStream output = new MemoryStream();
                engine.RenderUrl("doc.fo", output);
                Assert.Equal("XF TEXT 1 page(s)\nServed\n", Encoding.UTF8.GetString(output.ToArray()));
                Assert.Equal("Rendered 1 page(s)", engine.Log.events[0].message);

                MemoryStream dal = new MemoryStream();
                string held = Path.Combine(Folder("Held"), "doc.fo");
                // The file stays open with FileShare.Read while the job adds it, so the job has to
                // read it while another reader holds it.
                using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (MultipartDALJob job = new MultipartDALJob())
                {
                    job.Begin("<job>Job</job>", dal);
                    job.AddDocument(Documents.Fo("A"), new Hashtable { { "id", "a" } });
                    job.AddDocumentUrl(held, new Hashtable { { "id", "held" } });
                    job.End();
                    // The fourth log event reports the document added with id a.
                    Assert.Equal("Document a added to the output", job.Log.events[3].message);
                }
                // The DAL output is the job's rendering, followed by each document in the order it
                // was added.
                Assert.Equal("XF PDF 1 page(s)\nJob\nXF PDF 1 page(s)\nA\nXF PDF 1 page(s)\nHeld\n", Encoding.UTF8.GetString(dal.ToArray()));

                SimpleDALJob simple = new SimpleDALJob();
                simple.Process("<job>Simple</job>", Path.Combine(Programs.TempFolder(), "simple.pdf"));
                Assert.Equal("Rendered 1 page(s)", simple.Log.events[0].message);
            }
        }

        [Fact]
        public void AlternatesBetweenTheServerAndTheLocalEngine()
        {
            string local = Folder("Local");
            string before = Environment.CurrentDirectory;
            using (new Server(Folder("Served"), "true"))
                try
                {
                    Environment.CurrentDirectory = local;
                    // With Use LocalHost true, two renders of the same relative doc.fo from the
                    // local folder are expected to split between the server and the local engine.
                    new XFEngine().RenderUrl("doc.fo", Path.Combine(local, "1.pdf"));
                    new XFEngine().RenderUrl("doc.fo", Path.Combine(local, "2.pdf"));
                }
                finally
                {
                    Environment.CurrentDirectory = before;
                }

            string[] outputs = { File.ReadAllText(Path.Combine(local, "1.pdf")), File.ReadAllText(Path.Combine(local, "2.pdf")) };
            // Sorted because which render went where is not fixed; only the pair Local and Served
            // is checked.
            Array.Sort(outputs);
            Assert.Equal(new[] { "XF PDF 1 page(s)\nLocal\n", "XF PDF 1 page(s)\nServed\n" }, outputs);
        }
    }
}
