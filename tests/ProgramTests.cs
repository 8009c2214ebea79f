/*
 * Holds the named global mutex on another thread, then invokes the program's entry point by
 * reflection and expects it to return 1.
 */
using System.Threading;
using Thinktecture.Relay.OnPremiseConnectorService;
using Xunit;

namespace OnPremiseConnectorService.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SecondInstanceExitsWithOne()
        {
            var held = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            var holder = new Thread(() =>
            {
                // A mutex must be released by the thread that owns it, so a separate thread takes
                // it and waits for release.
                using (var mutex = new Mutex(true, "Global\\_BRIVERIA_ANYWHERE"))
                {
                    held.Set();
                    release.WaitOne();
                    mutex.ReleaseMutex();
                }
            });
            holder.Start();
            held.WaitOne();
            try
            {
                // Invoke returns Main's int result boxed, which Assert.Equal compares with 1.
                object code = typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
                Assert.Equal(1, code);
            }
            finally
            {
                // Set in finally so the holder thread always ends; Join waits until the mutex is
                // released.
                release.Set();
                holder.Join();
            }
        }
    }
}
