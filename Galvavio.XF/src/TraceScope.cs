/*
 * Brackets a traced operation in MasterLog. Construction writes "[ name" and Dispose writes "]
 * name", so a using block marks where the operation starts and ends, and the trace overloads write
 * lines in between. Every call checks MasterLog.logTraces again.
 */
namespace Galvavio.XF
{
    class TraceScope : System.IDisposable
    {
        private string scopeName = null;

        /// <summary>
        /// The name is stored only while tracing is on; if tracing is turned on later, Dispose
        /// writes the closing line with a null name.
        /// </summary>
        public TraceScope(string scopeName)
        {
            if (MasterLog.logTraces == true)
            {
                this.scopeName = scopeName;
                MasterLog.Trace("[ {0}", scopeName);
            }
        }
        public void log(System.Exception e)
        {
            if (MasterLog.logTraces == true)
            {
                MasterLog.Trace(e.Message, e);
            }
        }
        public void trace(string text)
        {
            if (MasterLog.logTraces == true)
            {
                MasterLog.Trace(text);
            }
        }
        public void trace(string format, object obj1)
        {
            if (MasterLog.logTraces == true)
            {
                MasterLog.Trace(format, obj1);
            }
        }
        public void trace(string format, object obj1, object obj2)
        {
            if (MasterLog.logTraces == true)
            {
                MasterLog.Trace(format, obj1, obj2);
            }
        }
        /// <summary>
        /// The params overload passes the whole argument array through as the format arguments.
        /// </summary>
        public void trace(string format, params object[] obj1)
        {
            if (MasterLog.logTraces == true)
            {
                MasterLog.Trace(format, obj1);
            }
        }
        public void Dispose()
        {
            if (MasterLog.logTraces == true)
            {
                MasterLog.Trace("] {0}", scopeName);
            }
            System.GC.SuppressFinalize(this);
        }
    }    
}
