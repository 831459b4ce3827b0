/*
 * Represents a trace bookmark as a cell number plus text, and converts it to and from a fixed
 * 260-byte record. The record holds the 4-byte cell number in BitConverter's platform byte order,
 * then a 256-byte ASCII text area padded with zeros. The cell number is kept unsigned so that the
 * all-ones value can mark a disabled slot, while the public property shows it as a signed int with
 * -1 meaning disabled.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial
{
    /// <summary>
    /// Provides trace monitor bookmarking capability.
    /// </summary>
    public struct Bookmark
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string text;

        private uint cellNumber;
        /// <summary>
        /// All bits set marks a disabled bookmark, which CellNumber reports as -1.
        /// </summary>
        private const uint disableValue = 0xffffffff;

        public const int MaxBookmarks = 10;
        /// <summary>
        /// Four bytes of cell number plus the 256-byte text area gives 260 bytes per bookmark
        /// record.
        /// </summary>
        public const int ByteSize = textSize + 4;

        private const int textSize = 256;

        /// <summary>
        /// Gets and sets the cell number of this bookmark.
        /// </summary>
        public int CellNumber
        {
            get
            {
                // Any stored value above int.MaxValue, not just disableValue, reads back as -1 and
                // so also counts as disabled.
                if (cellNumber > int.MaxValue)
                {
                    return -1;
                }
                else
                {
                    return (int)cellNumber;
                }
            }
            set
            {
                // Every negative value becomes the disable marker, so setting -5 and reading it
                // back gives -1.
                if (value < 0)
                {
                    cellNumber = disableValue;
                }
                else
                {
                    cellNumber = (uint)value;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this bookmark is disabled.
        /// </summary>
        public bool IsDisabled
        {
            get { return CellNumber == -1; }
        }

        /// <summary>
        /// Gets and sets the text of this bookmark.
        /// </summary>
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        /// <summary>
        /// Disables this bookmark.
        /// </summary>
        public void Disable()
        {
            cellNumber = disableValue;
        }

        /// <summary>
        /// Gets a byte array that represents this bookmark.
        /// </summary>
        /// <returns>A byte array that represents this bookmark.</returns>
        public byte[] GetBytes()
        {
            var data = new byte[ByteSize];
            var dataPosition = 0;

            var bytes = BitConverter.GetBytes(cellNumber);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += sizeof(uint);

            // Null or empty text leaves the text area all zeros.
            if (!string.IsNullOrEmpty(Text))
            {
                var length = Text.Length;
                // Text beyond 256 characters is cut off. ASCII uses one byte per character, so the
                // slice fills the area exactly, and characters outside ASCII become '?'.
                if (length > textSize)
                {
                    length = textSize;
                }

                Encoding.ASCII.GetBytes(Text, 0, length, data, sizeof(uint));
            }

            return data;
        }

        /// <summary>
        /// Creates a new bookmark from a byte array.
        /// </summary>
        /// <param name="data">The byte array that contains the bookmark.</param>
        /// <param name="offset">The offset into the byte array.</param>
        /// <returns>The bookmark.</returns>
        public static Bookmark Create(byte[] data, int offset)
        {
            // This check comes first so that offset + ByteSize in the next test cannot overflow.
            if (offset > int.MaxValue - ByteSize)
            {
                throw new ArgumentOutOfRangeException("offset", "Offset is too large.");
            }

            if (data.Length < offset + ByteSize)
            {
                throw new ArgumentOutOfRangeException("data", "Byte count is too small.");
            }

            // The whole 256-byte text area is decoded and its trailing zero padding trimmed, so a
            // bookmark saved with empty text loads with an empty string rather than null.
            return new Bookmark()
            {
                Text = Encoding.ASCII.GetString(data, offset + sizeof(uint), textSize).TrimEnd('\0'),
                cellNumber = BitConverter.ToUInt32(data, offset),
            };
        }
    }
}
