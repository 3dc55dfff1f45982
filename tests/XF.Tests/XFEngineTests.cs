/*
 * Drives the engine object, which renders each input in a single call. Inputs come from a string,
 * stream or URL, and output goes to a file, stream, printer or HTTP response, using whatever
 * format and properties are set on the engine. Results are read back as text, from spool folders
 * set up by Spool.Use and from RecordedResponse. The tests also inspect the engine's log of
 * severity-tagged events and check the helper that maps file names to output formats.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Galvavio.XF;
using Xunit;

namespace XF.Tests
{
    public class XFEngineTests
    {
        [Fact]
        public void RendersAStringToAStreamAndLogsIt()
        {
            XFEngine engine = new XFEngine();
            MemoryStream output = new MemoryStream();

            // The first page's text has a run of three spaces, which the output is expected to
            // collapse to one.
            engine.Render(Documents.Fo("Hello   world", "Page two"), output);

            Assert.Equal("XF PDF 2 page(s)\nHello world\nPage two\n", Encoding.UTF8.GetString(output.ToArray()));
            // A successful render is expected to log exactly one Information event, carrying the
            // page count.
            LogEvent logged = Assert.Single(engine.Log.events);
            Assert.Equal(Severity.Information, logged.severity);
            Assert.Equal("Rendered 2 page(s)", logged.message);
        }

        [Fact]
        public void AMalformedDocumentFailsWithAnErrorEvent()
        {
            XFEngine engine = new XFEngine();

            // The thrown message must match the single Error event, so a failure is both raised
            // and recorded.
            Exception e = Assert.ThrowsAny<Exception>(() => engine.Render(Documents.Malformed, new MemoryStream()));

            var errors = new System.Collections.Generic.List<LogEvent>();
            foreach (LogEvent logged in engine.Log.Filter(Severity.Error))
                errors.Add(logged);
            Assert.Equal(e.Message, Assert.Single(errors).message);
        }

        [Fact]
        public void RendersStreamsAndUrlsToFilesAndStreamsWithItsSettings()
        {
            string dir = Programs.TempFolder();
            string input = Path.Combine(dir, "in.fo");
            File.WriteAllText(input, Documents.Fo("Url"));
            XFEngine engine = new XFEngine
            {
                InputFormat = InputFormat.XSLFO,
                OutputFormat = OutputFormat.TEXT,
                BaseUrl = dir,
                Timeout = 30,
                EncodingOverride = Encoding.UTF8,
            };
            // SetProperty is expected to accept int, double, string and bool values before
            // rendering.
            engine.SetProperty("copies", 2);
            engine.SetProperty("scale", 1.5);
            engine.SetProperty("title", "t");
            engine.SetProperty("draft", false);

            engine.Render(Documents.Fo("String"), Path.Combine(dir, "1.txt"));
            engine.Render(new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo("Stream"))), Path.Combine(dir, "2.txt"));
            MemoryStream toStream = new MemoryStream();
            // The input is UTF-16 with its byte-order mark prefixed. It is expected to render
            // correctly even though EncodingOverride is UTF-8, and the output itself is UTF-8.
            engine.Render(new MemoryStream(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(Documents.Fo("Utf16"))).ToArray()), toStream);
            engine.RenderUrl(input, Path.Combine(dir, "3.txt"));
            MemoryStream urlToStream = new MemoryStream();
            // A plain path and a file URI are both accepted as URLs and give the same result.
            engine.RenderUrl(new Uri(input).AbsoluteUri, urlToStream);

            Assert.Equal("XF TEXT 1 page(s)\nString\n", File.ReadAllText(Path.Combine(dir, "1.txt")));
            Assert.Equal("XF TEXT 1 page(s)\nStream\n", File.ReadAllText(Path.Combine(dir, "2.txt")));
            Assert.Equal("XF TEXT 1 page(s)\nUtf16\n", Encoding.UTF8.GetString(toStream.ToArray()));
            Assert.Equal("XF TEXT 1 page(s)\nUrl\n", File.ReadAllText(Path.Combine(dir, "3.txt")));
            Assert.Equal("XF TEXT 1 page(s)\nUrl\n", Encoding.UTF8.GetString(urlToStream.ToArray()));
            Assert.Equal("text/plain", engine.OutputMimeType);
        }

        [Fact]
        public void PrintsToTheNamedPrinter()
        {
            string spool = Spool.Use();
            string input = Path.Combine(spool, "in.fo");
            File.WriteAllText(input, Documents.Fo("Url"));
            XFEngine engine = new XFEngine();

            // PCL, PostScript and GDI print modes all spool the PDF rendering. Jobs are numbered
            // per printer folder, so Office gets 1.prn and 2.prn while Lab starts again at 1.prn.
            engine.Print(Documents.Fo("String"), "Office", PrintMode.PCL);
            engine.Print(new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo("Stream"))), "Office", PrintMode.POSTSCRIPT);
            engine.PrintUrl(input, "Lab", PrintMode.GDI);

            Assert.Equal("XF PDF 1 page(s)\nString\n", Spool.Read(spool, "Office", "1.prn"));
            Assert.Equal("XF PDF 1 page(s)\nStream\n", Spool.Read(spool, "Office", "2.prn"));
            Assert.Equal("XF PDF 1 page(s)\nUrl\n", Spool.Read(spool, "Lab", "1.prn"));
            // Each print rendered one page, so the first logged event reads "Rendered 1 page(s)".
            Assert.Equal("Rendered 1 page(s)", engine.Log.events[0].message);
        }

        [Fact]
        public void GivesTheMimeTypeOfItsOutputFormat()
        {
            XFEngine engine = new XFEngine();
            // A new engine defaults to PDF output.
            Assert.Equal("application/pdf", engine.OutputMimeType);
            // XSL is expected to report the PDF mime type rather than one of its own.
            var expected = new[] { (OutputFormat.HTML, "text/html"), (OutputFormat.POSTSCRIPT, "application/postscript"), (OutputFormat.PCL, "application/vnd.hp-PCL"), (OutputFormat.XSL, "application/pdf") };
            foreach (var (format, mime) in expected)
            {
                engine.OutputFormat = format;
                Assert.Equal(mime, engine.OutputMimeType);
            }
        }

        [Fact]
        public void RendersToAnHttpResponseAndFlushesItUnlessToldNot()
        {
            RecordedResponse pdf = new RecordedResponse();
            new XFEngine().Render(Documents.Fo("Hello"), pdf.Response);
            Assert.Equal("application/pdf", pdf.Response.ContentType);
            Assert.Equal("XF PDF 1 page(s)\nHello\n", pdf.Body);
            // 23 bytes: the 16-character header, a newline, "Hello" and a final newline.
            Assert.Equal("23", pdf.Headers["Content-Length"]);

            string input = Path.Combine(Programs.TempFolder(), "in.fo");
            File.WriteAllText(input, Documents.Fo("Url"));
            XFEngine engine = new XFEngine { OutputFormat = OutputFormat.HTML };
            engine.SetProperty("AutoFlushResponse", false);
            RecordedResponse html = new RecordedResponse();
            engine.RenderUrl(input, html.Response);
            Assert.Equal("text/html", html.Response.ContentType);
            // With AutoFlushResponse off the rendering is held back, so the body stays empty until
            // Flush is called.
            Assert.Equal("", html.Body);
            html.Response.Flush();
            Assert.Equal("XF HTML 1 page(s)\nUrl\n", html.Body);
            // 22 bytes: the 17-character "XF HTML 1 page(s)" header, a newline, "Url" and a final
            // newline.
            Assert.Equal("22", html.Headers["Content-Length"]);

            RecordedResponse fromStream = new RecordedResponse();
            new XFEngine().Render(new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo("Stream"))), fromStream.Response);
            Assert.Equal("XF PDF 1 page(s)\nStream\n", fromStream.Body);
        }

        [Fact]
        public void TellsTheOutputFormatFromTheFileExtension()
        {
            Assert.Equal(OutputFormat.PDF, Util.GetOutputFormatFromFileName("a.PDF"));
            // Matching ignores case, and the dot in the folder name "dir.x" is not taken as the
            // extension.
            Assert.Equal(OutputFormat.HTML, Util.GetOutputFormatFromFileName("dir.x/a.Htm"));
            Assert.Equal(OutputFormat.TIFF, Util.GetOutputFormatFromFileName("a.tif"));
            Assert.Equal(OutputFormat.XSLFO, Util.GetOutputFormatFromFileName("a.fo"));
            Assert.Equal("Unrecognized file extension: \".xps\".", Assert.ThrowsAny<Exception>(() => Util.GetOutputFormatFromFileName("a.xps")).Message);
            // The message quotes the extension with its dot, and a name without an extension gives
            // empty quotes.
            Assert.Equal("Unrecognized file extension: \"\".", Assert.ThrowsAny<Exception>(() => Util.GetOutputFormatFromFileName("noextension")).Message);
        }
    }
}
