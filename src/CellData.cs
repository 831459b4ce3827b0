/*
 * Holds one traced byte with its timestamp and options, stored as a fixed 8-byte record. The
 * record is a 4-byte millisecond count, the options as a 16-bit value, then the DTE byte and the
 * DCE byte. GetBytes and Create use the same field order, so a cell written by one is read back
 * unchanged by the other.
 */
using System;

namespace Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial
{
    /// <summary>
    /// Provides trace monitor cell capability.
    /// </summary>
    public struct CellData
    {
        /// <summary>
        /// 4 + 2 + 1 + 1 gives 8 bytes per cell record.
        /// </summary>
        public const int ByteSize = sizeof(int) + sizeof(ushort) + sizeof(byte) + sizeof(byte);
        public const byte FillCharacter = 0x55;

        /// <summary>
        /// Gets or sets the number of milliseconds at the time of the cell being added.
        /// </summary>
        public int Milliseconds { get; set; }
        /// <summary>
        /// Gets or sets the DCE data.
        /// </summary>
        public byte Dce { get; set; }
        /// <summary>
        /// Gets or sets the DTE data.
        /// </summary>
        public byte Dte { get; set; }
        /// <summary>
        /// Gets or sets the options.
        /// </summary>
        public CellOptions Options { get; set; }

        /// <summary>
        /// Gets a byte array that represents this cell.
        /// </summary>
        /// <returns>A byte array that represents this cell.</returns>
        public byte[] GetBytes()
        {
            var data = new byte[ByteSize];
            var dataPosition = 0;

            var bytes = BitConverter.GetBytes(Milliseconds);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += bytes.Length;

            // Options are written as a 16-bit value, and the defined ActiveSenderIsDce flag,
            // 0x800, fits within it.
            bytes = BitConverter.GetBytes((UInt16)Options);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += bytes.Length;

            // DTE comes before DCE in the record, and Create must read them in this same order.
            data[dataPosition] = this.Dte;
            dataPosition += sizeof(byte);

            data[dataPosition] = this.Dce;
            dataPosition += sizeof(byte);

            return data;
        }

        /// <summary>
        /// Create a new trace monitor cell from a byte array.
        /// </summary>
        /// <param name="data">The byte array that contains the cell.</param>
        /// <param name="offset">The offset into the byte array.</param>
        /// <returns>The trace monitor cell.</returns>
        public static CellData Create(byte[] data, int offset)
        {
            // Guards the sum offset + ByteSize in the following length check against int overflow.
            if (offset > int.MaxValue - ByteSize)
            {
                throw new ArgumentOutOfRangeException("offset", "Offset is too large.");
            }
            if (data.Length < offset + ByteSize)
            {
                throw new ArgumentOutOfRangeException("data", "Byte count is too small.");
            }

            CellData result = new CellData();
            int dataPosition = offset;

            result.Milliseconds = BitConverter.ToInt32(data, dataPosition);
            dataPosition += sizeof(int);
            // The 16-bit value is widened back to the int-based enum, so flags come back as they
            // were written.
            result.Options = (CellOptions)BitConverter.ToUInt16(data, dataPosition);
            dataPosition += sizeof(UInt16);
            result.Dte = data[dataPosition];
            dataPosition += sizeof(byte);
            result.Dce = data[dataPosition];
            dataPosition += sizeof(byte);

            return result;
        }
    }
}
