/*
 * Carries an integer, a string and a date as an ISerializable object; SerializeOut writes the
 * fields in the same order SerializeIn reads them.
 */
using System;
using System.IO;
using XPlatformShared.Protocols;

namespace HelloObject
{
    public class TestObject : ISerializable
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public DateTime DateTime { get; set; }

        public void SerializeIn(BinaryReader br)
        {
            Id = br.ReadInt32();
            Text = br.ReadString();

            // Must stay the last read, matching SerializeOut, or the stream misaligns.
            DateTime = br.ReadDateTime();
        }

        public void SerializeOut(BinaryWriter bw)
        {
            bw.Write(Id);
            bw.WriteString(Text);

            bw.Write(DateTime);
        }

        public override string ToString()
        {
            return $"Id={Id}, Text={Text}";
        }
    }
}
