extern alias xfnet;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using xfnet::Galvavio.XF;
using Xunit;

namespace XF.Tests
{
    public class SemaphoreTests
    {
        [Fact]
        public void TheSemaphoreTakesItsCountsAndWakesAWaiterOnRelease()
        {
            Galvavio.Core.Semaphore semaphore = new Galvavio.Core.Semaphore(2);
            Assert.True(semaphore.WaitOne(0));
            Assert.True(semaphore.WaitOne(0));
            Assert.False(semaphore.WaitOne(100));

            Task<bool> waiter = Task.Run(() => semaphore.WaitOne(10000));
            Assert.False(waiter.Wait(200));
            Assert.Equal(0, semaphore.ReleaseSemaphore());
            Assert.True(waiter.Result);

            Assert.Equal(0, semaphore.ReleaseSemaphore());
            Assert.Equal(1, semaphore.ReleaseSemaphore());
            Assert.Throws<Win32Exception>(() => semaphore.ReleaseSemaphore());
        }

        /// <summary>
        /// XF.NET reads its limit once per process, when an engine is first made, so the engines
        /// run in an AppDomain of their own, where that first use is this test's. Mono can't unload a
        /// domain that made COM engine stand-in objects, so it stays loaded.
        /// </summary>
        [Fact]
        public void XFNetRendersOnlyWhenAnEngineIsFreeUnderItsLimit()
        {
            AppDomain domain = AppDomain.CreateDomain("engine limit", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(SemaphoreTests).Assembly.Location) });
            using (new RegistryValues(@"SOFTWARE\Galvavio\XF.NET", "Max Active Engine Objects", 1))
                domain.DoCallBack(RenderWhileAnotherEngineIsHeld);
            Assert.Equal(new[] { "waited", "XF PDF 1 page(s)\nSecond\n" }, (string[])domain.GetData("results"));
        }

        static void RenderWhileAnotherEngineIsHeld()
        {
            MemoryStream output = new MemoryStream();
            Task second;
            string waited;
            using (XFRenderer first = new XFRenderer())
            {
                first.load(Documents.Fo("First"));
                second = Task.Run(() => new XFRenderer().render(Documents.Fo("Second"), output));
                Thread.Sleep(500);
                waited = second.IsCompleted ? "did not wait" : "waited";
            }
            second.Wait(10000);
            AppDomain.CurrentDomain.SetData("results", new[] { waited, Encoding.UTF8.GetString(output.ToArray()) });
        }
    }
}
