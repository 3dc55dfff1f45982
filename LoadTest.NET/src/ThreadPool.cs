/*
 * Workers each run one job at a time, and a worker's mutex marks it busy while held. execute takes
 * any free mutex and hands the job to that worker, and waitToFinish takes all mutexes, which works
 * only once every worker is idle, then aborts the threads.
 */
using System;
using System.Threading;

namespace LoadTest.NET {
	public class ThreadPool {
		private int noThreads;
		private WaitHandle[] available;
		private ThreadPoolInfo[] threads;

		public ThreadPool(int noThreads) {
			this.noThreads = noThreads;
			init();
		}

		private void init() {
			ManualResetEvent readyState = new ManualResetEvent(false);
			threads = new ThreadPoolInfo[noThreads];
			available = new WaitHandle[noThreads];
			for(int i=0; i!=noThreads; i++) {
				threads[i] = new ThreadPoolInfo(readyState);
				available[i] = threads[i].available;
			}
		}

		public void execute(ThreadStart ts) {
			// The caller now owns this worker's mutex and must release it before the worker can
			// take it. Waiting on runningSig makes sure the worker holds the mutex before the next
			// WaitAny could choose the same worker.
			int index = WaitHandle.WaitAny(available);
			threads[index].start = ts;
			threads[index].startSig.Set();
			threads[index].available.ReleaseMutex();
			threads[index].runningSig.WaitOne();
			threads[index].runningSig.Reset();
		}

		public void waitToFinish() {
			WaitHandle.WaitAll(available);
			foreach(ThreadPoolInfo t in threads) {
				t.abort();
			}
		}

		private class ThreadPoolInfo {
			public Mutex available = new Mutex();
			public ManualResetEvent startSig = new ManualResetEvent(false);
			public ManualResetEvent runningSig = new ManualResetEvent(false);

			private ManualResetEvent readyState;
			public ThreadStart start;
			private Thread t;

			/// <summary>
			/// The new thread sets the shared readyState and this constructor resets it, so workers
			/// are started one after another.
			/// </summary>
			public ThreadPoolInfo(ManualResetEvent readyState) {
				this.readyState = readyState;
				t = new Thread(new ThreadStart(run));
				t.Start();

				// wait for the thread to start
				readyState.WaitOne();
				readyState.Reset();
			}

			public void abort() {
				t.Abort();
			}
			
			private void run() {
				readyState.Set();

				while(true) {					
					startSig.WaitOne();
					startSig.Reset();
					available.WaitOne();
					runningSig.Set();
					try {
						start.DynamicInvoke();
					}
					catch(Exception) {
					}
					available.ReleaseMutex();
				}
			}
		}
	}
}
