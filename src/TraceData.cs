/*
 * Holds one complete trace in memory and reads or writes it in a fixed binary layout: port
 * settings, up to ten bookmarks, a description and a list of per-byte cells. The layout is a
 * 4-byte channel, two 28-byte SerialSettings records, ten 260-byte bookmark slots, a 1020-byte
 * ASCII description, and then 8-byte cells to the end of the stream, so the header is 3680 bytes.
 * AddTraceBuffer appends cells, and ReadTraceBuffer walks them forward from a private read
 * position. AddBookmarkToCurrentLocation also uses that read position as a bookmark's cell number.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

namespace Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial
{
    /// <summary>
    /// Provides trace monitor capability.
    /// </summary>
    public sealed class TraceData
    {
        private readonly List<Bookmark> bookmarks = new List<Bookmark>();
        private readonly List<CellData> cells = new List<CellData>();
        /// <summary>
        /// Fixed width of the description area; Save always writes exactly this many bytes, and at
        /// least the last of them is zero.
        /// </summary>
        private const int descriptionSize = 1020;

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceData"/> class.
        /// </summary>
        public TraceData()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceData"/> class.
        /// </summary>
        /// <param name="data">A stream that is used to load the trace monitor.</param>
        public TraceData(Stream data)
        {
            Load(data);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceData"/> class.
        /// </summary>
        /// <param name="channel">The channel number.</param>
        /// <param name="description">The description.</param>
        /// <param name="port1Settings">The port 1 settings.</param>
        /// <param name="port2Settings">The port 2 settings.</param>
        public TraceData(int channel, string description, SerialSettings port1Settings, SerialSettings port2Settings)
        {
            Channel = channel;
            Description = description;
            SerialChannel1 = port1Settings;
            SerialChannel2 = port2Settings;
        }

        /// <summary>
        /// Gets a collection of bookmarks.
        /// </summary>
        public ICollection<Bookmark> Bookmarks
        {
            // Wraps the live list, so callers see later additions but cannot add or remove through
            // it; SerialData below works the same way.
            get { return new ReadOnlyCollection<Bookmark>(this.bookmarks); }
        }

        /// <summary>
        /// Gets a collection of serial data cells.
        /// </summary>
        public ICollection<CellData> SerialData
        {
            get { return new ReadOnlyCollection<CellData>(this.cells); }
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description { get; private set; }
        /// <summary>
        /// Gets the channel number.
        /// </summary>
        public int Channel { get; private set; }
        /// <summary>
        /// Gets the port 1 serial settings.
        /// </summary>
        public SerialSettings SerialChannel1 { get; private set; }
        /// <summary>
        /// Gets the port 2 serial settings.
        /// </summary>
        public SerialSettings SerialChannel2 { get; private set; }

        /// <summary>
        /// Index of the next cell ReadTraceBuffer will return; it starts at 0 and only moves
        /// forward.
        /// </summary>
        private int CellPosition { get; set; }

        /// <summary>
        /// Loads the trace monitor from a stream.
        /// </summary>
        /// <param name="data">The stream that contains the trace monitor data.</param>
        public void Load(Stream data)
        {
            // Fields are read in the order Save writes them, and loaded bookmarks and cells are
            // appended to whatever the lists already hold.
            var buffer = new byte[sizeof(int)];

            var read = data.Read(buffer, 0, sizeof(int));
            Channel = BitConverter.ToInt32(buffer, 0);

            buffer = new byte[SerialSettings.ByteSize];

            read = data.Read(buffer, 0, SerialSettings.ByteSize);
            SerialChannel1 = SerialSettings.Create(buffer, 0);

            read = data.Read(buffer, 0, SerialSettings.ByteSize);
            SerialChannel2 = SerialSettings.Create(buffer, 0);

            buffer = new byte[Bookmark.ByteSize];

            // All ten slots are always read so the stream stays aligned. Slots marked disabled are
            // dropped, so a file with three real bookmarks loads three.
            for (var i = 0; i < Bookmark.MaxBookmarks; i++)
            {
                read = data.Read(buffer, 0, Bookmark.ByteSize);
                var bookmark = Bookmark.Create(buffer, 0);
                if (!bookmark.IsDisabled)
                {
                    bookmarks.Add(bookmark);
                }
            }

            buffer = new byte[descriptionSize];

            read = data.Read(buffer, 0, descriptionSize);
            Description = Encoding.ASCII.GetString(buffer, 0, descriptionSize).TrimEnd('\0');

            buffer = new byte[CellData.ByteSize];

            // Cells fill the rest of the stream, so this needs a stream that supports Position and
            // Length. A trailing piece shorter than 8 bytes ends the load.
            while (data.Position < data.Length)
            {
                read = data.Read(buffer, 0, CellData.ByteSize);
                if (read < CellData.ByteSize)
                {
                    return;
                }

                var cell = CellData.Create(buffer, 0);
                cells.Add(cell);
            }
        }

        /// <summary>
        /// Saves the trace monitor into a stream.
        /// </summary>
        /// <param name="data">The stream to contain the trace monitor data.</param>
        public void Save(Stream data)
        {
            data.Write(BitConverter.GetBytes(Channel), 0, sizeof(int));
            data.Write(SerialChannel1.GetBytes(), 0, SerialSettings.ByteSize);
            data.Write(SerialChannel2.GetBytes(), 0, SerialSettings.ByteSize);

            var bookmarkCount = bookmarks.Count;
            // Only the first ten bookmarks fit the fixed slots; any beyond that are not saved.
            if (bookmarkCount > Bookmark.MaxBookmarks)
            {
                bookmarkCount = Bookmark.MaxBookmarks;
            }

            var index = 0;
            for (; index < bookmarkCount; index++)
            {
                data.Write(bookmarks[index].GetBytes(), 0, Bookmark.ByteSize);
            }

            // Unused slots are filled with disabled bookmarks, so the header keeps its size and
            // Load skips them.
            var nullBookmark = new Bookmark { CellNumber = -1 };
            var buffer = nullBookmark.GetBytes();
            for (; index < Bookmark.MaxBookmarks; index++)
            {
                data.Write(buffer, 0, Bookmark.ByteSize);
            }

            var description = Encoding.ASCII.GetBytes(Description);
            var descriptionLength = description.Length;
            // At most 1019 bytes of text are written so that at least one zero byte follows. A
            // 30-byte description is written as 30 bytes plus 990 zeros.
            if (descriptionLength >= descriptionSize)
            {
                descriptionLength = descriptionSize - 1;
            }

            data.Write(description, 0, descriptionLength); // description

            descriptionLength = descriptionSize - descriptionLength;
            var empty = new byte[descriptionLength];
            data.Write(empty, 0, descriptionLength);

            foreach (var cell in SerialData)
            {
                data.Write(cell.GetBytes(), 0, CellData.ByteSize);
            }
        }

        /// <summary>
        /// Adds a book mark to the trace monitor.
        /// </summary>
        /// <param name="bookmark">The book mark.</param>
        public void AddBookmark(Bookmark bookmark)
        {
            bookmarks.Add(bookmark);
        }

        /// <summary>
        /// Adds a bookmark to the trace monitor at the current location.
        /// </summary>
        /// <param name="text">The text for the bookmark.</param>
        public void AddBookmarkToCurrentLocation(string text)
        {
            bookmarks.Add(new Bookmark() { CellNumber = CellPosition, Text = text });
        }

        /// <summary>
        /// Adds data to the trace monitor.
        /// </summary>
        public void AddTraceBuffer(byte[] data, CellOptions options, TimeSpan timeSinceStart)
        {
            // Each byte becomes its own cell, with the same byte in both Dce and Dte and one
            // shared timestamp. For example, three bytes at 1500.7 ms give three cells whose
            // Milliseconds is 1500.
            for (var i = 0; i < data.Length; i++)
            {
                CellData cell = new CellData()
                {
                    Dce = data[i],
                    Dte = data[i],
                    Options = options,
                    Milliseconds = (int)timeSinceStart.TotalMilliseconds
                };
                cells.Add(cell);
            }
        }

        /// <summary>
        /// Returns the Dce bytes of consecutive cells from the read position onward, and moves the
        /// read position past what it returned. It stops at the first cell whose options differ,
        /// once maxBytes bytes are collected, or at a cell more than duration after the first cell
        /// taken. It returns null when nothing is read, including when the next cell's options do
        /// not match.
        /// </summary>
        public byte[] ReadTraceBuffer(CellOptions options, TimeSpan duration, int maxBytes)
        {
            byte[] returnValue = null;
            var durationMilliseconds = (int)duration.TotalMilliseconds;
            using (var returnStream = new MemoryStream())
            {
                int start = -1;
                while (CellPosition < cells.Count)
                {
                    var cell = cells[CellPosition];

                    if (cell.Options != options)
                    {
                        break;
                    }

                    if (returnStream.Position >= maxBytes)
                    {
                        break;
                    }

                    // The first cell taken starts the time window. With duration 100 ms and cells
                    // at 0, 10, 20 and 200 ms, the first three are returned and the read position
                    // stops at the fourth.
                    if (start < 0)
                    {
                        start = cell.Milliseconds;
                    }
                    else if (cell.Milliseconds - start > durationMilliseconds)
                    {
                        break;
                    }

                    returnStream.WriteByte(cell.Dce);
                    CellPosition++;
                }

                if (returnStream.Length > 0)
                {
                    returnValue = new byte[returnStream.Length];
                    returnStream.Position = 0;
                    returnStream.Read(returnValue, 0, (int)returnStream.Length);
                }
            }

            return returnValue;
        }
    }
}
