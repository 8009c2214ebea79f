/*
 * Checks what Logger.Instance writes to the trace file named by DRALEBEX_TRACE. xUnit makes a new
 * instance for each test, so each test gets its own temp file. Traced empties the file, runs the
 * logging calls and returns the file's text, so an assertion sees only those calls. The logger
 * itself is one shared instance, so state such as disabling carries across tests.
 */
using System;
using System.IO;
using Thinktecture.Relay.OnPremiseConnectorService;
using Xunit;

namespace OnPremiseConnectorService.Tests
{
    public class LoggerTests : IDisposable
    {
        private readonly string tracePath = Path.GetTempFileName();

        public LoggerTests()
        {
            Environment.SetEnvironmentVariable("DRALEBEX_TRACE", tracePath);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DRALEBEX_TRACE", null);
            File.Delete(tracePath);
        }

        private string Traced(Action log)
        {
            File.WriteAllText(tracePath, "");
            log();
            return File.ReadAllText(tracePath);
        }

        [Fact]
        public void TraceDropsOver2048Bytes()
        {
            // Messages over the limit are dropped whole, not cut: 1024 characters come out with a
            // newline, while 1025 write nothing.
            Assert.Equal(new string('t', 1024) + "\n", Traced(() => Logger.Instance.LogTrace(new string('t', 1024))));
            Assert.Equal("", Traced(() => Logger.Instance.LogTrace(new string('t', 1025))));
        }

        [Fact]
        public void CriticalDropsOver10240BytesAndIsMarked()
        {
            // Critical lines gain a "CRITICAL " prefix; 5120 characters pass and 5121 write
            // nothing.
            Assert.Equal("CRITICAL " + new string('c', 5120) + "\n", Traced(() => Logger.Instance.LogCritical(new string('c', 5120))));
            Assert.Equal("", Traced(() => Logger.Instance.LogCritical(new string('c', 5121))));
        }

        [Fact]
        public void OutputGivesFileMessageAndLine()
        {
            // With false, the line reads "[file] message: line", where the file is the caller's,
            // LoggerTests.cs. With true, only the message is written.
            Assert.Equal("[LoggerTests.cs] hello: 7\n", Traced(() => Logger.Instance.LogOutput("hello", false, 7)));
            Assert.Equal("hello\n", Traced(() => Logger.Instance.LogOutput("hello", true)));
        }

        [Fact]
        public void DisableStopsTracingUntilEnable()
        {
            Logger.Instance.DisableLogger();
            try
            {
                Assert.Equal("", Traced(() =>
                {
                    Logger.Instance.LogTrace("off");
                    Logger.Instance.LogCritical("off");
                }));
            }
            finally
            {
                // Re-enabled in finally so a failed assertion does not leave the shared logger off
                // for other tests.
                Logger.Instance.EnableLogger();
            }
            Assert.Equal("on\n", Traced(() => Logger.Instance.LogTrace("on")));
        }
    }
}
