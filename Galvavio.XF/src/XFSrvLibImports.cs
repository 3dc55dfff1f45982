/*
 * Declares the native entry points of XFSrvLib.dll and ties the library's server instance to the
 * lifetime of the process. The static constructor starts one server instance and hooks process
 * exit, where that instance is ended under the same lock. Engine, merge context and DAL objects
 * each live behind an opaque IntPtr handle returned by a create call, and later calls take that
 * handle as their first argument. Every import uses Unicode strings. Most return an int status
 * that the runtime hands back unchanged rather than turning it into an exception.
 */
using System.Runtime.InteropServices;
using System;
using System.Runtime.InteropServices.ComTypes;

namespace Galvavio.XF
{
    internal class XFSrvLibImports
    {
        /// <summary>
        /// Handle of the running server instance from initServerInstance; IntPtr.Zero means none
        /// was started or it has already been ended, which lets the exit handler skip a second
        /// exitServerInstance.
        /// </summary>
        private static IntPtr srvModule = IntPtr.Zero;

        /// <summary>
        /// Kept private so that only the static constructor and the exit handler start and end the
        /// server instance.
        /// </summary>
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr initServerInstance();
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        private static extern void exitServerInstance (IntPtr cookie);

        /// <summary>
        /// Returns a new engine handle, which is passed as cookie to the engine calls below and
        /// given back through disposeEngine.
        /// </summary>
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr createEngine();
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern void disposeEngine(IntPtr cookie);
        /// <summary>
        /// The enum travels as its underlying integer, so the managed OutputFormat values and the
        /// native ones have to match one for one.
        /// </summary>
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_outputFormat(IntPtr cookie, out OutputFormat pVal);
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_outputFormat(IntPtr cookie, OutputFormat newVal);
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_inputFormat(IntPtr cookie, InputFormat newVal);
        /// <summary>
        /// Strings marked BStr are copied into native BSTRs for the duration of the call.
        /// </summary>
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_encoding(IntPtr cookie, [MarshalAs (UnmanagedType.BStr)] string newVal);
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int loadXml(IntPtr cookie, [MarshalAs (UnmanagedType.BStr)] string xml);
        /// <summary>
        /// Takes a COM IStream, so a managed Stream has to be wrapped in an IStream implementation
        /// before it can be passed.
        /// </summary>
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int loadStream(IntPtr cookie, [MarshalAs (UnmanagedType.Interface)] IStream xml);
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int loadUrl (IntPtr cookie, [MarshalAs (UnmanagedType.BStr)] string url);
        /// <summary>
        /// Results come back through out parameters, while the int return is kept apart from the
        /// value read.
        /// </summary>
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_pageCount(IntPtr cookie, out int val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_pageWidth (IntPtr cookie, int idx, out double val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_pageHeight (IntPtr cookie, int idx, out double val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int printTo(IntPtr cookie, [MarshalAs (UnmanagedType.BStr)] string printer, PrintMode printMode);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int sendFax();
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int exportToFile(IntPtr cookie, [MarshalAs (UnmanagedType.BStr)] string filePath);
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int exportToStream(IntPtr cookie, [MarshalAs (UnmanagedType.Interface)] IStream stm);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int exportToMergeContext (IntPtr cookie, IntPtr ctxCookie);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_baseUrl (IntPtr cookie, [MarshalAs (UnmanagedType.BStr)] string newVal);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_timeout (IntPtr cookie, int val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_timeout (IntPtr cookie, out int val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_renderedImagesBaseUrl (IntPtr cookie, [MarshalAs (UnmanagedType.BStr)] string newVal);
        /// <summary>
        /// For out BStr parameters the marshaller converts the returned BSTR into a managed string
        /// and frees the native one.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_renderedImagesBaseUrl (IntPtr cookie, [MarshalAs (UnmanagedType.BStr)] out string val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int put_renderedImagesFolder (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string newVal);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_renderedImagesFolder (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] out string val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int get_log (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] out string val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setIntProperty (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string name, int val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setDoubleProperty (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string name, double val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setStringProperty (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string name, string val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setBoolProperty (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string name, bool val);
        /// <summary>
        /// Takes no handle, so the message it returns is not tied to a particular engine, merge
        /// context or DAL object.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int getLastErr ([MarshalAs(UnmanagedType.BStr)] out string msg);
        /// <summary>
        /// A merge context has its own handle; exportToMergeContext pairs it with an engine handle,
        /// and its output target can be set either as a URL or as an IStream through the setters
        /// below.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr createMergeContext();
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int getMergeContextOutputFormat(IntPtr ctxCookie, out OutputFormat pVal);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setMergeContextOutputFormat(IntPtr ctxCookie, OutputFormat val);
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setMergeContextOutputUrl (IntPtr ctxCookie, [MarshalAs(UnmanagedType.BStr)] string url);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setMergeContextOutputStream (IntPtr ctxCookie, [MarshalAs(UnmanagedType.Interface)] IStream stm);
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setMergeContextIntProperty (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string name, int val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setMergeContextDoubleProperty (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string name, double val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int setMergeContextStringProperty (IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string name, string val);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int closeMergeContext(IntPtr ctxCookie);

        /// <summary>
        /// DAL handles come from createDAL and go back through disposeDAL; the four dalBegin
        /// variants cover each pairing of an XML string or IStream input with a file path or
        /// IStream output.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr createDAL();
        [DllImport ("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern void disposeDAL(IntPtr cookie);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int dalBeginXmlToFile(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string xml, [MarshalAs(UnmanagedType.BStr)] string output);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int dalBeginXmlToStream(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string xml, [MarshalAs(UnmanagedType.Interface)] IStream output);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int dalBeginStreamToFile(IntPtr cookie, [MarshalAs(UnmanagedType.Interface)] IStream inputData, [MarshalAs(UnmanagedType.BStr)] string output);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int dalBeginStreamToStream(IntPtr cookie, [MarshalAs(UnmanagedType.Interface)] IStream inputData, [MarshalAs(UnmanagedType.Interface)] IStream output);
        /// <summary>
        /// Each added document carries its settings as one properties string, and dalSetProperty
        /// likewise takes its value only as text, unlike the typed setters of the engine and merge
        /// context.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int dalAddDocumentUrl(IntPtr cookie, [MarshalAs (UnmanagedType.BStr)] string xml, [MarshalAs(UnmanagedType.BStr)] string properties);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int dalAddDocumentStream(IntPtr cookie, [MarshalAs (UnmanagedType.Interface)] IStream inputData, [MarshalAs(UnmanagedType.BStr)]string properties);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int dalEnd(IntPtr cookie);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int dalSetProperty(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.BStr)] string value);
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int dalGetLog(IntPtr cookie, [MarshalAs(UnmanagedType.BStr)] out string val);

        /// <summary>
        /// LPStruct passes the render parameters by pointer, so the native side reads the fields in
        /// the layout that GraphicsAdapter.RenderParams declares.
        /// </summary>
        [DllImport("XFSrvLib.dll", CharSet = CharSet.Unicode)]
        public static extern int exportToGraphicsAdapter(IntPtr cookie, [MarshalAs (UnmanagedType.LPStruct)] GraphicsAdapter.RenderParams renderParams);

        /// <summary>
        /// Runs at process exit; the check and reset inside the lock make sure the instance is
        /// ended at most once, even if the handler is called more than once.
        /// </summary>
        private static void OnProcessExit (object sender, EventArgs e)
        {
            // Locks the same Type object as the static constructor, so ending the instance cannot
            // interleave with starting it.
            lock (typeof (XFSrvLibImports))
            {
                if (srvModule != System.IntPtr.Zero)
                {
                    XFSrvLibImports.exitServerInstance (srvModule);
                    srvModule = System.IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Runs once, before the first call through any member of this class, so the server
        /// instance exists before any engine, merge context or DAL function is reached.
        /// </summary>
        static XFSrvLibImports()
        {
            lock (typeof (XFSrvLibImports))
            {
                // The handler is attached before the server is started so that a started instance
                // always has a matching exit call at process exit.
                System.AppDomain.CurrentDomain.ProcessExit += new System.EventHandler (OnProcessExit);
                // If initialization returns IntPtr.Zero, the exit handler sees Zero and does not
                // call exitServerInstance.
                srvModule = XFSrvLibImports.initServerInstance();
            }
        }
    }
}
