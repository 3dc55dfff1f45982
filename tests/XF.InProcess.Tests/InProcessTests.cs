/*
 * Tests the Galvavio.XF classes (XFEngine, XFMergeContext, XFDocument and the DAL jobs) and the
 * XFRenderer of the library aliased xfnet. Each test checks the rendered output text, the page
 * sizes, the drawn pixels or the log events. The static constructor points both libraries'
 * Settings.XFEngineInstallPath at the "native" folder beside the test assembly before any test
 * runs. Each test instance holds a MachineLock from construction until Dispose. Expected output is
 * one "XF <format> <n> page(s)" header per rendered document, followed by one line per page.
 */
extern alias xfnet;
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using Galvavio.XF;
using Galvavio.XF.DAL;
using Xunit;
using XFRenderer = xfnet::Galvavio.XF.XFRenderer;

namespace XF.Tests
{
    /// <summary>Every job here runs through the in-process engine, XFSrvLib.dll.</summary>
    public class InProcessTests : IDisposable
    {
        /// <summary>
        /// The folder of the test assembly, from which the engine folder and the unwritable output
        /// path below are built.
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(typeof(InProcessTests).Assembly.Location);

        /// <summary>
        /// xUnit creates a new instance for each test, so this lock is taken as each test starts
        /// and is released by Dispose when the test ends.
        /// </summary>
        readonly MachineLock machine = new MachineLock();

        public void Dispose() => machine.Dispose();

        static InProcessTests()
        {
            Settings.XFEngineInstallPath = Path.Combine(Dir, "native");
            xfnet::Galvavio.XF.Settings.XFEngineInstallPath = Path.Combine(Dir, "native") + "/";
        }

        static string Text(MemoryStream stream) => Encoding.UTF8.GetString(stream.ToArray());

        /// <summary>
        /// Each call creates a new folder under xf-tests in the temp folder, named by a fresh GUID,
        /// so files from different tests or runs never collide; the folders are not deleted.
        /// </summary>
        static string TempFile(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xf-tests", Guid.NewGuid().ToString("N"))).FullName, name);

        [Fact]
        public void XFEngineRendersToAFileAndAStream()
        {
            XFEngine engine = new XFEngine { OutputFormat = OutputFormat.TEXT, Timeout = 5 };
            string file = TempFile("out.txt");
            engine.Render(Documents.Fo("File"), file);
            MemoryStream output = new MemoryStream();
            engine.Render(new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo("Stream", "Two"))), output);

            Assert.Equal("XF TEXT 1 page(s)\nFile\n", File.ReadAllText(file));
            Assert.Equal("XF TEXT 2 page(s)\nStream\nTwo\n", Text(output));
            // Assert.Single holds after two renders, so the log is expected to hold only the
            // events of the last render, the two-page stream.
            Assert.Equal("Rendered 2 page(s)", Assert.Single(engine.Log.events).message);
        }

        [Fact]
        public void TheEnginesErrorTextReachesTheException()
        {
            XFEngine engine = new XFEngine();
            // Malformed input must raise some exception; the test does not require a particular
            // exception type.
            Exception e = Assert.ThrowsAny<Exception>(() => engine.Render(Documents.Malformed, new MemoryStream()));

            Assert.NotEqual("", e.Message);
            // The exception's message must be the same text as the single Error event in the log,
            // so a caller can read the cause from either one.
            Assert.Equal(e.Message, Assert.Single(engine.Log.events).message);
            Assert.Equal(Severity.Error, engine.Log.events[0].severity);
        }

        [Fact]
        public void XFDocumentsAreMergedIntoAMergeContext()
        {
            string file = TempFile("merged.txt");
            using (XFMergeContext ctx = new XFMergeContext())
            {
                ctx.outputFormat = OutputFormat.TEXT;
                ctx.SetOutput(file);
                foreach (string text in new[] { "One", "Two" })
                    using (XFDocument doc = new XFDocument())
                    {
                        doc.Load(Documents.Fo(text, text));
                        Assert.Equal(2, doc.GetPageCount());
                        // The second page (index 1) must measure 841.89 points high, compared to
                        // two decimal places.
                        Assert.Equal(841.89, doc.GetPageHeight(1), 2);
                        doc.ExportTo(ctx);
                    }
            }
            // The file is written only when the context is disposed: two documents of two pages
            // each, appended in the order they were exported.
            Assert.Equal("XF TEXT 2 page(s)\nOne\nOne\nXF TEXT 2 page(s)\nTwo\nTwo\n", File.ReadAllText(file));
        }

