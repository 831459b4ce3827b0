/*
 * Saves a TraceData built in memory to a stream and loads it back through the stream constructor.
 * The tests pin the saved size, the limits Save places on the description and the bookmark count,
 * and how loading skips disabled bookmark slots and a partial trailing cell. They also check how
 * ReadTraceBuffer replays cells by sender and time.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial;
using Xunit;

public class TraceDataTests
{
    private static readonly SerialSettings port1 = new SerialSettings { Port = 1, BaudRate = 9600, Bits = 8, Stops = StopBits.One, Parity = Parity.None };
    private static readonly SerialSettings port2 = new SerialSettings { Port = 2, BaudRate = 4800, Bits = 7, Stops = StopBits.Two, Parity = Parity.Odd };

    /// <summary>
    /// The stream is rewound after its length is taken, because the loading constructor reads from
    /// the current position.
    /// </summary>
    private static TraceData SaveAndLoad(TraceData trace, out long length)
    {
        using (var stream = new MemoryStream())
        {
            trace.Save(stream);
            length = stream.Length;
            stream.Position = 0;
            return new TraceData(stream);
        }
    }

    [Fact]
    public void SavesAndLoadsThroughAStream()
    {
        var trace = new TraceData(5, "Channel 5", port1, port2);
        trace.AddBookmark(new Bookmark { CellNumber = 1, Text = "one" });
        // 1500.7 ms loads as 1500, as the last assertion shows, so times keep only whole
        // milliseconds.
        trace.AddTraceBuffer(new byte[] { 0x10, 0x20 }, CellOptions.None, TimeSpan.FromMilliseconds(1500.7));
        trace.AddTraceBuffer(new byte[] { 0x30 }, CellOptions.ActiveSenderIsDce, TimeSpan.FromMilliseconds(2000));

        var loaded = SaveAndLoad(trace, out var length);

        // 3680 is the fixed part ahead of the cells, the same in the next test despite a longer
        // description and more bookmarks; the two buffers add 2 + 1 = 3 cells.
        Assert.Equal(3680 + 3 * CellData.ByteSize, length);
        Assert.Equal(5, loaded.Channel);
        Assert.Equal("Channel 5", loaded.Description);
        Assert.Equal(port1, loaded.SerialChannel1);
        Assert.Equal(port2, loaded.SerialChannel2);
        Assert.Equal("one", Assert.Single(loaded.Bookmarks).Text);
        Assert.Equal(trace.SerialData, loaded.SerialData);
        Assert.Equal(1500, loaded.SerialData.First().Milliseconds);
    }

    [Fact]
    public void SaveCapsBookmarksAndDescriptionAndLoadSkipsDisabledSlotsAndATrailingPiece()
    {
        // A 1100-character description and twelve bookmarks go beyond what Save keeps.
        var trace = new TraceData(1, new string('d', 1100), port1, port2);
        trace.AddBookmark(new Bookmark { CellNumber = -1, Text = "disabled" });
        for (var i = 0; i < 11; i++)
        {
            trace.AddBookmark(new Bookmark { CellNumber = i, Text = "b" + i });
        }
        trace.AddTraceBuffer(new byte[] { 1 }, CellOptions.None, TimeSpan.Zero);

        using (var stream = new MemoryStream())
        {
            trace.Save(stream);
            Assert.Equal(3680 + CellData.ByteSize, stream.Length);
            // Three bytes, fewer than one CellData, are appended; loading ignores them and still
            // finds one cell.
            stream.Write(new byte[3], 0, 3);
            stream.Position = 0;
            var loaded = new TraceData(stream);

            Assert.Equal(new string('d', 1019), loaded.Description);
            // Only b0 to b8 return: the disabled bookmark still fills one of the ten saved slots,
            // then loading drops it.
            Assert.Equal(Enumerable.Range(0, 9).Select(i => "b" + i), loaded.Bookmarks.Select(b => b.Text));
            Assert.Single(loaded.SerialData);
        }
    }

    [Fact]
    public void ReplaysALoadedTraceAndBookmarksTheReadPosition()
    {
        var trace = new TraceData(2, "replay", port1, port2);
        trace.AddTraceBuffer(new byte[] { 1, 2, 3 }, CellOptions.None, TimeSpan.Zero);
        trace.AddTraceBuffer(new byte[] { 4 }, CellOptions.None, TimeSpan.FromMilliseconds(200));
        trace.AddTraceBuffer(new byte[] { 5, 6, 7 }, CellOptions.ActiveSenderIsDce, TimeSpan.FromMilliseconds(210));
        var loaded = SaveAndLoad(trace, out _);
        var window = TimeSpan.FromMilliseconds(100);

        // The first cell's sender is None, so asking for the other sender returns null without
        // moving the read position; the next read still starts at byte 1.
        Assert.Null(loaded.ReadTraceBuffer(CellOptions.ActiveSenderIsDce, window, 10));
        Assert.Equal(new byte[] { 1, 2 }, loaded.ReadTraceBuffer(CellOptions.None, window, 2));
        // Byte 4 comes 200 ms after byte 3, outside the 100 ms window, so this read stops at byte
        // 3 despite room for ten.
        Assert.Equal(new byte[] { 3 }, loaded.ReadTraceBuffer(CellOptions.None, window, 10));
        // The read position is now cell 3, which holds byte 4, and the bookmark takes that number.
        loaded.AddBookmarkToCurrentLocation("at four");
        Assert.Equal(new byte[] { 4 }, loaded.ReadTraceBuffer(CellOptions.None, window, 10));
        // Bytes 5 to 7 are only 10 ms after byte 4 but from the other sender, so they need their
        // own call.
        Assert.Equal(new byte[] { 5, 6, 7 }, loaded.ReadTraceBuffer(CellOptions.ActiveSenderIsDce, window, 10));
        Assert.Null(loaded.ReadTraceBuffer(CellOptions.ActiveSenderIsDce, window, 10));

        var bookmark = Assert.Single(loaded.Bookmarks);
        Assert.Equal(3, bookmark.CellNumber);
        Assert.Equal("at four", bookmark.Text);
    }
}
