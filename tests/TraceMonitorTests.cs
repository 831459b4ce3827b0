/*
 * Drives TraceMonitor against the Log folder beside the program and reads its .acv files back with
 * TraceData. Recording starts at the first UpdateTraceFiles. A file named after the channel and
 * the time is written when the duration has passed at a later UpdateTraceFiles, or on Dispose, and
 * after a rotation a fresh trace begins. Failures creating the folder or saving are logged rather
 * than thrown. Each test uses its own channel number.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial;
using Xunit;

// All tests that use the shared Log folder stand in this one class, so xunit runs them one at a time.
public class TraceMonitorTests
{
    private static readonly string logFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
    private static readonly SerialSettings port1 = new SerialSettings { Port = 1, BaudRate = 9600, Bits = 8, Stops = StopBits.One, Parity = Parity.None };
    private static readonly SerialSettings port2 = new SerialSettings { Port = 2, BaudRate = 9600, Bits = 8, Stops = StopBits.One, Parity = Parity.Even };

    private static string[] TraceFiles(int channel)
    {
        // An empty array when the folder is absent lets a test check for no files before anything
        // is written.
        return Directory.Exists(logFolder) ? Directory.GetFiles(logFolder, channel + "_*.acv") : new string[0];
    }

    private static void DeleteTraceFiles(int channel)
    {
        foreach (var file in TraceFiles(channel))
        {
            File.Delete(file);
        }
    }

    private static TraceData LoadOnlyTraceFile(int channel)
    {
        var file = Assert.Single(TraceFiles(channel));
        Assert.Matches(new Regex("^" + channel + @"_\d{4}-\d\d-\d\d_\d\d\.\d\d\.acv$"), Path.GetFileName(file));
        using (var stream = File.OpenRead(file))
        {
            return new TraceData(stream);
        }
    }

    [Fact]
    public void RecordsATraceAndSavesItOnDispose()
    {
        DeleteTraceFiles(71);
        var monitor = new TraceMonitor(71, "Channel {0} from {1}", port1, port2, TimeSpan.FromHours(1));
        // Byte 9 comes before the first UpdateTraceFiles and is absent from the saved cells.
        monitor.AddTraceBuffer(new byte[] { 9 }, CellOptions.None);
        monitor.UpdateTraceFiles();
        monitor.AddTraceBuffer(new byte[] { 1, 2 }, CellOptions.None);
        monitor.AddTraceBookmark("mark");
        monitor.AddTraceBuffer(new byte[] { 3 }, CellOptions.ActiveSenderIsDce);
        monitor.UpdateTraceFiles();
        // With an hour's duration, neither UpdateTraceFiles call writes a file.
        Assert.Empty(TraceFiles(71));

        monitor.Dispose();
        // A byte added after Dispose never reaches the saved file, which holds only 1, 2 and 3.
        monitor.AddTraceBuffer(new byte[] { 4 }, CellOptions.None);

        var trace = LoadOnlyTraceFile(71);
        Assert.Equal(71, trace.Channel);
        Assert.StartsWith("Channel 71 from ", trace.Description);
        Assert.Equal(port1, trace.SerialChannel1);
        Assert.Equal(port2, trace.SerialChannel2);
        var bookmark = Assert.Single(trace.Bookmarks);
        Assert.Equal("mark", bookmark.Text);
        // Cell 2 is the position after bytes 1 and 2, where the bookmark was added.
        Assert.Equal(2, bookmark.CellNumber);
        Assert.Equal(new byte[] { 1, 2, 3 }, trace.SerialData.Select(c => c.Dce));
        Assert.Equal(CellOptions.ActiveSenderIsDce, trace.SerialData.Last().Options);
    }

    [Fact]
    public void RotatesOnceTheDurationHasPassed()
    {
        DeleteTraceFiles(72);
        using (var monitor = new TraceMonitor(72, "Channel {0}", port1, port2, TimeSpan.FromMilliseconds(200)))
        {
            monitor.UpdateTraceFiles();
            // Sleeping past the 200 ms duration makes the next UpdateTraceFiles save the trace and
            // start a new one.
            Thread.Sleep(300);
            monitor.AddTraceBuffer(new byte[] { 1 }, CellOptions.None);
            monitor.UpdateTraceFiles();

            // The cell's time counts from the start of recording, so it is at least the 300 ms
            // slept.
            Assert.True(Assert.Single(LoadOnlyTraceFile(72).SerialData).Milliseconds >= 300);
            // Deleting the rotated file means the file checked after dispose can only be the new
            // trace.
            DeleteTraceFiles(72);
            monitor.AddTraceBuffer(new byte[] { 2 }, CellOptions.None);
        }

        var cell = Assert.Single(LoadOnlyTraceFile(72).SerialData);
        Assert.Equal(2, cell.Dce);
        // Under 200 ms because the new trace's clock started at the rotation.
        Assert.True(cell.Milliseconds < 200);
    }

    [Fact]
    public void LogsWhenTheLogFolderCannotBeCreatedOrATraceCannotBeSaved()
    {
        if (Directory.Exists(logFolder))
        {
            Directory.Delete(logFolder, true);
        }
        // A plain file named Log stands where the folder must go, so creating the folder and
        // saving into it fail with IO exceptions.
        File.WriteAllText(logFolder, string.Empty);
        var written = new StringWriter();
        var listener = new TextWriterTraceListener(written);
        // The listener receives SolroviaLogger's Trace.TraceError output, which starts with the
        // type's full name followed by the exception.
        Trace.Listeners.Add(listener);
        try
        {
            using (var monitor = new TraceMonitor(73, "Channel {0}", port1, port2, TimeSpan.FromHours(1)))
            {
                monitor.UpdateTraceFiles();
                monitor.AddTraceBuffer(new byte[] { 1 }, CellOptions.None);
            }
        }
        finally
        {
            // Removing the listener and the file in finally keeps a failed assertion from leaving
            // them behind for other tests.
            Trace.Listeners.Remove(listener);
            File.Delete(logFolder);
        }

        // The exception text begins with its type name, so each logged failure matches once; two
        // entries are expected.
        var entries = Regex.Matches(written.ToString(), typeof(TraceMonitor).FullName + @": System\.IO\.\w*Exception");
        Assert.Equal(2, entries.Count);
    }
}
