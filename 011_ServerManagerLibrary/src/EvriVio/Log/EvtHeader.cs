using System;
using System.IO;

namespace EvriVio.Log
{
    /// <summary>
    /// The 48-byte header at the start of a legacy binary event log (.evt) file. All fields are
    /// little-endian 32-bit values; StartOffset is where the oldest record begins and EndOffset is
    /// where the end-of-file record begins, i.e. the position a reader stops at.
    /// </summary>
    public class EvtHeader
    {
        public const int SIZE = 48;
        public const uint SIGNATURE = 0x654c664c;   // "LfLe"

        public uint HeaderSize;
        public uint Signature;
        public uint MajorVersion;
        public uint MinorVersion;
        public uint StartOffset;
        public uint EndOffset;
        public uint CurrentRecordNumber;
        public uint OldestRecordNumber;
        public uint MaxSize;
        public uint Flags;
        public uint Retention;
        public uint EndHeaderSize;

        public EvtHeader()
        {
            HeaderSize = SIZE;
            Signature = SIGNATURE;
            MajorVersion = 1;
            MinorVersion = 1;
            StartOffset = SIZE;
            EndOffset = SIZE;
            CurrentRecordNumber = 1;
            OldestRecordNumber = 1;
            EndHeaderSize = SIZE;
        }

        /// <summary>
        /// Reads the header from its 48 bytes; throws InvalidDataException when they do not start
        /// an event log file.
        /// </summary>
        public EvtHeader(byte[] bytes)
        {
            if (bytes == null || bytes.Length < SIZE)
            {
                throw new InvalidDataException("Event log header too short.");
            }
            HeaderSize = BitConverter.ToUInt32(bytes, 0);
            Signature = BitConverter.ToUInt32(bytes, 4);
            MajorVersion = BitConverter.ToUInt32(bytes, 8);
            MinorVersion = BitConverter.ToUInt32(bytes, 12);
            StartOffset = BitConverter.ToUInt32(bytes, 16);
            EndOffset = BitConverter.ToUInt32(bytes, 20);
            CurrentRecordNumber = BitConverter.ToUInt32(bytes, 24);
            OldestRecordNumber = BitConverter.ToUInt32(bytes, 28);
            MaxSize = BitConverter.ToUInt32(bytes, 32);
            Flags = BitConverter.ToUInt32(bytes, 36);
            Retention = BitConverter.ToUInt32(bytes, 40);
            EndHeaderSize = BitConverter.ToUInt32(bytes, 44);
            if (HeaderSize != SIZE || Signature != SIGNATURE)
            {
                throw new InvalidDataException("Not an event log file.");
            }
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(HeaderSize);
            bw.Write(Signature);
            bw.Write(MajorVersion);
            bw.Write(MinorVersion);
            bw.Write(StartOffset);
            bw.Write(EndOffset);
            bw.Write(CurrentRecordNumber);
            bw.Write(OldestRecordNumber);
            bw.Write(MaxSize);
            bw.Write(Flags);
            bw.Write(Retention);
            bw.Write(EndHeaderSize);
        }
    }
}
