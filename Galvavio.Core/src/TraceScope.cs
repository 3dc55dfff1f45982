/*
 * Marks a block in the trace log with "[ name" when created and "] name" when disposed, and logs
 * exceptions with their stack traces, but only while tracing is enabled.
 */
using System;

namespace Galvavio.Core {
    public class TraceScope : IDisposable {
        string scopeName = null;

        public TraceScope(string scopeName) {
            if (MasterLog.logTraces) {
                // The name is kept only when tracing is on at construction; otherwise Dispose has
                // nothing to log.
                this.scopeName = scopeName;
                MasterLog.Trace("[ {0}", scopeName);
            }
        }

        public void log(Exception e) {
            if (MasterLog.logTraces) {
                MasterLog.Trace(e.Message, e);
            }
        }

        public void Dispose() {
            if (MasterLog.logTraces) {
                MasterLog.Trace("] {0}", scopeName);
            }
            GC.SuppressFinalize(this);
        }
    }
}
