/*
 * Holds one slot of a Semaphore for the length of a using block. The constructor waits for the
 * slot, Dispose releases it once, and a null semaphore does nothing.
 */
using System;
using System.Threading;

namespace Galvavio.Core {
    [Obsolete()]
    public class SemaphoreLock : IDisposable {
        Semaphore s;
        public SemaphoreLock(Semaphore s) {
            this.s = s;
            if (s != null)
                s.WaitOne();
        }

        public void Dispose() {
            if (s != null) {
                s.ReleaseSemaphore();
                s = null;
            }
        }
    }
}
