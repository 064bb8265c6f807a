using System;
using System.IO;

namespace ServerManagerWindowsLibrary.Logs.Evt
{
    /// <summary>
    /// The fixed 56-byte head of a record in a legacy binary event log (.evt): its length, numbers
    /// and times (seconds since 1970, UTC), event id and type, and where in the record the user
    /// SID, the insertion strings and the data lie (offsets from the record's start).
    /// </summary>
    public class EvtRecord
    {
        public const int SIZE = 56;
        public const uint SIGNATURE = 0x654c664c;   // "LfLe"

        public uint Length;
        public uint Reserved = SIGNATURE;
        public uint RecordNumber;
        public uint TimeGenerated;
        public uint TimeWritten;
        public uint EventID;
        public ushort EventType;
        public ushort NumStrings;
        public ushort EventCategory;
        public ushort ReservedFlags;
        public uint ClosingRecordNumber;
        public uint StringOffset;
        public uint UserSidLength;
        public uint UserSidOffset;
        public uint DataLength;
        public uint DataOffset;

        public EvtRecord()
        {
        }

        /// <summary>
        /// Reads the head from a record's bytes after its leading length field, so the record is
        /// bytes.Length + 4 long.
        /// </summary>
        public EvtRecord(byte[] bytes)
        {
            if (bytes.Length < SIZE - 4)
            {
                throw new InvalidDataException("Invalid event record length.");
            }
            Length = (uint)bytes.Length + 4;
            Reserved = BitConverter.ToUInt32(bytes, 0);
            RecordNumber = BitConverter.ToUInt32(bytes, 4);
            TimeGenerated = BitConverter.ToUInt32(bytes, 8);
            TimeWritten = BitConverter.ToUInt32(bytes, 12);
            EventID = BitConverter.ToUInt32(bytes, 16);
            EventType = BitConverter.ToUInt16(bytes, 20);
            NumStrings = BitConverter.ToUInt16(bytes, 22);
            EventCategory = BitConverter.ToUInt16(bytes, 24);
            ReservedFlags = BitConverter.ToUInt16(bytes, 26);
            ClosingRecordNumber = BitConverter.ToUInt32(bytes, 28);
            StringOffset = BitConverter.ToUInt32(bytes, 32);
            UserSidLength = BitConverter.ToUInt32(bytes, 36);
            UserSidOffset = BitConverter.ToUInt32(bytes, 40);
            DataLength = BitConverter.ToUInt32(bytes, 44);
            DataOffset = BitConverter.ToUInt32(bytes, 48);
            if (Reserved != SIGNATURE)
            {
                throw new InvalidDataException("Invalid event record signature.");
            }
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(Length);
            bw.Write(Reserved);
            bw.Write(RecordNumber);
            bw.Write(TimeGenerated);
            bw.Write(TimeWritten);
            bw.Write(EventID);
            bw.Write(EventType);
            bw.Write(NumStrings);
            bw.Write(EventCategory);
            bw.Write(ReservedFlags);
            bw.Write(ClosingRecordNumber);
            bw.Write(StringOffset);
            bw.Write(UserSidLength);
            bw.Write(UserSidOffset);
            bw.Write(DataLength);
            bw.Write(DataOffset);
        }
    }
}
