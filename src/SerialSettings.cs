/*
 * Carries the port settings recorded with a trace and writes them as seven consecutive 4-byte ints
 * in BitConverter's platform byte order, 28 bytes in all. The field order is Port at offset 0,
 * BaudRate at 4, Bits at 8, Stops at 12, Parity at 16, ReceiveBufferSize at 20 and
 * TransmitBufferSize at 24. Create reads them back in exactly that order, so adding or reordering
 * a field changes the layout of every saved trace file.
 */
using System;
using System.IO.Ports;

namespace Solrovia.Emcs.Protocol.ProtocolDiagnostics.Serial
{
    /// <summary>
    /// Provides capability to manipulate communications port settings for the trace monitor.
    /// </summary>
    public struct SerialSettings
    {
        public const int ByteSize = 7 * sizeof(int);

        /// <summary>
        /// Gets and sets the port number.
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Gets and sets the baud rate.
        /// </summary>
        public int BaudRate { get; set; }
        /// <summary>
        /// Gets and sets the number of bits.
        /// </summary>
        public int Bits { get; set; }
        /// <summary>
        /// Gets and sets the stop bits.
        /// </summary>
        public StopBits Stops { get; set; }
        /// <summary>
        /// Gets and sets the parity.
        /// </summary>
        public Parity Parity { get; set; }
        /// <summary>
        /// Gets and sets the receive buffer size.
        /// </summary>
        public int ReceiveBufferSize { get; set; }
        /// <summary>
        /// Gets and sets the transmit buffer size.
        /// </summary>
        public int TransmitBufferSize { get; set; }

        /// <summary>
        /// Gets a byte array that represents this serial settings.
        /// </summary>
        /// <returns>A byte array that represents this serial settings.</returns>
        public byte[] GetBytes()
        {
            // Each field is copied into its own 4-byte slot, and the position then moves on by
            // sizeof(int).
            var data = new byte[ByteSize];
            var dataPosition = 0;

            var bytes = BitConverter.GetBytes(Port);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += sizeof(int);

            bytes = BitConverter.GetBytes(BaudRate);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += sizeof(int);

            bytes = BitConverter.GetBytes(Bits);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += sizeof(int);

            // StopBits and Parity from System.IO.Ports are written as their underlying numbers,
            // for example Parity.Even as 2 and StopBits.One as 1.
            bytes = BitConverter.GetBytes((int)Stops);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += sizeof(int);

            bytes = BitConverter.GetBytes((int)Parity);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += sizeof(int);

            bytes = BitConverter.GetBytes(ReceiveBufferSize);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += sizeof(int);

            bytes = BitConverter.GetBytes(TransmitBufferSize);
            Buffer.BlockCopy(bytes, 0, data, dataPosition, bytes.Length);
            dataPosition += sizeof(int);

            return data;
        }

        /// <summary>
        /// Creates a new communications port settings for the trace monitor from a byte array.
        /// </summary>
        /// <param name="data">The byte array that contains the serial settings.</param>
        /// <param name="offset">The offset into the byte array.</param>
        /// <returns>The serial settings.</returns>
        public static SerialSettings Create(byte[] data, int offset)
        {
            // Rejects offsets where offset + ByteSize would overflow, before that sum is used in
            // the next check.
            if (offset > int.MaxValue - ByteSize)
            {
                throw new ArgumentOutOfRangeException("offset", "Offset is too large.");
            }
            // At least 28 bytes must remain from offset onwards; a shorter array is rejected
            // rather than partly read.
            if (data.Length < offset + ByteSize)
            {
                throw new ArgumentOutOfRangeException("data", "Byte count is too small.");
            }

            SerialSettings result = new SerialSettings();
            int dataPosition = offset;

            result.Port = BitConverter.ToInt32(data, dataPosition);
            dataPosition += sizeof(int);
            result.BaudRate = BitConverter.ToInt32(data, dataPosition);
            dataPosition += sizeof(int);
            result.Bits = BitConverter.ToInt32(data, dataPosition);
            dataPosition += sizeof(int);
            // The cast does not validate the number, so a value that matches no StopBits member is
            // kept as an undefined enum value; the same holds for Parity below.
            result.Stops = (StopBits)BitConverter.ToInt32(data, dataPosition);
            dataPosition += sizeof(int);
            result.Parity = (Parity)BitConverter.ToInt32(data, dataPosition);
            dataPosition += sizeof(int);
            result.ReceiveBufferSize = BitConverter.ToInt32(data, dataPosition);
            dataPosition += sizeof(int);
            result.TransmitBufferSize = BitConverter.ToInt32(data, dataPosition);
            dataPosition += sizeof(int);

            return result;
        }
    }
}
