/*
 * Forwards text messages to a native trace library as UTF-16 bytes through one lazily created
 * instance. A flag guarded by a lock lets callers turn output on and off. LogTrace and LogCritical
 * read that flag, encode the message, drop it if it is over their size cap, and pin the byte array
 * only while the native call runs. LogOutput builds a line from the message plus the caller's file
 * name and line number and sends it through LogTrace.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Thinktecture.Relay.OnPremiseConnectorService
{
    class Logger
    {
        /// <summary>
        /// Both imports take a byte count and a pointer to UTF-16 data, not a character count.
        /// </summary>
        [DllImport("DraleBexInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TraceOutput(int len, IntPtr ptr);
        [DllImport("DraleBexInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void TraceOutputCritical(int len, IntPtr ptr);
        /// <summary>
        /// Created on first access through LazyInstance; the private constructor means no other
        /// instance can be made outside this class.
        /// </summary>
        public static Logger Instance { get { return LazyInstance.Value; } }
        private bool IsLoggingEnabled = true;
        /// <summary>
        /// Serialises reads and writes of IsLoggingEnabled across threads; the encoding and native
        /// call happen after the lock is released.
        /// </summary>
        private object IsLoggingEnabledLock = new object();
        private Logger()
        {
        }
        ~Logger()
        {
        }
        public void EnableLogger()
        {
            lock (IsLoggingEnabledLock)
            {
                IsLoggingEnabled = true;
            }
        }
        public void DisableLogger()
        {
            lock (IsLoggingEnabledLock)
            {
                IsLoggingEnabled = false;
            }
        }
        public void LogTrace(string msg)
        {
            try
            {
                lock (IsLoggingEnabledLock)
                {
                    if (!IsLoggingEnabled)
                    {
                        return;
                    }
                }
                // Encoding.Unicode uses two bytes per UTF-16 code unit, so the 2048-byte cap
                // allows at most 1024 code units; a longer message is dropped whole, not
                // truncated.
                byte[] bytes = Encoding.Unicode.GetBytes(msg);
                if(bytes.Length>2048)
                {
                    return;
                }
                // Pinning stops the garbage collector from moving the array while native code
                // reads it; the finally frees the handle even if the native call throws.
                GCHandle arrHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                try
                {
                    IntPtr arrPtr = arrHandle.AddrOfPinnedObject();
                    TraceOutput(bytes.Length, arrPtr);
                }
                finally
                {
                    arrHandle.Free();
                }
            }
            catch (Exception ex)
            {
            }
        }
        public void LogCritical(string msg)
        {
            try
            {
                lock (IsLoggingEnabledLock)
                {
                    if (!IsLoggingEnabled)
                    {
                        return;
                    }
                }
                byte[] bytes = Encoding.Unicode.GetBytes(msg);
                // Critical messages get a larger cap of 10240 bytes, which is 5120 UTF-16 code
                // units.
                if(bytes.Length > 10240)
                {
                    return;
                }
                GCHandle arrHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                try
                {
                    IntPtr arrPtr = arrHandle.AddrOfPinnedObject();
                    TraceOutputCritical(bytes.Length, arrPtr);
                }
                finally
                {
                    arrHandle.Free();
                }
            }
            catch (Exception ex)
            {
            }
        }
        public void LogOutput(string message, bool onlymsg = false, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            string log = string.Empty;
            string file = Path.GetFileName(filePath);
            if (onlymsg)
            {
                log = message;
            }
            else
            {
                log = "[" + file + "] " + message + ": " + lineNumber;
            }
            LogTrace(log);
        }
        /// <summary>
        /// Lazy&lt;T&gt; created this way is thread-safe, so concurrent first accesses still create
        /// a single Logger.
        /// </summary>
        private static readonly Lazy<Logger> LazyInstance = new Lazy<Logger>(() =>
        {
            return new Logger();
        });
    }
}