        [Fact]
        public void DalJobsRenderTheirJobXmlThenTheirDocuments()
        {
            string url = TempFile("a.fo");
            File.WriteAllText(url, Documents.Fo("A"));
            MemoryStream output = new MemoryStream();
            using (MultipartDALJob job = new MultipartDALJob())
            {
                job.Begin("<job>Job</job>", output);
                job.AddDocumentUrl(url, new Hashtable { { "id", "a" } });
                job.AddDocument(Documents.Fo("B"), new Hashtable { { "id", "b" } });
                job.End();
                // The job is expected to log at least five events, and the one at index 4 must
                // name b, the last document added.
                Assert.Equal("Document b added to the output", job.Log.events[4].message);
            }
            // The job XML is rendered first, then each document in the order it was added; all of
            // them come out as PDF because the job sets no format.
            Assert.Equal("XF PDF 1 page(s)\nJob\nXF PDF 1 page(s)\nA\nXF PDF 1 page(s)\nB\n", Text(output));

            string file = TempFile("simple.pdf");
            // Process accepts either a file path or a stream as its output.
            new SimpleDALJob().Process("<job>Simple</job>", file);
            MemoryStream streamed = new MemoryStream();
            new SimpleDALJob().Process("<job>Streamed</job>", streamed);
            Assert.Equal("XF PDF 1 page(s)\nSimple\n", File.ReadAllText(file));
            Assert.Equal("XF PDF 1 page(s)\nStreamed\n", Text(streamed));
        }

        [Fact]
        public void RenderPageDrawsThePageText()
        {
            using (Bitmap bitmap = new Bitmap(300, 60))
            using (XFDocument doc = new XFDocument())
            {
                doc.Load(Documents.Fo("Hello world"));
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    doc.RenderPage(g, 0);
                }

                // Dark pixels (red below 128) are counted from x and y of 2 upward, so a two-pixel
                // border is skipped. Those inside the top-left 100×16 box count as text; any dark
                // pixel outside it fails the test.
                int text = 0, elsewhere = 0;
                for (int x = 2; x < 300; x++)
                    for (int y = 2; y < 60; y++)
                        if (bitmap.GetPixel(x, y).R < 128)
                        {
                            if (x < 100 && y < 16)
                                text++;
                            else
                                elsewhere++;
                        }
                Assert.True(text > 20, "the text is drawn");
                Assert.Equal(0, elsewhere);
            }
        }

        [Fact]
        public void XFRendererRendersLoadsAndCollectsImages()
        {
            string url = TempFile("in.fo");
            // The image is written beside the input file, so its relative src must resolve against
            // the input's folder.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(url), "pic.png"), new byte[] { 137, 80, 78, 71 });
            // The src uses the url('...') form, which must be unwrapped to the plain file name.
            File.WriteAllText(url, Documents.Fo("Picture <fo:external-graphic src=\"url('pic.png')\"/>"));

            XFRenderer html = new XFRenderer { outputFormat = XFRenderer.OutputFormat.HTML };
            MemoryStream output = new MemoryStream();
            html.renderUrl(url, output);
            Assert.Equal("XF HTML 1 page(s)\nPicture\n", Text(output));
            // renderedImagesStreams is keyed by image file name, and each entry holds a
            // MemoryStream with the image file's bytes.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, ((MemoryStream)html.renderedImagesStreams["pic.png"]).ToArray());
            // In text form, each log event is "Severity: message", then a space and CRLF.
            Assert.Equal("Information: Rendered 1 page(s) \r\n", html.log.ToString());

            using (XFRenderer renderer = new XFRenderer())
            {
                renderer.load(Documents.Fo("One", "Two"));
                Assert.Equal(2, renderer.getPageCount());
                string file = TempFile("out.pdf");
                renderer.exportTo(file);
                Assert.Equal("XF PDF 2 page(s)\nOne\nTwo\n", File.ReadAllText(file));
            }

            // The finalizer of a context whose output can't be written throws nothing, which would
            // end the process.
            xfnet::Galvavio.XF.XFMergeContext abandoned = new xfnet::Galvavio.XF.XFMergeContext();
            // This folder does not exist, so writing the merged output must fail.
            abandoned.setOutput(Path.Combine(Dir, "missing", "merged.pdf"));
            // Finalize is invoked by reflection on this thread, so any exception it throws reaches
            // Record.Exception instead of the finalizer thread.
            Assert.Null(Record.Exception(() => typeof(xfnet::Galvavio.XF.XFMergeContext).GetMethod("Finalize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(abandoned, null)));
            // Suppressed so that the garbage collector does not run the same finalizer a second
            // time.
            GC.SuppressFinalize(abandoned);
        }
    }
}
