using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace XF.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void RnetRendersAFileAndPrintsTheTimeAndLog()
        {
            string dir = Programs.TempFolder();
            File.WriteAllText(Path.Combine(dir, "in.fo"), Documents.Fo("Hello"));

            Programs.Result run = Programs.Run(dir, "rnet.exe", "in.fo", "out.pdf");

            Assert.Equal("", run.Error);
            Assert.Contains("Rendering " + Path.Combine(dir, "in.fo") + " to " + Path.Combine(dir, "out.pdf"), run.Output);
            Assert.Matches(@"Took \d+\.\d{3} seconds", run.Output);
            Assert.Contains("Information: Rendered 1 page(s)", run.Output);
            Assert.Equal("XF PDF 1 page(s)\nHello\n", File.ReadAllText(Path.Combine(dir, "out.pdf")));
        }

        [Fact]
        public void RnetPrintsTheUsageOrTheError()
        {
            string dir = Programs.TempFolder();

            Assert.Contains("Usage rnet.exe inputFile outputFile", Programs.Run(dir, "rnet.exe", "in.fo").Error);
            Assert.Contains("missing.fo", Programs.Run(dir, "rnet.exe", "missing.fo", "out.pdf").Error);
            Assert.False(File.Exists(Path.Combine(dir, "out.pdf")));
        }

        [Fact]
        public void LoadTestRendersEveryLineOnTwoThreads()
        {
            string dir = Programs.TempFolder();
            Directory.CreateDirectory(Path.Combine(dir, "sub dir"));
            File.WriteAllText(Path.Combine(dir, "a.fo"), Documents.Fo("A"));
            File.WriteAllText(Path.Combine(dir, "sub dir", "b.fo"), Documents.Fo("B"));
            File.WriteAllText(Path.Combine(dir, "load.txt"), "a.fo a.pdf\n\n\"sub dir/b.fo\" \"sub dir/b.pdf\"\nmissing.fo c.pdf\n");

            Programs.Result run = Programs.Run(dir, "LoadTest.NET.exe", Path.Combine(dir, "load.txt"), "2");

            Assert.Matches(@"\[\[Job# 1 took \d+\.\d\d sec\n" + Regex.Escape(Path.Combine(dir, "a.fo") + " - " + Path.Combine(dir, "a.pdf")), run.Output);
            Assert.Matches(@"\[\[Job# 2 took \d+\.\d\d sec\n" + Regex.Escape(Path.Combine(dir, "sub dir", "b.fo")), run.Output);
            Assert.Contains("[[Job# 3 failed - the error message is: ", run.Output);
            Assert.Equal("XF PDF 1 page(s)\nB\n", File.ReadAllText(Path.Combine(dir, "sub dir", "b.pdf")));
            Assert.True(File.Exists(Path.Combine(dir, "a.pdf")));
            Assert.Contains("LoadTest.NET.exe loadFile [noThreads]", Programs.Run(dir, "LoadTest.NET.exe").Error);
        }

        [Fact]
        public void TracingWritesTheTraceScopesToTheLogFile()
        {
            string dir = Programs.TempFolder();
            string log = Path.Combine(dir, "trace.log");
            File.WriteAllText(Path.Combine(dir, "in.fo"), Documents.Fo("Hello"));

            using (new RegistryValues(@"SOFTWARE\Galvavio\Core", "Log Trace Diagnostics", "true", "Log File Name", log))
                Programs.Run(dir, "rnet.exe", "in.fo", "out.pdf");

            string trace = File.ReadAllText(log);
            Assert.Matches(@"(?m)^rnet\.exe {17}[ 0-9A-F]{5}/[0-9A-F ]{5}.{24}  TRACE: \[ XFWrapper\.XFWrapper$", trace);
            Assert.Contains("TRACE: ] XFWrapper.render(url,outputFileName)", trace);
        }
    }
}
