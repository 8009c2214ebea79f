/*
 * Entry point that allows only one running instance through a global named mutex, then runs
 * OnPremisesService until a Stop call sets the shared event. Either Stop overload may be called
 * from another thread, and Stop(int) also records the exit code. The presence of the zawdbg marker
 * file makes error log lines include exception messages.
 */
using System;
using System.Threading;
using System.IO;
using Thinktecture.Relay.OnPremiseConnectorService;
using System.Globalization;

namespace Thinktecture.Relay.OnPremiseConnectorService
{
    static class Program
    {
        private static readonly string mutexName = "_BRIVERIA_ANYWHERE";
        /// <summary>
        /// Starts unsignalled; Main blocks on it between starting and stopping the service.
        /// </summary>
        private static ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private static int _exit_code = 0;
        /// <summary>
        /// Set in Main before the service starts; OnPremisesService reads it to decide whether to
        /// append exception text.
        /// </summary>
        public static bool zawdbg_en { get; private set; } = false;
        static string zawdbg_path = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\BRIVERIA\BRIVERIA System Control Interface\LinktoMyBRIVERIA\zawdbg";
        public static void Stop()
        {
            _stopEvent.Set();
        }

        public static void Stop(int exit_code)
        {
            _exit_code = exit_code;
            _stopEvent.Set();
        }
        static int Main(string[] args)
        {
            using (Mutex mutex = new Mutex(false, "Global\\" + mutexName))
            {
                // A zero timeout makes the test immediate: if another process holds the mutex,
                // Main returns 1 instead of waiting.
                if (!mutex.WaitOne(0, false))
                {
                    Logger.Instance.LogOutput("BRIVERIA Zaw client instance is already running!");
                    return 1;
                }
                if (File.Exists(zawdbg_path))
                {
                    zawdbg_en = true;
                }
                try
                {
                    Logger.Instance.LogCritical("Start BRIVERIA Zaw client");
                    // Sets this thread's culture to en-US, so culture-sensitive formatting on it
                    // does not follow the machine settings.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

                    // The Action<int> parameter binds the Stop(int) overload, so the command
                    // manager can end the wait and set its own exit code.
                    var service = new OnPremisesService(Stop);
                    service.Start();
                    _stopEvent.WaitOne();
                    service.Stop();
                }
                catch (Exception ex)
                {
                    string msg = "Service crashed";
                    if (zawdbg_en)
                    {
                        msg += ": " + ex.Message;
                    }
                    Logger.Instance.LogOutput(msg);
                    _exit_code = 1;
                }
                finally
                {
                    Logger.Instance.LogOutput("Call service finally!");
                    // Releases ownership before the using block disposes the mutex; this point is
                    // reached only after WaitOne succeeded.
                    mutex.ReleaseMutex();
                }
            }
            // This is 0 unless Stop(int) supplied a code, or 1 after a crash.
            return _exit_code;
        }
    }
}
