/*
 * Keeps one in-memory trace at a time and rotates it into a file in a Log folder under the
 * application's base directory. UpdateTraceFiles creates the first trace. Once traceDuration has
 * passed since the current trace began, it saves that trace and starts a new one. AddTraceBuffer
 * and AddTraceBookmark only record into whatever trace exists. Every access to the current trace
 * goes through one mutex with a 500 ms wait, and a call that cannot get it in time does nothing.
 * Dispose saves the last trace without starting another.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using Solrovia.Diagnostics;

namespace Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial
{
    /// <summary>
    /// Provides trace monitor capability.
    /// </summary>
    public class TraceMonitor : IDisposable
    {
        private readonly int channel;
        private readonly string baseDescription;
        private readonly SerialSettings settingsPort1;
        private readonly SerialSettings settingsPort2;
        private readonly string traceFolder;

        private TraceData currentTrace;
        private DateTime traceCreationTime;
        /// <summary>
        /// Unnamed, so it only coordinates threads within this process. Each WaitOne must be
        /// matched by ReleaseMutex on the same thread, which the try/finally blocks ensure.
        /// </summary>
        private readonly Mutex traceLock = new Mutex();
        private bool disposed;

        private readonly TimeSpan traceDuration;

        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceMonitor"/> class.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="baseDescription">The description.</param>
        /// <param name="settingsPort1">Serial port 1 settings.</param>
        /// <param name="settingsPort2">Serial port 2 settings.</param>
        /// <param name="traceDuration">Duration of the trace.</param>
        public TraceMonitor(int channel, string baseDescription, SerialSettings settingsPort1, SerialSettings settingsPort2, TimeSpan traceDuration)
        {
            this.channel = channel;
            this.baseDescription = baseDescription;
            this.settingsPort1 = settingsPort1;
            this.settingsPort2 = settingsPort2;
            this.traceDuration = traceDuration;

            try
            {
                // The folder path is set before the creation attempt. If creating the folder
                // fails, the error is only logged, and later saves fail and are logged in turn.
                traceFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                if (!Directory.Exists(traceFolder))
                {
                    Directory.CreateDirectory(traceFolder);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                log.Error(ex);
            }
            catch (IOException ex)
            {
                log.Error(ex);
            }
        }

        private void createNewTrace(DateTime time)
        {
            // baseDescription is a composite format string with {0} as the channel and {1} as the
            // time, so "Channel {0} from {1}" gives the channel number and the UTC start time. Any
            // higher placeholder throws FormatException.
            var description = string.Format(CultureInfo.InvariantCulture,
                baseDescription, channel, time);

            this.currentTrace = new TraceData(channel, description,
                settingsPort1, settingsPort2);
            traceCreationTime = time;
        }

        private void updateTraceFiles(bool forceClose)
        {
            if (disposed)
            {
                return;
            }

            // traceCreationTime starts as DateTime.MinValue, so the first call always finds the
            // duration exceeded and creates the initial trace. Until then, AddTraceBuffer and
            // AddTraceBookmark record nothing.
            var now = DateTime.UtcNow;
            var timeDifference = now - traceCreationTime;
            if (timeDifference > traceDuration | forceClose)
            {
                if (traceLock.WaitOne(500))
                {
                    try
                    {
                        // The file name uses the UTC date and the UTC time in the current
                        // culture's short time format with colons replaced, so channel 3 at 14:05
                        // on 2 May 2026 becomes 3_2026-05-02_14.05.acv. FileMode.Create overwrites
                        // a file of the same name saved within the same minute.
                        if (currentTrace != null)
                        {
                            // Save existing trace.
                            var tracefile = string.Format(CultureInfo.InvariantCulture,
                                "{0}_{1:yyyy-MM-dd}_{2}.acv", channel, now, now.ToShortTimeString().Replace(':', '.'));

                            try
                            {
                                using (var tracestream = new FileStream(Path.Combine(traceFolder, tracefile), FileMode.Create))
                                {
                                    currentTrace.Save(tracestream);
                                }
                            }
                            catch (NotSupportedException ex)
                            {
                                log.Error(ex);
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                log.Error(ex);
                            }
                            catch (IOException ex)
                            {
                                log.Error(ex);
                            }

                            // The old trace is replaced whether or not the save succeeded. A
                            // forced close leaves the saved trace in place, since no new one
                            // follows.
                            if (!forceClose)
                            {
                                createNewTrace(now);
                            }
                        }
                        else
                        {
                            createNewTrace(now);
                        }

                    }
                    finally
                    {
                        traceLock.ReleaseMutex();
                    }
                }
            }

        }

        /// <summary>
        /// Updates the trace files.
        /// </summary>
        public void UpdateTraceFiles()
        {
            updateTraceFiles(false);
        }

        /// <summary>
        /// Adds data to the trace monitor.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        /// <param name="options">The data options.</param>
        public void AddTraceBuffer(byte[] buffer, CellOptions options)
        {
            if (disposed)
            {
                return;
            }

            if (traceLock.WaitOne(500))
            {
                try
                {
                    if (currentTrace != null)
                    {
                        // Cell times are measured from the trace's creation, so they restart near
                        // zero in each new trace.
                        var timeSinceStart = DateTime.UtcNow - traceCreationTime;
                        currentTrace.AddTraceBuffer(buffer, options, timeSinceStart);
                    }
                }
                finally
                {
                    traceLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Adds a bookmark to the trace monitor.
        /// </summary>
        public void AddTraceBookmark(string text)
        {
            if (disposed)
            {
                return;
            }

            if (traceLock.WaitOne(500))
            {
                try
                {
                    if (currentTrace != null)
                    {
                        // The bookmark points at the next cell to be recorded.
                        currentTrace.AddBookmark(new Bookmark() { CellNumber = currentTrace.SerialData.Count, Text = text });
                    }
                }
                finally
                {
                    traceLock.ReleaseMutex();
                }
            }
        }

        // Not technically required, but provides a dispose method in case it is called.
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        ~TraceMonitor()
        {
            Dispose(false);
            DebuggingAsserter<TraceMonitor>.DisplayAlertIfDebuggee(this);
        }

        /// <summary>
        /// Dispose this trace monitor instance.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> if being disposed; <c>false</c> if being finalized.
        /// </param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // The finalizer path only marks the instance disposed. Saving and closing the
                // mutex happen only on an explicit Dispose, and only the first time.
                if (disposing)
                {
                    if (!disposed)
                    {
                        // Runs before disposed is set, so the disposed check inside
                        // updateTraceFiles still lets the final save through.
                        updateTraceFiles(true);
                        traceLock.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            finally
            {
                // Set even when saving throws, so later calls return early instead of using the
                // closed mutex.
                disposed = true;
            }
        }

        /// <summary>
        /// Disposes this trace monitor instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
