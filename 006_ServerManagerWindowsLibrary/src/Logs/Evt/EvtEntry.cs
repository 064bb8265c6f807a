/*
 * Reads one record of a legacy binary event log from a BinaryReader into its fixed part and its
 * variable fields, and writes the record back in the same order. The constructor reads a length
 * prefix and loads the rest of the record into a buffer. It then walks the buffer with one running
 * offset: two UTF-16 names, the user SID, the insertion strings, the data bytes and the padding.
 * FindStringEnd and CheckRange check that each piece lies inside the buffer before it is copied.
 * SerializeOut writes the fields back in that order and repeats the length at the end.
 */
using System.IO;

namespace ServerManagerWindowsLibrary.Logs.Evt
{
    public partial class EvtEntry
    {
        public EvtRecord rec;
        public string SourceName;
        public string ComputerName;
        public byte[] UserSid;
        public string[] Strings;
        public byte[] Data;
        public byte[] Pad;

        public EvtEntry() { }

        public EvtEntry(BinaryReader br)
        {
            // The length counts its own 4 bytes, so the buffer holds recordLength - 4 bytes. Every
            // offset stored in the record is therefore reduced by 4 below.
            uint recordLength = br.ReadUInt32();
            if (recordLength < EvtRecord.SIZE || recordLength - 4 > br.BaseStream.Length - br.BaseStream.Position)
            {
                throw new InvalidDataException("Invalid event record length.");
            }
            var bytes = new byte[(int)recordLength - 4];
            br.Read(bytes, 0, bytes.Length);

            unsafe
            {
                fixed (byte* paybuf = bytes)
                {
                    rec = new EvtRecord(bytes);
                    uint payOffset = 52;
                    // The returned end is discarded; the call is made only so an unterminated name
                    // throws before ReadString reads it.
                    FindStringEnd(bytes, payOffset);
                    SourceName = ReadString(paybuf, ref payOffset);
                    FindStringEnd(bytes, payOffset);
                    ComputerName = ReadString(paybuf, ref payOffset);
                    // An offset below EvtRecord.SIZE would point into the fixed part, so it is
                    // ignored and the running offset is kept.
                    if (rec.UserSidOffset >= EvtRecord.SIZE) payOffset = rec.UserSidOffset - 4;   // the SID starts on a DWORD boundary
                    CheckRange(bytes, payOffset, rec.UserSidLength);
                    UserSid = new byte[rec.UserSidLength];
                    Copy(paybuf, ref payOffset, UserSid, UserSid.Length);
                    if (rec.StringOffset >= EvtRecord.SIZE) payOffset = rec.StringOffset - 4;
                    int stringCount = rec.NumStrings;
                    uint stringPos = payOffset;
                    // This walks every insertion string first, so a missing terminator throws
                    // before any string is read. For example, NumStrings 2 needs two UTF-16 nulls
                    // after StringOffset - 4.
                    for (int i = 0; i < stringCount; i++)
                    {
                        stringPos = FindStringEnd(bytes, stringPos);
                    }
                    Strings = ReadString(paybuf, ref payOffset, stringCount);
                    if (rec.DataOffset >= EvtRecord.SIZE) payOffset = rec.DataOffset - 4;
                    CheckRange(bytes, payOffset, rec.DataLength);
                    Data = new byte[rec.DataLength];
                    Copy(paybuf, ref payOffset, Data, Data.Length);
                    // What is left before the trailing length is the padding to a DWORD boundary.
                    Pad = new byte[System.Math.Max(0, bytes.Length - 4 - (int)payOffset)];
                    Copy(paybuf, ref payOffset, Pad, Pad.Length);
                }
            }
        }

        public void SerializeOut(BinaryWriter bw)
        {
            rec.SerializeOut(bw);
            WriteString(bw, SourceName);
            WriteString(bw, ComputerName);
            bw.Write(UserSid);
            foreach (var s in Strings)
            {
                WriteString(bw, s);
            }
            bw.Write(Data);
            bw.Write(Pad);
            // The output is only a valid record when rec.Length equals the bytes written here, so
            // any field changed after reading must be matched by a change to rec.
            bw.Write(rec.Length);   // the record length is repeated at its end
        }

        /// <summary>
        /// This scans 2-byte steps from offset for a UTF-16 null and returns the offset just past
        /// it. For example, bytes 52-53 = 41 00 and 54-55 = 00 00 gives 56.
        /// </summary>
        private static uint FindStringEnd(byte[] buf, uint offset)
        {
            for (long i = offset; i + 1 < buf.Length; i += 2)
            {
                if (buf[i] == 0 && buf[i + 1] == 0)
                {
                    return (uint)(i + 2);
                }
            }
            throw new InvalidDataException("Unterminated string in event record.");
        }

        private static void CheckRange(byte[] buf, uint offset, long length)
        {
            // The offset test comes first, so buf.Length - offset is never negative when length is
            // compared to it.
            if (length < 0 || offset > buf.Length || length > buf.Length - offset)
            {
                throw new InvalidDataException("Invalid field length in event record.");
            }
        }

        private int FileStringLength(string val)
        {
            // This gives the byte count including the terminator; "AB" gives 6.
            return val.Length * 2 + 2;  // unicode two bytes + double nulls
        }

        private void WriteString(System.IO.BinaryWriter bw, string val)
        {
            // The string is written as UTF-16LE followed by a two-byte null, which is the layout
            // FindStringEnd scans for.
            byte[] bytes = System.Text.Encoding.Unicode.GetBytes(val);
            bw.Write(bytes);
            bw.Write(new byte[2]);
        }

    }
}
