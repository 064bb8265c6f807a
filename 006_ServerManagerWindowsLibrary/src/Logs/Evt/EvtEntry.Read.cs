using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ServerManagerWindowsLibrary.Logs.Evt
{
    /// <summary>
    /// The readers the record constructor uses: each takes the record's payload buffer and an
    /// offset into it, and moves the offset past what it read.
    /// </summary>
    public partial class EvtEntry
    {
        /// <summary>
        /// Reads one null-terminated UTF-16 string.
        /// </summary>
        private static unsafe string ReadString(byte* buf, ref uint offset)
        {
            string value = Marshal.PtrToStringUni((System.IntPtr)(buf + offset));
            offset += (uint)(value.Length + 1) * 2;
            return value;
        }

        /// <summary>
        /// Reads count null-terminated UTF-16 strings that follow each other.
        /// </summary>
        private static unsafe string[] ReadString(byte* buf, ref uint offset, int count)
        {
            var values = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                values.Add(ReadString(buf, ref offset));
            }
            return values.ToArray();
        }

        /// <summary>
        /// Copies length bytes into target.
        /// </summary>
        private static unsafe void Copy(byte* buf, ref uint offset, byte[] target, int length)
        {
            if (length > 0)
            {
                Marshal.Copy((System.IntPtr)(buf + offset), target, 0, length);
            }
            offset += (uint)length;
        }
    }
}
