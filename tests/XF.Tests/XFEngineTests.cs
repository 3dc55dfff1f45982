using System;
using System.IO;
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

            engine.Render(Documents.Fo("Hello   world", "Page two"), output);

            Assert.Equal("XF PDF 2 page(s)\nHello world\nPage two\n", Encoding.UTF8.GetString(output.ToArray()));
            LogEvent logged = Assert.Single(engine.Log.events);
            Assert.Equal(Severity.Information, logged.severity);
            Assert.Equal("Rendered 2 page(s)", logged.message);
        }

        [Fact]
        public void AMalformedDocumentFailsWithAnErrorEvent()
        {
            XFEngine engine = new XFEngine();

            Exception e = Assert.ThrowsAny<Exception>(() => engine.Render(Documents.Malformed, new MemoryStream()));

            var errors = new System.Collections.Generic.List<LogEvent>();
            foreach (LogEvent logged in engine.Log.Filter(Severity.Error))
                errors.Add(logged);
            Assert.Equal(e.Message, Assert.Single(errors).message);
        }
    }
}
