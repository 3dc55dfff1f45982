/*
 * Tests the DAL jobs (MultipartDALJob, SimpleDALJob), XFMergeContext together with XFDocument, and
 * Log. Outputs are compared with expected text: for each rendered document, a header "XF <format>
 * <n> page(s)" followed by its page lines. A multipart job must be called in order: Begin, then
 * any number of AddDocument or AddDocumentUrl calls, then End. Out-of-order calls throw
 * DALException and log nothing. The tests feed documents as strings, streams, byte arrays and file
 * paths, optionally with a Hashtable whose "id" names the document in the log. A merge context
 * writes everything exported into it when it is disposed.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Galvavio.XF;
using Galvavio.XF.DAL;
using Xunit;

namespace XF.Tests
{
    public class DalAndMergeTests
    {
        static string Text(MemoryStream stream) => Encoding.UTF8.GetString(stream.ToArray());

        /// <summary>
        /// Enumerates the Log directly and joins each event's message with a trailing newline, so
        /// Assert.Contains can look for whole messages.
        /// </summary>
        static string Messages(Log log)
        {
            string all = "";
            foreach (LogEvent e in log)
                all += e.message + "\n";
            return all;
        }

        [Fact]
        public void AMultipartJobRendersEveryAddedDocumentInOrder()
        {
            string dir = Programs.TempFolder();
            string a = Path.Combine(dir, "a.fo");
            File.WriteAllText(a, Documents.Fo("A"));
            MemoryStream output = new MemoryStream();

            using (MultipartDALJob job = new MultipartDALJob())
            {
                // The job XML may be passed as a stream as well as a string; it becomes the first
                // rendering in the output.
                job.Begin(new MemoryStream(Encoding.UTF8.GetBytes("<job>Job</job>")), output);
                // The same file is added twice, once without an id and once with the id "url";
                // each call produces its own rendering.
                job.AddDocumentUrl(a);
                job.AddDocumentUrl(a, new Hashtable { { "id", "url" } });
                job.AddDocument(Documents.Fo("B"));
                job.AddDocument(Documents.Fo("C"), new Hashtable { { "id", "string" } });
                job.AddDocument(new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo("D"))), new Hashtable { { "id", "stream" } });
                job.AddDocument(Encoding.UTF8.GetBytes(Documents.Fo("E")));
                job.End();

                // Seven renderings in call order: the job XML, a twice, then B, C, D and E, each
                // with one page.
                Assert.Equal("XF PDF 1 page(s)\nJob\nXF PDF 1 page(s)\nA\nXF PDF 1 page(s)\nA\nXF PDF 1 page(s)\nB\nXF PDF 1 page(s)\nC\n"
                    + "XF PDF 1 page(s)\nD\nXF PDF 1 page(s)\nE\n", Text(output));
                string messages = Messages(job.Log);
                // Only the documents added with an id are checked for an "added to the output"
                // message.
                foreach (string id in new[] { "url", "string", "stream" })
                    Assert.Contains("Document " + id + " added to the output", messages);
            }
        }

        [Fact]
        public void AMultipartJobWritesToAFileFromEitherJobForm()
        {
            string dir = Programs.TempFolder();
            foreach (bool asStream in new[] { false, true })
            {
                // bool.ToString gives the file names False.pdf and True.pdf.
                string path = Path.Combine(dir, asStream + ".pdf");
                using (MultipartDALJob job = new MultipartDALJob())
                {
                    if (asStream)
                        job.Begin(new MemoryStream(Encoding.UTF8.GetBytes("<job>Job</job>")), path);
                    else
                        job.Begin("<job>Job</job>", path);
                    job.AddDocument(Documents.Fo("A"));
                    job.End();
                }
                Assert.Equal("XF PDF 1 page(s)\nJob\nXF PDF 1 page(s)\nA\n", File.ReadAllText(path));
            }
        }

        [Fact]
        public void AMultipartJobRefusesCallsOutOfOrder()
        {
            using (MultipartDALJob job = new MultipartDALJob())
            {
                // End before Begin throws a DALException naming the method that was not called.
                Assert.Equal("Galvavio.XF.DAL.MultipartDALJob.begin() was not called.", Assert.Throws<DALException>(() => job.End()).Message);
                Assert.Throws<DALException>(() => job.AddDocument(Documents.Fo("A")));
                Assert.Throws<DALException>(() => job.AddDocumentUrl("a.fo"));
                // None of the refused calls adds an event to the log.
                Assert.True(job.Log.IsEmpty());

                job.Begin("<job/>", new MemoryStream());
                // A second Begin is refused even though the first one received valid arguments.
                Assert.Equal("Galvavio.XF.DAL.MultipartDALJob.begin() already called.", Assert.Throws<DALException>(() => job.Begin("<job/>", new MemoryStream())).Message);
            }
        }

        [Fact]
        public void ASimpleJobProcessesToAFileOrAStream()
        {
            string path = Path.Combine(Programs.TempFolder(), "out.pdf");
            SimpleDALJob job = new SimpleDALJob();
            job.SetProperty("copies", 1);
            job.Process("<job>Job</job>", path);
            Assert.Equal("XF PDF 1 page(s)\nJob\n", File.ReadAllText(path));
            // One Process call on a file is expected to produce exactly one event.
            Assert.Equal("Rendered 1 page(s)", Assert.Single(job.Log.events).message);
            MemoryStream output = new MemoryStream();
            job.Process("<job>Streamed</job>", output);
            Assert.Equal("XF PDF 1 page(s)\nStreamed\n", Text(output));

            SimpleDALJob failing = new SimpleDALJob();
            Assert.ThrowsAny<Exception>(() => failing.Process(Documents.Malformed, new MemoryStream()));
            // After a failed Process call, the log must contain at least one Error event.
            Assert.False(failing.Log.Filter(Severity.Error).IsEmpty());
        }

        [Fact]
        public void AMergeContextWritesTheExportedDocumentsToAFile()
        {
            string path = Path.Combine(Programs.TempFolder(), "merged.txt");
            using (XFMergeContext ctx = new XFMergeContext())
            {
                ctx.outputFormat = OutputFormat.TEXT;
                // Properties of type int, double and string are all accepted.
                ctx.SetProperty("n", 1);
                ctx.SetProperty("d", 1.5);
                ctx.SetProperty("s", "v");
                ctx.SetOutput(path);
                // The format reads back as set, even after SetOutput.
                Assert.Equal(OutputFormat.TEXT, ctx.outputFormat);
                foreach (string text in new[] { "One", "Two" })
                    using (XFDocument doc = new XFDocument())
                    {
                        doc.Load(Documents.Fo(text));
                        doc.ExportTo(ctx);
                    }
            }
            // Two one-page documents in export order, written to the file when the context is
            // disposed.
            Assert.Equal("XF TEXT 1 page(s)\nOne\nXF TEXT 1 page(s)\nTwo\n", File.ReadAllText(path));
        }

        [Fact]
        public void AMergeContextTakesAnOutputStreamOnlyOnce()
        {
            MemoryStream output = new MemoryStream();
            using (XFMergeContext ctx = new XFMergeContext())
            {
                ctx.SetOutput(output);
                // The second SetOutput throws InvalidOperationException, and the first stream
                // stays the output.
                Assert.Throws<InvalidOperationException>(() => ctx.SetOutput(new MemoryStream()));
                using (XFDocument doc = new XFDocument())
                {
                    doc.Load(Documents.Fo("One"));
                    doc.ExportTo(ctx);
                }
            }
            Assert.Equal("XF PDF 1 page(s)\nOne\n", Text(output));
            // The output stream is no longer writable, so disposing the context also closes the
            // stream it was given.
            Assert.False(output.CanWrite);
        }

        [Fact]
        public void ALogFiltersItsEventsBySeverity()
        {
            Log log = new Log
            {
                events = new[]
                {
                    new LogEvent { severity = Severity.Information, message = "info" },
                    new LogEvent { severity = Severity.Warning, message = "warn" },
                    new LogEvent { severity = Severity.Error, message = "err" },
                }
            };

            // The severities are combined with a bitwise OR, and Filter keeps each event whose
            // severity matches either one, in the original order.
            LogSubset problems = log.Filter(Severity.Warning | Severity.Error);
            string kept = "";
            foreach (LogEvent e in problems)
                kept += e.message + ";";
            Assert.Equal("warn;err;", kept);
            // A filtered subset uses the same "Severity: message " plus CRLF text form as the
            // whole log.
            Assert.Equal("Warning: warn \r\nError: err \r\n", problems.ToString());
            // Casting a Log to string gives the text form of all its events.
            Assert.Equal("Information: info \r\nWarning: warn \r\nError: err \r\n", (string)log);
            // Filtering a log that holds only an Information event by Error gives an empty subset.
            Assert.True(new Log { events = new[] { log.events[0] } }.Filter(Severity.Error).IsEmpty());
            Assert.False(problems.IsEmpty());
            Assert.True(new Log().IsEmpty());
            // In the XML form, each event carries severity and message attributes, and the root is
            // in the xlog namespace.
            Assert.Contains("severity=\"Warning\" message=\"warn\"", log.xml);
            Assert.Contains("xmlns=\"http://www.galvavio.com/xlog\"", log.xml);
            Assert.Contains("message=\"err\"", problems.xml);
            Assert.DoesNotContain("message=\"info\"", problems.xml);
        }
    }
}
