using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace XF.Tests
{
    /// <summary>
    /// Keeps the two test projects, which `dotnet test` runs at the same time, from sharing the
    /// machine's registry (/etc/mono/registry): held while a test has HKLM values set, and by each
    /// in-process test. A loopback port that one process at a time can listen on is the lock.
    /// </summary>
    sealed class MachineLock : IDisposable
    {
        static readonly object gate = new object();
        static TcpListener listener;
        static int holders;

        public MachineLock()
        {
            lock (gate)
                if (holders++ == 0)
                    for (listener = new TcpListener(IPAddress.Loopback, 47999); ; Thread.Sleep(100))
                        try
                        {
                            listener.Start();
                            return;
                        }
                        catch (SocketException)
                        {
                            // Held by the other test process.
                        }
        }

        public void Dispose()
        {
            lock (gate)
                if (--holders == 0)
                    listener.Stop();
        }
    }
}
