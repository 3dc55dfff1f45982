/*
 * Wraps a Win32 semaphore as a WaitHandle, so WaitOne takes a slot and ReleaseSemaphore gives one
 * back.
 */
#region Using Directives
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
#endregion // Using Directives

namespace Galvavio.Core {
    public sealed class Semaphore : WaitHandle {
 
		#region Pinvokes
        [DllImport("Kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateSemaphore(IntPtr lpSemaphoreAttributes, int lInitialCount, int lMaximumCount, string lpName);
        [DllImport("Kernel32.dll", SetLastError = true)]
        static extern bool ReleaseSemaphore(IntPtr hSemaphore, int lReleaseCount, out IntPtr lpPreviousCount);
		#endregion // Pinvokes

		#region Constructors, Destructors
        public Semaphore(int maxCount)
            : base() {
			// The initial and maximum counts are both maxCount, so all slots start free, and a
			// null name makes the semaphore unnamed.
			this.Handle = CreateSemaphore(IntPtr.Zero, maxCount, maxCount, null);
			
			if(this.Handle == IntPtr.Zero) {
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}

        public Semaphore(int maxCount, string name) 
            : base() {
			// If a semaphore with this name already exists, it is opened instead and keeps its own
			// counts.
			this.Handle = Semaphore.CreateSemaphore(IntPtr.Zero, maxCount, maxCount, name);
			
			if(this.Handle == IntPtr.Zero) {
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}

		#endregion // Constructors, Destructors

		#region Public Members
		public int ReleaseSemaphore() {
			
			IntPtr previousCount;

            // This adds one slot and returns the count from before the release; it throws when the
            // release would exceed the maximum, such as a release without a matching wait.
            if (!ReleaseSemaphore(this.Handle,1,out previousCount)) {
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			return previousCount.ToInt32();
		}

		#endregion // Public Members
    }
}
