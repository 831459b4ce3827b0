/*
 * Checks the fixed-size records SerialSettings, CellData and Bookmark. Each writes itself with
 * GetBytes and reads back with Create from an offset into a larger array. Create reports a bad
 * offset or a short array through the exception's parameter name. A Bookmark stores an
 * out-of-range cell number as disabled and cuts its text to its stored area.
 */
using System;
using System.IO.Ports;
using Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial;
using Xunit;

public class RecordTests
{
    [Fact]
    public void RecordsRoundTripAtAnOffset()
    {
        // Each field here is set away from its default, so a field lost in the round trip would
        // fail the comparison.
        var settings = new SerialSettings { Port = 2, BaudRate = 19200, Bits = 7, Stops = StopBits.Two, Parity = Parity.Even, ReceiveBufferSize = 4096, TransmitBufferSize = 2048 };
        // The array is ByteSize plus three, so the record fills it exactly from offset 3;
        // Assert.Equal passes only if the records compare by value.
        var data = new byte[3 + SerialSettings.ByteSize];
        settings.GetBytes().CopyTo(data, 3);
        Assert.Equal(settings, SerialSettings.Create(data, 3));

        // 70000 is above what 16 bits can hold, so a narrower time field would not round-trip.
        var cell = new CellData { Milliseconds = 70000, Dce = 0x41, Dte = 0x42, Options = CellOptions.ActiveSenderIsDce };
        data = new byte[5 + CellData.ByteSize];
        cell.GetBytes().CopyTo(data, 5);
        Assert.Equal(cell, CellData.Create(data, 5));

        var bookmark = new Bookmark { CellNumber = 12, Text = "start" };
        data = new byte[1 + Bookmark.ByteSize];
        bookmark.GetBytes().CopyTo(data, 1);
        Assert.Equal(bookmark, Bookmark.Create(data, 1));
    }

    [Fact]
    public void CreateRejectsTooLargeOffsetAndTooLittleData()
    {
        // int.MaxValue - 1 plus ByteSize overflows int and must be reported against offset rather
        // than wrap; offset 1 into exactly ByteSize bytes is one byte short and is reported
        // against data.
        Assert.Equal("offset", Assert.Throws<ArgumentOutOfRangeException>(() => SerialSettings.Create(new byte[SerialSettings.ByteSize], int.MaxValue - 1)).ParamName);
        Assert.Equal("data", Assert.Throws<ArgumentOutOfRangeException>(() => SerialSettings.Create(new byte[SerialSettings.ByteSize], 1)).ParamName);
        Assert.Equal("offset", Assert.Throws<ArgumentOutOfRangeException>(() => CellData.Create(new byte[CellData.ByteSize], int.MaxValue - 1)).ParamName);
        Assert.Equal("data", Assert.Throws<ArgumentOutOfRangeException>(() => CellData.Create(new byte[CellData.ByteSize], 1)).ParamName);
        Assert.Equal("offset", Assert.Throws<ArgumentOutOfRangeException>(() => Bookmark.Create(new byte[Bookmark.ByteSize], int.MaxValue - 1)).ParamName);
        Assert.Equal("data", Assert.Throws<ArgumentOutOfRangeException>(() => Bookmark.Create(new byte[Bookmark.ByteSize], 1)).ParamName);
    }

    [Fact]
    public void BookmarkDisablesAndFitsItsTextArea()
    {
        // A negative cell number is stored as -1, the disabled state.
        var bookmark = new Bookmark { CellNumber = -5 };
        Assert.Equal(-1, bookmark.CellNumber);
        Assert.True(bookmark.IsDisabled);

        // The 300-character text comes back as 256 characters, and Disable survives the round
        // trip.
        bookmark = new Bookmark { CellNumber = 4, Text = new string('x', 300) };
        bookmark.Disable();
        var loaded = Bookmark.Create(bookmark.GetBytes(), 0);
        Assert.True(loaded.IsDisabled);
        Assert.Equal(new string('x', 256), loaded.Text);

        // A stored cell number above int.MaxValue also reads as disabled.
        var data = new Bookmark().GetBytes();
        // 2147483648 is written into the first four bytes, in the machine's byte order.
        BitConverter.GetBytes(0x80000000u).CopyTo(data, 0);
        loaded = Bookmark.Create(data, 0);
        Assert.True(loaded.IsDisabled);
        // The rest of a default bookmark's bytes load as empty text.
        Assert.Equal(string.Empty, loaded.Text);
    }
}
