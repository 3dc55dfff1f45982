/*
 * Tests rendering jobs that are either queued through Dispatch and run by XFJobRunner, or run
 * in-process through Execute. The jobs use file, stream and multi-file inputs and file, printer
 * and email outputs. Queued work is checked by polling for the files the runner writes. The
 * registry values naming the queue and the log are set only for the test that needs them. The last
 * test checks the message that each incomplete job is rejected with.
 */
extern alias xfnet;
using System;
using System.IO;
using System.Text;
using System.Threading;
using xfnet::Galvavio.XF;
using xfnet::Galvavio.XF.Jobs;
using Xunit;

namespace XF.Tests
{
    public class JobTests
    {
        static JobTests()
        {
            // System.Messaging runs on the RabbitMQ broker under Mono.
            Environment.SetEnvironmentVariable("MONO_MESSAGING_PROVIDER", "rabbitmq");
        }

        /// <summary>The text of a file that the runner writes, once it is done (or a timeout).</summary>
        static string WaitFor(string path, Encoding encoding, Func<string, bool> done)
        {
            // Makes up to 300 tries 100 ms apart, about 30 seconds in all. The sleep sits in the
            // loop's increment, so it runs only after an attempt that did not return.
            for (int i = 0; i != 300; i++, Thread.Sleep(100))
                try
                {
                    string text = File.ReadAllText(path, encoding);
                    // The predicate lets a caller wait for complete content rather than just an
                    // existing file, such as a log that has reached its ERR line.
                    if (done(text))
                        return text;
                }
                catch (IOException)
                {
                    // Not there yet, or still being written.
                }
            throw new TimeoutException(path);
        }

        [Fact]
        public void TheRunnerExecutesDispatchedJobsAndLogsTheFailures()
        {
            string dir = Programs.TempFolder();
            string log = Path.Combine(dir, "master.log");
            File.WriteAllText(Path.Combine(dir, "in.fo"), Documents.Fo("File"));
            // A fresh queue name on each run keeps jobs left over from other runs out of this one.
            // Both registry values stay set until the runner has stopped.
            using (new RegistryValues(@"SOFTWARE\Galvavio\XFJobsServer", "Normal Queue Name", @".\Private$\XFTest" + Guid.NewGuid().ToString("N")))
            using (new RegistryValues(@"SOFTWARE\Galvavio\Core", "Log File Name", log))
            {
                // Dispatched first: Mono's registry must not be read from two threads at once.
                new RenderingJob { Input = new FileInput(Path.Combine(dir, "missing.fo")), Output = new FileOutput(Path.Combine(dir, "none.pdf")) }.Dispatch();
                new RenderingJob { Input = new FileInput(Path.Combine(dir, "in.fo")), Output = new FileOutput(Path.Combine(dir, "file.pdf")) }.Dispatch();
                new RenderingJob { Input = new StreamInput(new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo("Stream")))), Output = new FileOutput(Path.Combine(dir, "stream.ps")), OutputFormatType = RenderingJob.OutputFormat.POSTSCRIPT }.Dispatch();
                // The runner starts only after all three jobs are queued.
                XFJobRunner runner = new XFJobRunner();
                runner.Start();
                try
                {

                    // The log is read as UTF-16, and the missing input must show up there as an
                    // error.
                    Assert.Contains("ERR  : Could not find file", WaitFor(log, Encoding.Unicode, text => text.Contains("ERR")));
                    Assert.Equal("XF PDF 1 page(s)\nFile\n", WaitFor(Path.Combine(dir, "file.pdf"), Encoding.UTF8, text => text.Length > 0));
                    Assert.Equal("XF POSTSCRIPT 1 page(s)\nStream\n", WaitFor(Path.Combine(dir, "stream.ps"), Encoding.UTF8, text => text.Length > 0));
                }
                finally
                {
                    // Stopped in finally so the runner does not outlive a failed assertion.
                    runner.Stop();
                }
            }
            // A job whose input is missing leaves no output file behind.
            Assert.False(File.Exists(Path.Combine(dir, "none.pdf")));
        }

        [Fact]
        public void AMultiFileJobMergesItsFiles()
        {
            string dir = Programs.TempFolder();
            MultiFileInput input = new MultiFileInput();
            foreach (string text in new[] { "One", "Two" })
            {
                File.WriteAllText(Path.Combine(dir, text + ".fo"), Documents.Fo(text));
                input.AddUrl(Path.Combine(dir, text + ".fo"));
            }
            // Execute renders in this process, and the file is read straight after it returns.
            new RenderingJob { Input = input, Output = new FileOutput(Path.Combine(dir, "merged.pdf")) }.Execute();

            // The merged file holds each input's rendering in the order AddUrl received them.
            Assert.Equal("XF PDF 1 page(s)\nOne\nXF PDF 1 page(s)\nTwo\n", File.ReadAllText(Path.Combine(dir, "merged.pdf")));
        }

        [Fact]
        public void APrinterJobSendsPclToThePrinter()
        {
            string spool = Spool.Use();
            new RenderingJob { Input = new StreamInput(new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo("Printed")))), Output = new PrinterOutput("Office") }.Execute();

            Assert.Equal("XF PCL 1 page(s)\nPrinted\n", Spool.Read(spool, "Office", "1.prn"));
        }

        [Fact]
        public async System.Threading.Tasks.Task AnEmailJobMailsTheRenderingAsAnAttachment()
        {
            SmtpListener smtp = new SmtpListener();
            // Mail goes to the loopback address, where the listener created above waits.
            EmailMessage.SmtpServer = "127.0.0.1";
            new RenderingJob
            {
                Input = new StreamInput(new MemoryStream(Encoding.UTF8.GetBytes(Documents.Fo("Mailed")))),
                Output = new EmailMessage { To = "to@example.com", From = "from@example.com", Subject = "Report", Body = "Attached" },
                OutputFormatType = RenderingJob.OutputFormat.POSTSCRIPT,
            }.Execute();

            string message = await smtp.Message;
            Assert.Contains("Subject: Report", message);
            // The attachment's name must end in .ps, with or without quotes.
            Assert.Matches("name=\"?[^\"\\n]*\\.ps\"?", message);
            // Line breaks are removed first because the base64 attachment body may be wrapped over
            // several lines.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("XF POSTSCRIPT 1 page(s)\nMailed\n")), message.Replace("\n", ""));
        }

        [Fact]
        public void DispatchRejectsAJobWithoutInputOrOutput()
        {
            // Each case holds an input, an output and the exact message Dispatch must fail with.
            var rejected = new (IJobInput, IJobOutput, string)[]
            {
                (null, new FileOutput("a.pdf"), "Input must be specified"),
                (new FileInput("a.fo"), null, "Output must be specified"),
                (new FileInput(""), new FileOutput("a.pdf"), "Input file path must be specified"),
                (new StreamInput(), new FileOutput("a.pdf"), "Input stream must be specified"),
                (new MultiFileInput(), new FileOutput("a.pdf"), "No input files provided"),
                (new FileInput("a.fo"), new FileOutput(""), "Output file path must be specified"),
                (new FileInput("a.fo"), new PrinterOutput(""), "Printer name must be specified"),
                (new FileInput("a.fo"), new EmailMessage(), "Destination email must be specified"),
            };
            // Every case uses a new job. Any exception type passes, and only its message is
            // compared.
            foreach (var (input, output, message) in rejected)
                Assert.Equal(message, Assert.ThrowsAny<Exception>(() => new RenderingJob { Input = input, Output = output }.Dispatch()).Message);
        }
    }
}
