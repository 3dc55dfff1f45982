/*
 * Declares the native entry points of a rendering library, a runner that pulls jobs off a message
 * queue on several threads, and the job, input, output and severity types they use. Native calls
 * name an engine or a merge context by an IntPtr cookie that a create call returns and a dispose
 * or close call ends. The runner's threads each open the queue and wait up to one second for a
 * binary-serialized IJob. Each thread gives the job its own Logger and calls Execute, looping
 * until Stop clears a shared volatile flag.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galvavio.XF.Jobs;
using System.Messaging;
using System.Threading;

using Galvavio.XF;

namespace Galvavio.XF
{
    /// <summary>
    /// Every import binds to XFSrvLib.dll with Unicode strings, and the int each returns is handed
    /// straight to the caller unchecked, so callers must test it themselves.
    /// </summary>
    internal class XFSrvLibImports
    {
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr initServerInstance();

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern void exitServerInstance(IntPtr cookie);

        /// <summary>
        /// Each cookie from here feeds the engine calls below and should be paired with one
        /// disposeEngine call to end it.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr createEngine();

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern void disposeEngine(IntPtr cookie);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_outputFormat(IntPtr cookie, out XFRenderer.OutputFormat pVal);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_outputFormat(IntPtr cookie, XFRenderer.OutputFormat newVal);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_inputFormat(IntPtr cookie, XFRenderer.InputFormat newVal);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_encoding(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string newVal);

        /// <summary>
        /// A BStr-marshalled string is copied into a COM BSTR for the call and released by the
        /// marshaller afterwards.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int loadXml(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string xml);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int loadStream(IntPtr cookie, [MarshalAs(UnmanagedType.IUnknown)]UCOMIStream xml);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int loadUrl(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string url);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_pageCount(IntPtr cookie, out int val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_pageWidth(IntPtr cookie, int idx, out double val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_pageHeight(IntPtr cookie, int idx, out double val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int printTo(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string printer, XFRenderer.PrintMode printMode);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int sendFax();

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int exportToFile(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string filePath);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int exportToStream(IntPtr cookie, [MarshalAs(UnmanagedType.IUnknown)]UCOMIStream xml);

        /// <summary>
        /// The second cookie must come from createMergeContext and stay open until
        /// closeMergeContext, so several engines can export into one context.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int exportToMergeContext(IntPtr cookie, IntPtr ctxCookie);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_baseUrl(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string newVal);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_timeout(IntPtr cookie, int val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_timeout(IntPtr cookie, out int val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_renderedImagesBaseUrl(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string newVal);

        /// <summary>
        /// For an out BStr, the marshaller turns the returned BSTR into a managed string and frees
        /// the native copy.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_renderedImagesBaseUrl(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]out string val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_renderedImagesFolder(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string newVal);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_renderedImagesFolder(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]out string val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_log(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]out string val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setIntProperty(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string name, int val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setDoubleProperty(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string name, double val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setStringProperty(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)]string name, string val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int getRenderedImagesCount(IntPtr cookie, out int count);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int getRenderedImageStream(IntPtr cookie, int idx, out UCOMIStream stm);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int getRenderedImageName(IntPtr cookie, int idx, [MarshalAs(UnmanagedType.BStr)]out string name);

        /// <summary>
        /// Takes no cookie, so the message is not tied to any one engine or context.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int getLastErr([MarshalAs(UnmanagedType.BStr)]out string msg);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr createMergeContext();

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int getMergeContextOutputFormat(IntPtr ctxCookie, out XFRenderer.OutputFormat pVal);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setMergeContextOutputFormat(IntPtr ctxCookie, XFRenderer.OutputFormat val);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setMergeContextOutputUrl(IntPtr ctxCookie, [MarshalAs(UnmanagedType.BStr)]string url);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setMergeContextOutputStream(IntPtr ctxCookie, [MarshalAs(UnmanagedType.IUnknown)]UCOMIStream xml);

        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int closeMergeContext(IntPtr ctxCookie);
    }

    /// <summary>
    /// Executes the jobs that Job.Dispatch sends to the normal queue, on GetThreadsPerQueue()
    /// threads. Each job gets a Logger; a job that fails is logged there and the thread goes on
    /// with the next one. The queue name and each thread's Logger are read from the settings once,
    /// at Start.
    /// </summary>
    public class XFJobRunner
    {
        /// <summary>
        /// Filled by Start with one slot per worker and null until then, so Stop called before
        /// Start throws at its foreach.
        /// </summary>
        private Thread[] threads;
        /// <summary>
        /// Volatile so that workers see the write from Stop without a lock; each worker reads it
        /// once per loop pass.
        /// </summary>
        private volatile bool running;

        public void Start()
        {
            running = true;
            string queueName = Settings.GetNormalQueueName();
            // If the setting is zero, the array is empty, no worker starts, and Stop returns at
            // once.
            threads = new Thread[Settings.GetThreadsPerQueue()];
            for (int i = 0; i != threads.Length; i++)
            {
                // Declared inside the loop, so each delegate captures its own Logger and no two
                // threads share one.
                Logger logger = new Logger();
                threads[i] = new Thread(delegate() { Run(queueName, logger); });
                // Background threads do not keep the process alive, so exiting without Stop cuts
                // off any job still running.
                threads[i].IsBackground = true;
                threads[i].Start();
            }
        }

        /// <summary>
        /// Lets the jobs being executed end, then returns.
        /// </summary>
        public void Stop()
        {
            // An idle worker notices the cleared flag within about one second, when its Receive
            // times out; a busy one notices only after its current Execute returns.
            running = false;
            foreach (Thread thread in threads)
                thread.Join();
        }

        private void Run(string queueName, Logger logger)
        {
            // Each thread opens its own queue object. The binary formatter must match the one used
            // when the job was sent, or Body cannot be turned back into an IJob.
            MessageQueue queue = new MessageQueue(queueName);
            queue.Formatter = new BinaryMessageFormatter();
            while (running)
            {
                IJob job;
                try
                {
                    // Receive removes the message from the queue. The one-second timeout bounds
                    // how long a worker goes without rechecking running; on timeout it throws
                    // MessageQueueException.
                    job = (IJob)queue.Receive(TimeSpan.FromSeconds(1)).Body;
                }
                catch (MessageQueueException)
                {
                    // No job arrived in time.
                    continue;
                }
                // Replaces whatever Logger the job arrived with, so anything Execute logs goes to
                // this thread's logger.
                job.Logger = logger;
                try
                {
                    job.Execute();
                }
                catch (Exception e)
                {
                    // Catching every exception keeps one failing job from ending the worker. The
                    // message was already removed by Receive, so the job is not run again.
                    job.Logger.Log(e);
                }
            }
        }
    }
}

class XFServiceConfiguration
{
	/// <summary>
	/// Static and null until some other code assigns it; nothing here locks it for shared use.
	/// </summary>
	internal static Hashtable m_ConfigValues;
}

namespace Galvavio.XF.Jobs
{
	public enum JobPriority
	{
		/// <summary>
		/// The only member, with value 0.
		/// </summary>
		Normal
	}

	public interface IJobInput
	{
		/// <summary>
		/// Validate comes first so that a bad source is rejected before GetInput opens a stream.
		/// </summary>
		void Validate();
		Stream GetInput();
	}

	public interface IJobOutput
	{
		void Validate();
		/// <summary>
		/// Receives the produced stream together with a job name and MIME type for the destination
		/// to use.
		/// </summary>
		void SetOutput(Stream data, string jobName, string mimeType);
	}

	public interface IJob
	{
		IJobInput Input { set; get; }
		IJobOutput Output { set; get; }
		Logger Logger { set; get; }
		/// <summary>
		/// The runner calls only Execute, after setting Logger; Input and Output arrive already set
		/// on the deserialized job.
		/// </summary>
		void Dispatch();

		void Execute();
	}

    public enum LogSeverity
    {
        /// <summary>
        /// Sequential values, not flags, so they cannot be combined; a cast from Severity would map
        /// Warning (2) to Error here.
        /// </summary>
        Information = 0,
        Warning = 1,
        Error = 2,
    }
}


namespace Galvavio.XF
{
	/// <summary>
	/// Each value is one bit, so levels combine with |; All is 0x07, which is 0x01|0x02|0x04, and a
	/// level is tested with (value &amp; Severity.Warning) != 0.
	/// </summary>
	[Obsolete("Use instead the same enumaration from Galvavio.XF.x.x.dll")]
	[Flags]
	public enum Severity
	{
		Information = 0x01,
		Warning = 0x02,
		Error = 0x04,
        All = 0x07,
	}
}
