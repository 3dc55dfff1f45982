/*
 * Exercises the load-then-act document object. A document is loaded from a path, stream or string
 * and is then measured, exported, printed or faxed. Each of these calls made before a successful
 * load is expected to fail with the same message. Print and fax output lands under the folder
 * chosen by Spool.Use, and HTTP output is captured with RecordedResponse.
 */
using System;
using System.IO;
using System.Text;
using Galvavio.XF;
using Xunit;

namespace XF.Tests
{
    public class XFDocumentTests
    {
        [Fact]
        public void LoadsADocumentAndExportsItToAFileAndAStream()
        {
            string dir = Programs.TempFolder();
            string input = Path.Combine(dir, "in.fo");
            File.WriteAllText(input, Documents.Fo("One", "Two"));
            using (XFDocument doc = new XFDocument())
            {
                doc.LoadUrl(input);
                Assert.Equal(2, doc.GetPageCount());
                Assert.Equal(595.28, doc.GetPageWidth(1), 2);
                Assert.Equal(841.89, doc.GetPageHeight(0), 2);
                // Page indices are zero-based here: with two pages loaded, 1 is valid and 2
                // throws.
                Assert.ThrowsAny<Exception>(() => doc.GetPageWidth(2));

                doc.OutputFormat = OutputFormat.TEXT;
                doc.ExportTo(Path.Combine(dir, "out.txt"));
                // The text output is a header with the page count, followed by one line per page.
                Assert.Equal("XF TEXT 2 page(s)\nOne\nTwo\n", File.ReadAllText(Path.Combine(dir, "out.txt")));

                // Loading again replaces the first document, and the TEXT format set earlier still
                // applies, so the header reports one page.
                doc.Load(new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo("Stream"))));
                MemoryStream output = new MemoryStream();
                doc.ExportTo(output);
                Assert.Equal("XF TEXT 1 page(s)\nStream\n", Encoding.UTF8.GetString(output.ToArray()));
            }
        }

        [Fact]
        public void NeedsALoadedDocument()
        {
            XFDocument doc = new XFDocument();
            foreach (Action call in new Action[] { () => doc.ExportTo(new MemoryStream()), () => doc.GetPageCount(), () => doc.PrintTo("p", PrintMode.PCL), () => doc.SendFax(new FaxSender(), new FaxReceiver { FaxNumber = "1" }) })
                Assert.Equal("You must first load a valid document using Load() or LoadUrl().", Assert.ThrowsAny<Exception>(call).Message);

            // A failed load is expected to leave its reason as an Error entry in the document's
            // log.
            Assert.ThrowsAny<Exception>(() => doc.Load(Documents.Malformed));
            Assert.False(doc.Log.Filter(Severity.Error).IsEmpty());
        }

        [Fact]
        public void RendersAPageOnlyInProcess()
        {
            using (XFDocument doc = new XFDocument())
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(10, 10))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
            {
                doc.Load(Documents.Fo("Hello"));
                // With default settings, drawing onto a Graphics is expected to be refused with
                // this message.
                Assert.Equal("Rendering to a System.Drawing.Graphics object is supported only in inproc mode.", Assert.ThrowsAny<Exception>(() => doc.RenderPage(g, 0)).Message);
            }
        }

        [Fact]
        public void PrintsAndFaxesTheLoadedDocument()
        {
            string spool = Spool.Use();
            using (XFDocument doc = new XFDocument())
            {
                doc.Load(Documents.Fo("Hello"));
                doc.PrintTo("Office", PrintMode.PCL);
                // PCL print mode still spools the PDF rendering, and the first job for a printer
                // is numbered 1 in a folder named after that printer.
                Assert.Equal("XF PDF 1 page(s)\nHello\n", Spool.Read(spool, "Office", "1.prn"));

                doc.SendFax(new FaxSender { Name = "Me", Company = "Co" }, new FaxReceiver { Name = "You", FaxNumber = "5550100" });
                Assert.Equal("XF PDF 1 page(s)\nHello\n", Spool.Read(spool, "fax", "5550100.fax"));

                Assert.Equal("Recipient number is mandatory.", Assert.ThrowsAny<Exception>(() => doc.SendFax(new FaxSender(), new FaxReceiver())).Message);
            }
        }

        [Fact]
        public void ExportsToAnHttpResponseWithoutFlushingHtmlByDefault()
        {
            using (XFDocument doc = new XFDocument())
            {
                doc.Load(Documents.Fo("Hello"));
                RecordedResponse pdf = new RecordedResponse();
                doc.ExportTo(pdf.Response);
                Assert.Equal("XF PDF 1 page(s)\nHello\n", pdf.Body);
                // Content-Length counts the body bytes: the header "XF PDF 1 page(s)" is 16
                // characters, two newlines add 2 and "Hello" adds 5, giving 23.
                Assert.Equal("23", pdf.Headers["Content-Length"]);

                doc.OutputFormat = OutputFormat.HTML;
                RecordedResponse html = new RecordedResponse();
                doc.ExportTo(html.Response);
                Assert.Equal("text/html", html.Response.ContentType);
                // For HTML output the content type is set, but the body stays unwritten until
                // AutoFlushResponse is switched on below.
                Assert.Equal("", html.Body);

                doc.SetProperty("AutoFlushResponse", true);
                RecordedResponse flushed = new RecordedResponse();
                doc.ExportTo(flushed.Response);
                Assert.Equal("XF HTML 1 page(s)\nHello\n", flushed.Body);
            }
        }
    }
}
