// Records a short trace on channel 1, then opens the saved file and replays it.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial;

// The same settings are passed for both serial channels, so the saved trace's SerialChannel1 and
// SerialChannel2 match.
var settings = new SerialSettings { Port = 1, BaudRate = 9600, Bits = 8, Stops = StopBits.One, Parity = Parity.None };

// The ten-minute duration is never reached here, so the trace file is written only when the
// monitor is disposed at the end of this block.
using (var monitor = new TraceMonitor(1, "Channel {0} from {1}", settings, settings, TimeSpan.FromMinutes(10)))
{
    // Recording starts with this call; bytes added before it are not kept.
    monitor.UpdateTraceFiles();
    monitor.AddTraceBuffer(new byte[] { 0x02, 0x41, 0x42 }, CellOptions.None);
    // Each byte becomes one cell, so this bookmark records cell 3, the one after 0x02, 0x41 and
    // 0x42.
    monitor.AddTraceBookmark("reply follows");
    monitor.AddTraceBuffer(new byte[] { 0x06 }, CellOptions.ActiveSenderIsDce);
}

// Files begin with the channel number and an underscore; ordering by last write time picks the
// newest, and Last throws if there is none.
var file = new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "Log")).GetFiles("1_*.acv")
    .OrderBy(f => f.LastWriteTimeUtc).Last();
using var stream = file.OpenRead();
var trace = new TraceData(stream);

Console.WriteLine($"{file.Name}: channel {trace.Channel}, \"{trace.Description}\"");
Console.WriteLine($"port {trace.SerialChannel1.Port}: {trace.SerialChannel1.BaudRate} baud, {trace.SerialChannel1.Bits} bits, {trace.SerialChannel1.Parity}, {trace.SerialChannel1.Stops}");
foreach (var bookmark in trace.Bookmarks)
{
    Console.WriteLine($"bookmark at cell {bookmark.CellNumber}: {bookmark.Text}");
}
foreach (var options in new[] { CellOptions.None, CellOptions.ActiveSenderIsDce })
{
    // Each call returns following cells from the matching sender that fall within one second, up
    // to 64 bytes, and advances the read position.
    var bytes = trace.ReadTraceBuffer(options, TimeSpan.FromSeconds(1), 64);
    Console.WriteLine($"{options}: {BitConverter.ToString(bytes)}");
}
