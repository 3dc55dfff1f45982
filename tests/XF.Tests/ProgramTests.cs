/*
 * Runs the built command-line programs in child processes against temp folders and checks their
 * printed output, error text and the files they write. Each test writes its input documents first,
 * then calls Programs.Run with relative paths that resolve against that folder. The renderings are
 * compared with the expected text. The last test exercises RunDAL's argument parser directly,
 * without starting a process.
 */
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

            // Nothing may go to standard error on success.
            Assert.Equal("", run.Error);
            // The relative arguments are printed as full paths under the working folder.
            Assert.Contains("Rendering " + Path.Combine(dir, "in.fo") + " to " + Path.Combine(dir, "out.pdf"), run.Output);
            Assert.Matches(@"Took \d+\.\d{3} seconds", run.Output);
            Assert.Contains("Information: Rendered 1 page(s)", run.Output);
            Assert.Equal("XF PDF 1 page(s)\nHello\n", File.ReadAllText(Path.Combine(dir, "out.pdf")));
        }

        [Fact]
        public void RnetPrintsTheUsageOrTheError()
        {
            string dir = Programs.TempFolder();

            // One argument is too few, so the usage goes to standard error.
            Assert.Contains("Usage rnet.exe inputFile outputFile", Programs.Run(dir, "rnet.exe", "in.fo").Error);
            Assert.Contains("missing.fo", Programs.Run(dir, "rnet.exe", "missing.fo", "out.pdf").Error);
            // A missing input must not leave an output file.
            Assert.False(File.Exists(Path.Combine(dir, "out.pdf")));
        }

        [Fact]
        public void LoadTestRendersEveryLineOnTwoThreads()
        {
            string dir = Programs.TempFolder();
            Directory.CreateDirectory(Path.Combine(dir, "sub dir"));
            File.WriteAllText(Path.Combine(dir, "a.fo"), Documents.Fo("A"));
            File.WriteAllText(Path.Combine(dir, "sub dir", "b.fo"), Documents.Fo("B"));
            // Four lines: a plain pair, a blank line, a quoted pair with a space in the folder
            // name, and a missing input.
            File.WriteAllText(Path.Combine(dir, "load.txt"), "a.fo a.pdf\n\n\"sub dir/b.fo\" \"sub dir/b.pdf\"\nmissing.fo c.pdf\n");

            // The second argument is the thread count.
            Programs.Result run = Programs.Run(dir, "LoadTest.NET.exe", Path.Combine(dir, "load.txt"), "2");

            // Jobs are numbered by non-blank line. The blank line gets no number, so b.fo is job 2
            // and missing.fo is job 3.
            Assert.Matches(@"\[\[Job# 1 took \d+\.\d\d sec\n" + Regex.Escape(Path.Combine(dir, "a.fo") + " - " + Path.Combine(dir, "a.pdf")), run.Output);
            Assert.Matches(@"\[\[Job# 2 took \d+\.\d\d sec\n" + Regex.Escape(Path.Combine(dir, "sub dir", "b.fo")), run.Output);
            Assert.Contains("[[Job# 3 failed - the error message is: ", run.Output);
            Assert.Equal("XF PDF 1 page(s)\nB\n", File.ReadAllText(Path.Combine(dir, "sub dir", "b.pdf")));
            Assert.True(File.Exists(Path.Combine(dir, "a.pdf")));
            // With no arguments, the usage goes to standard error.
            Assert.Contains("LoadTest.NET.exe loadFile [noThreads]", Programs.Run(dir, "LoadTest.NET.exe").Error);
        }

        [Fact]
        public void TracingWritesTheTraceScopesToTheLogFile()
        {
            string dir = Programs.TempFolder();
            string log = Path.Combine(dir, "trace.log");
            File.WriteAllText(Path.Combine(dir, "in.fo"), Documents.Fo("Hello"));

            // Both values sit under one key and are removed again once rnet exits.
            using (new RegistryValues(@"SOFTWARE\Galvavio\Core", "Log Trace Diagnostics", "true", "Log File Name", log))
                Programs.Run(dir, "rnet.exe", "in.fo", "out.pdf");

            string trace = File.ReadAllText(log);
            // The trace line has fixed-width columns: the program name followed by 17 spaces, two
            // hex fields split by a slash, 24 more characters, then the opening bracket of the
            // constructor scope.
            Assert.Matches(@"(?m)^rnet\.exe {17}[ 0-9A-F]{5}/[0-9A-F ]{5}.{24}  TRACE: \[ XFWrapper\.XFWrapper$", trace);
            // The closing bracket marks the end of the render scope.
            Assert.Contains("TRACE: ] XFWrapper.render(url,outputFileName)", trace);
        }

        [Fact]
        public void MergeNetMergesTheInputsInCommandLineOrder()
        {
            string dir = Programs.TempFolder();
            foreach (string name in new[] { "a", "b", "c" })
                File.WriteAllText(Path.Combine(dir, name + ".fo"), Documents.Fo(name.ToUpper()));

            // -t 2 comes between the output and the inputs, which are given in the order c, a, b.
            Programs.Result run = Programs.Run(dir, "Merge.NET.exe", "out.txt", "-t", "2", "c.fo", "a.fo", "b.fo");

            Assert.Contains("Rendering 3 files on 2 thread(s) in " + Path.Combine(dir, "out.txt"), run.Output);
            Assert.EndsWith("Done.\n", run.Output);
            // The output follows command-line order even though two threads render.
            Assert.Equal("XF TEXT 1 page(s)\nC\nXF TEXT 1 page(s)\nA\nXF TEXT 1 page(s)\nB\n", File.ReadAllText(Path.Combine(dir, "out.txt")));
        }

        [Fact]
        public void MergeNetSkipsAnInputThatFailsToLoadAndPrintsTheUsage()
        {
            string dir = Programs.TempFolder();
            File.WriteAllText(Path.Combine(dir, "a.fo"), Documents.Fo("A"));
            File.WriteAllText(Path.Combine(dir, "bad.fo"), Documents.Malformed);

            // bad.fo comes first, so its failure is reported under index 0.
            Programs.Result run = Programs.Run(dir, "Merge.NET.exe", "out.pdf", "bad.fo", "a.fo");

            Assert.Contains("0 - Exception occured during load: ", run.Output);
            // Only a.fo reaches the output.
            Assert.Equal("XF PDF 1 page(s)\nA\n", File.ReadAllText(Path.Combine(dir, "out.pdf")));
            // An output file with no inputs gets the usage on standard error.
            Assert.Contains("Usage Merge.NET.exe outputFile [-t threadCount]", Programs.Run(dir, "Merge.NET.exe", "out.pdf").Error);
        }

        [Fact]
        public void RunDalRunsAJobAndWritesItsOutputAndLog()
        {
            string dir = Programs.TempFolder();
            File.WriteAllText(Path.Combine(dir, "job.xml"), "<job>Job</job>");
            File.WriteAllText(Path.Combine(dir, "a.fo"), Documents.Fo("A"));
            File.WriteAllText(Path.Combine(dir, "b.fo"), Documents.Fo("B"));

            // /add takes a comma-separated list, and its files are rendered after the job in list
            // order.
            Programs.Result run = Programs.Run(dir, "RunDAL.exe", "/job:job.xml", "/out:out.pdf", "/log:log.xml", "/add:a.fo,b.fo");

            Assert.Contains("Done!", run.Output);
            Assert.Equal("XF PDF 1 page(s)\nJob\nXF PDF 1 page(s)\nA\nXF PDF 1 page(s)\nB\n", File.ReadAllText(Path.Combine(dir, "out.pdf")));
            // The /log file is read back with XmlSerializer into the Log type.
            Galvavio.XF.Log log = (Galvavio.XF.Log)new System.Xml.Serialization.XmlSerializer(typeof(Galvavio.XF.Log)).Deserialize(new StringReader(File.ReadAllText(Path.Combine(dir, "log.xml"))));
            // Five events are expected for one job and two documents.
            Assert.Equal(5, log.events.Length);

            // A document that fails leaves the job unended; the process still ends cleanly.
            Programs.Result failed = Programs.Run(dir, "RunDAL.exe", "/job:job.xml", "/out:out.pdf", "/add:missing.fo");
            Assert.Contains("Could not find file", failed.Output);
            // No unhandled exception may reach standard error.
            Assert.DoesNotContain("Unhandled", failed.Error);
        }

        [Fact]
        public void RunDalNamesTheOutputAfterTheJobAndNeedsAJob()
        {
            string dir = Programs.TempFolder();
            File.WriteAllText(Path.Combine(dir, "job.xml"), "<job>Job</job>");
            File.WriteAllText(Path.Combine(dir, "a.fo"), Documents.Fo("A"));

            // /s leaves only Done! on the output. Without /out, the file is named after the job
            // file, as job.pdf.
            Programs.Result silent = Programs.Run(dir, "RunDAL.exe", "/job:job.xml", "/s", "/add:a.fo");
            Assert.Equal("Done!\n", silent.Output);
            Assert.Equal("XF PDF 1 page(s)\nJob\nXF PDF 1 page(s)\nA\n", File.ReadAllText(Path.Combine(dir, "job.pdf")));

            // Without /out a warning is printed, and job.pdf is rewritten with just the job.
            Assert.Contains("Warning: Output file parameter is not set!", Programs.Run(dir, "RunDAL.exe", "/job:job.xml").Output);
            Assert.Equal("XF PDF 1 page(s)\nJob\n", File.ReadAllText(Path.Combine(dir, "job.pdf")));
            // Without /job an error is printed, nothing is rendered, and Done! does not appear.
            Programs.Result noJob = Programs.Run(dir, "RunDAL.exe", "/out:x.pdf");
            Assert.Contains("Error: Input XML DAL job file!", noJob.Output);
            Assert.DoesNotContain("Done!", noJob.Output);
            Assert.False(File.Exists(Path.Combine(dir, "x.pdf")));
        }

        [Fact]
        public void RunDalArgumentsTakeEverySwitchForm()
        {
            // Covers the switch prefixes /, - and --; values given after a colon, after an equals
            // sign or in the next argument; quotes stripped; a flag with no value; a repeated
            // switch in other case; and an argument that is not a switch.
            RunDAL.Arguments args = new RunDAL.Arguments(new[] { "/job:C:\\a b.xml", "-out=\"o.pdf\"", "--log", "'l.xml'", "/s", "/JOB:second", "stray", "/add:x,y", "/last" });

            // The later /JOB:second does not replace the first value.
            Assert.Equal("C:\\a b.xml", args["job"]);
            Assert.Equal("o.pdf", args["out"]);
            Assert.Equal("l.xml", args["log"]);
            // A switch without a value reads as true.
            Assert.Equal("true", args["s"]);
            Assert.Equal("x,y", args["add"]);
            Assert.Equal("true", args["last"]);
            // findParameter ignores case.
            Assert.True(args.findParameter("LAST"));
            // stray is not taken as a key.
            Assert.Null(args["stray"]);
            Assert.False(args.findParameter("missing"));
        }
    }
}
