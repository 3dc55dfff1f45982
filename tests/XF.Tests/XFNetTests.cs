/*
 * Tests the lower-case API in the assembly reached through the xfnet alias. Its renderer object,
 * configured through fields, either renders strings, streams and URLs directly, or loads a
 * document and then exports, prints or faxes it. A merge context concatenates several exports into
 * one output. Further tests cover the stream adapter's Seek, the images produced by HTML output,
 * registry settings and their defaults, the job logger's master log file, and trace output from
 * running the example program.
 */
extern alias xfnet;
using System;
using System.IO;
using System.Text;
using xfnet::Galvavio.XF;
using Xunit;

namespace XF.Tests
{
    public class XFNetTests
    {
        /// <summary>
        /// ToArray ignores Position, so the whole buffer is decoded even after writing has moved
        /// the position to the end.
        /// </summary>
        static string Text(MemoryStream stream) => Encoding.UTF8.GetString(stream.ToArray());

        static MemoryStream Input(string text) => new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo(text)));

        [Fact]
        public void RendersStringsStreamsAndUrlsToFilesAndStreams()
        {
            string dir = Programs.TempFolder();
            string url = Path.Combine(dir, "in.fo");
            File.WriteAllText(url, Documents.Fo("Url"));
            XFRenderer renderer = new XFRenderer { outputFormat = XFRenderer.OutputFormat.TEXT, inputFormat = XFRenderer.InputFormat.XSLFO, baseUrl = dir, timeout = 5, encoding = Encoding.UTF8 };
            renderer.setProperty("copies", 2);
            renderer.setProperty("scale", 1.5);

            renderer.render(Documents.Fo("String"), Path.Combine(dir, "1.txt"));
            MemoryStream streamed = new MemoryStream();
            renderer.render(Input("Stream"), streamed);
            renderer.render(Input("Stream to file"), Path.Combine(dir, "2.txt"));
            renderer.renderUrl(url, Path.Combine(dir, "3.txt"));
            MemoryStream urlStreamed = new MemoryStream();
            renderer.renderUrl(url, urlStreamed);

            Assert.Equal("XF TEXT 1 page(s)\nString\n", File.ReadAllText(Path.Combine(dir, "1.txt")));
            Assert.Equal("XF TEXT 1 page(s)\nStream\n", Text(streamed));
            Assert.Equal("XF TEXT 1 page(s)\nStream to file\n", File.ReadAllText(Path.Combine(dir, "2.txt")));
            Assert.Equal("XF TEXT 1 page(s)\nUrl\n", File.ReadAllText(Path.Combine(dir, "3.txt")));
            Assert.Equal("XF TEXT 1 page(s)\nUrl\n", Text(urlStreamed));
            // After five renders the log text holds a single entry, so it is expected to reflect
            // only the latest render. Each entry ends with a space before CRLF.
            Assert.Equal("Information: Rendered 1 page(s) \r\n", renderer.log.ToString());
            // Filtering by Error drops the Information entry, as the xml form of the filtered log
            // shows.
            Assert.DoesNotContain("Rendered", renderer.log.Filter(Severity.Error).xml);
            Assert.Equal("text/plain", renderer.outputMimeType);

            // A malformed input throws and leaves at least one Error entry in the same log.
            Assert.ThrowsAny<Exception>(() => renderer.render(Documents.Malformed, new MemoryStream()));
            Assert.False(renderer.log.Filter(Severity.Error).IsEmpty());
        }

        [Fact]
        public void RendersToAnHttpResponseFlushingAllButHtmlByDefault()
        {
            RecordedResponse pdf = new RecordedResponse();
            // A new renderer defaults to PDF and flushes it: 23 bytes, made of the 16-character
            // header, a newline, "Hello" and a newline.
            new XFRenderer().render(Documents.Fo("Hello"), pdf.Response);
            Assert.Equal("application/pdf", pdf.Response.ContentType);
            Assert.Equal("XF PDF 1 page(s)\nHello\n", pdf.Body);
            Assert.Equal("23", pdf.Headers["Content-Length"]);

            string url = Path.Combine(Programs.TempFolder(), "in.fo");
            File.WriteAllText(url, Documents.Fo("Url"));
            XFRenderer html = new XFRenderer { outputFormat = XFRenderer.OutputFormat.HTML };
            RecordedResponse unflushed = new RecordedResponse();
            html.renderUrl(url, unflushed.Response);
            Assert.Equal("text/html", unflushed.Response.ContentType);
            // HTML is not flushed by default, so only the content type reaches the response.
            Assert.Equal("", unflushed.Body);

            // Switching AutoFlushResponse on afterwards makes the same renderer write the HTML
            // body.
            html.setProperty("AutoFlushResponse", true);
            RecordedResponse flushed = new RecordedResponse();
            html.render(Input("Stream"), flushed.Response);
            Assert.Equal("XF HTML 1 page(s)\nStream\n", flushed.Body);
        }

        [Fact]
        public void LoadsADocumentThenExportsPrintsAndFaxesIt()
        {
            string spool = Spool.Use();
            using (XFRenderer renderer = new XFRenderer())
            {
                // This API names its own lower-case load methods in the message.
                Assert.Equal("You must first load a valid document using load() or loadUrl().", Assert.ThrowsAny<Exception>(() => renderer.exportTo(new MemoryStream())).Message);

                renderer.load(Documents.Fo("One", "Two"));
                Assert.Equal(2, renderer.getPageCount());
                // Indices are zero-based, so 0 and 1 address the two loaded pages. Sizes are
                // compared to two decimal places.
                Assert.Equal(595.28, renderer.getPageWidth(0), 2);
                Assert.Equal(841.89, renderer.getPageHeight(1), 2);
                renderer.exportTo(Path.Combine(spool, "out.pdf"));
                Assert.Equal("XF PDF 2 page(s)\nOne\nTwo\n", File.ReadAllText(Path.Combine(spool, "out.pdf")));

                // Each load replaces the previous document, so this export reports one page.
                renderer.load(Input("Stream"));
                MemoryStream output = new MemoryStream();
                renderer.exportTo(output);
                Assert.Equal("XF PDF 1 page(s)\nStream\n", Text(output));

                string url = Path.Combine(spool, "in.fo");
                File.WriteAllText(url, Documents.Fo("Url"));
                renderer.loadUrl(url);
                // Printing uses the document loaded from the URL, and the spool holds its PDF
                // rendering as the printer's first job.
                renderer.printTo("Office", XFRenderer.PrintMode.PCL);
                Assert.Equal("XF PDF 1 page(s)\nUrl\n", Spool.Read(spool, "Office", "1.prn"));

                // A receiver without a number is rejected with this message. The next call shows
                // that a sender name and a receiver number are enough to send a fax.
                Assert.Equal("Recipient number is mandatory.", Assert.ThrowsAny<Exception>(() => renderer.sendFax(new FaxSender(), new FaxReceiver())).Message);
                renderer.sendFax(new FaxSender { Name = "Me" }, new FaxReceiver { FaxNumber = "5550100" });
                Assert.Equal("XF PDF 1 page(s)\nUrl\n", Spool.Read(spool, "fax", "5550100.fax"));
            }
        }

        [Fact]
        public void TheStreamBridgeReportsTheWholeSeekPosition()
        {
            // Eight unmanaged bytes receive the 64-bit position that the adapter writes back,
            // because this Seek takes a pointer instead of an out parameter.
            IntPtr position = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
            try
            {
                // Starting from -1 sets every bit, so a write that reached only the low four bytes
                // would read back as 0xFFFFFFFF00000003 instead of 3.
                System.Runtime.InteropServices.Marshal.WriteInt64(position, -1);
                // Origin 0 seeks from the start of the ten-byte stream.
                new Galvavio.Core.NETStreamToStream(new MemoryStream(new byte[10])).Seek(3, 0, position);
                Assert.Equal(3L, System.Runtime.InteropServices.Marshal.ReadInt64(position));
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(position);
            }
        }

        [Fact]
        public void CollectsTheRenderedImagesOfHtmlOutput()
        {
            string dir = Programs.TempFolder();
            File.WriteAllBytes(Path.Combine(dir, "pic.png"), new byte[] { 137, 80, 78, 71 });
            string url = Path.Combine(dir, "in.fo");
            File.WriteAllText(url, Documents.Fo("Picture <fo:external-graphic src=\"url('pic.png')\"/>"));

            XFRenderer renderer = new XFRenderer { outputFormat = XFRenderer.OutputFormat.HTML };
            renderer.renderUrl(url, new MemoryStream());
            renderer.renderUrl(url, new MemoryStream());
            // After two renders, the stream kept under the src name still holds exactly the file's
            // four bytes, so a repeat render must not add to it.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, ((MemoryStream)renderer.renderedImagesStreams["pic.png"]).ToArray());

            string folder = Directory.CreateDirectory(Path.Combine(dir, "images")).FullName;
            // With renderedImagesFolder set, images are expected to be written into that folder,
            // and the in-memory dictionary stays empty.
            XFRenderer toFolder = new XFRenderer { outputFormat = XFRenderer.OutputFormat.HTML, renderedImagesFolder = folder };
            toFolder.renderUrl(url, new MemoryStream());
            Assert.Empty(toFolder.renderedImagesStreams);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(folder, "pic.png")));
        }

        [Fact]
        public void MergesDocumentsIntoItsOwnMergeContext()
        {
            string path = Path.Combine(Programs.TempFolder(), "merged.ps");
            using (XFMergeContext ctx = new XFMergeContext())
            {
                // The format is set before setOutput and is expected to survive that call.
                ctx.outputFormat = XFRenderer.OutputFormat.POSTSCRIPT;
                ctx.setOutput(path);
                Assert.Equal(XFRenderer.OutputFormat.POSTSCRIPT, ctx.outputFormat);
                using (XFRenderer renderer = new XFRenderer())
                    foreach (string text in new[] { "One", "Two" })
                    {
                        renderer.load(Documents.Fo(text));
                        renderer.exportTo(ctx);
                    }
            }
            // Output is checked only after the context is disposed. Each export appends its own
            // header, giving two one-page sections in one file.
            Assert.Equal("XF POSTSCRIPT 1 page(s)\nOne\nXF POSTSCRIPT 1 page(s)\nTwo\n", File.ReadAllText(path));

            MemoryStream output = new MemoryStream();
            using (XFMergeContext ctx = new XFMergeContext())
            {
                ctx.setOutput(output);
                // Once an output is set, the context refuses a second one.
                Assert.Throws<InvalidOperationException>(() => ctx.setOutput(new MemoryStream()));
                using (XFRenderer renderer = new XFRenderer())
                {
                    renderer.load(Documents.Fo("Streamed"));
                    renderer.exportTo(ctx);
                }
            }
            Assert.Equal("XF PDF 1 page(s)\nStreamed\n", Text(output));
        }

        [Fact]
        public void ReadsItsSettingsFromTheRegistryWithDefaults()
        {
            // With no registry values present these defaults are expected, including -1 for the
            // engine object limit and null for the master log name.
            Assert.Equal(@".\Private$\XFNormalJobs", Settings.GetNormalQueueName());
            Assert.Equal(2, Settings.GetThreadsPerQueue());
            Assert.Null(Settings.GetMasterLogFileName());
            Assert.Equal(-1, Settings.GetMaxActiveEngineObjects());

            // The thread count is stored as the string "3" but read back as the integer 3, while
            // the engine limit is stored as an int.
            using (new RegistryValues(@"SOFTWARE\Galvavio\XFJobsServer", "Normal Queue Name", @".\Private$\Other", "Number of Threads per Queue", "3"))
            using (new RegistryValues(@"SOFTWARE\Galvavio\Core", "Log File Name", "/tmp/master.log"))
            using (new RegistryValues(@"SOFTWARE\Galvavio\XF.NET", "Max Active Engine Objects", 4))
            {
                Assert.Equal(@".\Private$\Other", Settings.GetNormalQueueName());
                Assert.Equal(3, Settings.GetThreadsPerQueue());
                Assert.Equal("/tmp/master.log", Settings.GetMasterLogFileName());
                Assert.Equal(4, Settings.GetMaxActiveEngineObjects());
            }
        }

        [Fact]
        public void TheJobLoggerAppendsToTheMasterLog()
        {
            string log = Path.Combine(Programs.TempFolder(), "master.log");
            using (new RegistryValues(@"SOFTWARE\Galvavio\Core", "Log File Name", log))
            {
                xfnet::Galvavio.XF.Jobs.Logger logger = new xfnet::Galvavio.XF.Jobs.Logger();
                logger.Log(xfnet::Galvavio.XF.Jobs.LogSeverity.Information, "started {0}", "job");
                // Another logger holds the file open at the same time.
                using (new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    logger.Log(xfnet::Galvavio.XF.Jobs.LogSeverity.Warning, "slow");
                // An exception is logged as an error under its message.
                logger.Log(new Exception("failed"));
            }
            // The log is read as UTF-16 and split on CRLF, so the three calls must produce exactly
            // three lines, including the one made while the file was held open.
            string[] lines = Encoding.Unicode.GetString(File.ReadAllBytes(log)).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            // Expected line shape: "JOBS" and 16 spaces, an id of three or more upper-case hex
            // digits, then weekday, month, day, time and four-digit year, then the padded severity
            // tag and the formatted message.
            Assert.Matches(@"^JOBS {16}[0-9A-F]{3,}  \w{3} \w{3} \d\d \d\d:\d\d:\d\d \d{4}  INFO : started job$", lines[0]);
            Assert.EndsWith("  WARN : slow", lines[1]);
            Assert.EndsWith("  ERR  : failed", lines[2]);
        }

        [Fact]
        public void TracingWritesTheEngineScopesOfARender()
        {
            string dir = Programs.TempFolder();
            string log = Path.Combine(dir, "trace.log");
            File.WriteAllText(Path.Combine(dir, "in.fo"), Documents.Fo("Hello"));

            Programs.Result run;
            using (new RegistryValues(@"SOFTWARE\Galvavio\Core", "Log Trace Diagnostics", "true", "Log File Name", log))
                run = Programs.Run(dir, "XF.NET.Example.exe", "in.fo", "out.pdf");

            Assert.Equal("Information: Rendered 1 page(s) \r\n", run.Output);
            string trace = File.ReadAllText(log);
            // Each trace line starts with the program name and seven spaces, two five-character
            // hex fields split by a slash, and 24 more characters, then "TRACE:".
            Assert.Matches(@"(?m)^XF\.NET\.Example\.exe {7}[ 0-9A-F]{5}/[0-9A-F ]{5}.{24}  TRACE: Loaded Galvavio\.Core", trace);
            Assert.Contains("TRACE: [ XFCore.XFCore", trace);
            // Scopes are written with "[" on entry and "]" on exit.
            Assert.Contains("TRACE: ] XFCore.exportToFile", trace);
        }
    }
}
