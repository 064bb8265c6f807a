// Stand-in for #SNMP (Lextm.SharpSnmpLib), which no registry here serves. This file: the SNMP data
// types (SMIv2) and their BER encoding and decoding, as the service uses them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>SNMP versions; the numbers are the ones written on the wire.</summary>
    public enum VersionCode
    {
        /// <summary>
        /// A null string or byte array gives an empty value in this stub, where #SNMP's OctetString
        /// throws ArgumentNullException.
        /// </summary>
        V1 = 0,
        V2 = 1,
        V2U = 2,
        V3 = 3
    }

    /// <summary>BER tags of the SNMP data types and PDUs.</summary>
    public enum SnmpType
    {
        EndMarker = 0x00,
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        Sequence = 0x30,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
        GetRequestPdu = 0xA0,
        GetNextRequestPdu = 0xA1,
        ResponsePdu = 0xA2,
        SetRequestPdu = 0xA3,
        TrapV1Pdu = 0xA4,
        GetBulkRequestPdu = 0xA5,
        InformRequestPdu = 0xA6,
        TrapV2Pdu = 0xA7,
        ReportPdu = 0xA8,
        Unknown = 0xFF
    }

    /// <summary>The error-status values of a response PDU (RFC 3416).</summary>
    public enum ErrorCode
    {
        NoError = 0, TooBig, NoSuchName, BadValue, ReadOnly, GenError, NoAccess, WrongType, WrongLength,
        WrongEncoding, WrongValue, NoCreation, InconsistentValue, ResourceUnavailable, CommitFailed,
        UndoFailed, AuthorizationError, NotWritable, InconsistentName, Unknown
    }

    /// <summary>A value that can be written as BER.</summary>
    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
        void AppendBytesTo(Stream stream);
    }

    /// <summary>BER length and tag helpers.</summary>
    internal static class Ber
    {
        public static void WriteTlv(Stream s, int tag, byte[] content)
        {
            s.WriteByte((byte)tag);
            WriteLength(s, content.Length);
            s.Write(content, 0, content.Length);
        }

        public static void WriteLength(Stream s, int length)
        {
            if (length < 0x80) { s.WriteByte((byte)length); return; }
            var bytes = new List<byte>();
            for (var l = length; l > 0; l >>= 8) bytes.Insert(0, (byte)(l & 0xFF));
            s.WriteByte((byte)(0x80 | bytes.Count));
            foreach (var b in bytes) s.WriteByte(b);
        }

        public static int ReadLength(Stream s)
        {
            var first = s.ReadByte();
            if (first < 0) throw new SnmpException("truncated length");
            if (first < 0x80) return first;
            var count = first & 0x7F;
            if (count == 0 || count > 4) throw new SnmpException("unsupported length form");
            var length = 0;
            for (var i = 0; i < count; i++)
            {
                var b = s.ReadByte();
                if (b < 0) throw new SnmpException("truncated length");
                length = (length << 8) | b;
            }
            return length;
        }

        public static byte[] ReadBytes(Stream s, int length)
        {
            var buffer = new byte[length];
            var read = 0;
            while (read < length)
            {
                var n = s.Read(buffer, read, length - read);
                if (n <= 0) throw new SnmpException("truncated data");
                read += n;
            }
            return buffer;
        }

        public static byte[] ToBytes(this ISnmpData data)
        {
            using (var ms = new MemoryStream())
            {
                data.AppendBytesTo(ms);
                return ms.ToArray();
            }
        }

        public static byte[] SignedBytes(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)(value & 0xFF));
                value >>= 8;
            } while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
            return bytes.ToArray();
        }

        public static byte[] UnsignedBytes(ulong value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)(value & 0xFF));
                value >>= 8;
            } while (value != 0);
            if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
            return bytes.ToArray();
        }

        public static long ReadSigned(byte[] content)
        {
            if (content.Length == 0) return 0;
            long value = (content[0] & 0x80) != 0 ? -1 : 0;
            foreach (var b in content) value = (value << 8) | b;
            return value;
        }

        public static ulong ReadUnsigned(byte[] content)
        {
            ulong value = 0;
            foreach (var b in content) value = (value << 8) | b;
            return value;
        }
    }

    /// <summary>Reads any SNMP value or PDU from its BER form.</summary>
    public static class DataFactory
    {
        public static ISnmpData CreateSnmpData(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return CreateSnmpData(ms);
        }

        public static ISnmpData CreateSnmpData(Stream stream)
        {
            var tag = stream.ReadByte();
            if (tag < 0) throw new SnmpException("no data");
            var length = Ber.ReadLength(stream);
            var content = Ber.ReadBytes(stream, length);
            switch ((SnmpType)tag)
            {
                case SnmpType.Integer32: return new Integer32((int)Ber.ReadSigned(content));
                case SnmpType.OctetString: return new OctetString(content);
                case SnmpType.Null: return new Null();
                case SnmpType.ObjectIdentifier: return new ObjectIdentifier(content, true);
                case SnmpType.IPAddress: return new IP(content);
                case SnmpType.Counter32: return new Counter32((uint)Ber.ReadUnsigned(content));
                case SnmpType.Gauge32: return new Gauge32((uint)Ber.ReadUnsigned(content));
                case SnmpType.TimeTicks: return new TimeTicks((uint)Ber.ReadUnsigned(content));
                case SnmpType.Opaque: return new Opaque(content);
                case SnmpType.Counter64: return new Counter64(Ber.ReadUnsigned(content));
                case SnmpType.NoSuchObject: return new NoSuchObject();
                case SnmpType.NoSuchInstance: return new NoSuchInstance();
                case SnmpType.EndOfMibView: return new EndOfMibView();
                case SnmpType.Sequence: return new Sequence(ReadAll(content));
                case SnmpType.GetRequestPdu:
                case SnmpType.GetNextRequestPdu:
                case SnmpType.ResponsePdu:
                case SnmpType.SetRequestPdu:
                case SnmpType.GetBulkRequestPdu:
                case SnmpType.InformRequestPdu:
                case SnmpType.TrapV2Pdu:
                case SnmpType.ReportPdu:
                    return Messaging.SnmpPdu.Decode((SnmpType)tag, ReadAll(content));
                case SnmpType.TrapV1Pdu:
                    return Messaging.TrapV1Pdu.Decode(ReadAll(content));
                default:
                    throw new SnmpException(string.Format("unsupported BER tag 0x{0:X2}", tag));
            }
        }

        internal static List<ISnmpData> ReadAll(byte[] content)
        {
            var items = new List<ISnmpData>();
            using (var ms = new MemoryStream(content))
            {
                while (ms.Position < ms.Length)
                    items.Add(CreateSnmpData(ms));
            }
            return items;
        }
    }

    /// <summary>Base of the SNMP errors.</summary>
    public class SnmpException : Exception
    {
        public SnmpException() { }
        public SnmpException(string message) : base(message) { }
        public SnmpException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class Integer32 : ISnmpData, IEquatable<Integer32>
    {
        private readonly int value;
        public Integer32(int value) { this.value = value; }
        public SnmpType TypeCode => SnmpType.Integer32;
        public int ToInt32() => value;
        public ErrorCode ToErrorCode() => value >= 0 && value < (int)ErrorCode.Unknown ? (ErrorCode)value : ErrorCode.Unknown;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, Ber.SignedBytes(value));
        public bool Equals(Integer32 other) => other != null && other.value == value;
        public override bool Equals(object obj) => Equals(obj as Integer32);
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();
    }

    public sealed class OctetString : ISnmpData, IEquatable<OctetString>
    {
        private readonly byte[] raw;
        public static readonly OctetString Empty = new OctetString(new byte[0]);

        public OctetString(string content) : this(Encoding.UTF8.GetBytes(content ?? string.Empty)) { }
        public OctetString(byte[] raw) { this.raw = raw ?? new byte[0]; }

        public SnmpType TypeCode => SnmpType.OctetString;
        public byte[] GetRaw() => raw;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, raw);

        /// <summary>The bytes as upper-case hex digits without separators.</summary>
        public string ToHexString() => string.Concat(raw.Select(b => b.ToString("X2")));

        /// <summary>The text, when the bytes are printable; otherwise the hex digits, separated by spaces.</summary>
        public override string ToString()
        {
            var printable = raw.All(b => b >= 0x20 && b < 0x7F || b == 0x09 || b == 0x0A || b == 0x0D || b >= 0x80)
                || (raw.Length > 0 && raw[raw.Length - 1] == 0 && raw.Take(raw.Length - 1).All(b => b >= 0x20));
            if (printable)
                return Encoding.UTF8.GetString(raw).TrimEnd('\0');
            return string.Join(" ", raw.Select(b => b.ToString("X2")));
        }

        public bool Equals(OctetString other) => other != null && raw.SequenceEqual(other.raw);
        public override bool Equals(object obj) => Equals(obj as OctetString);
        public override int GetHashCode() => raw.Aggregate(17, (h, b) => h * 31 + b);
        public static bool operator ==(OctetString a, OctetString b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        public static bool operator !=(OctetString a, OctetString b) => !(a == b);
    }

    public sealed class Null : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.Null;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, new byte[0]);
        public override string ToString() => "Null";
    }

    public sealed class ObjectIdentifier : ISnmpData, IEquatable<ObjectIdentifier>, IComparable<ObjectIdentifier>
    {
        private readonly uint[] numbers;

        public ObjectIdentifier(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("empty OID", nameof(text));
            numbers = text.Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray();
            if (numbers.Length < 2) throw new ArgumentException("an OID has at least two arcs: " + text, nameof(text));
        }

        public ObjectIdentifier(uint[] numbers) { this.numbers = numbers.ToArray(); }

        internal ObjectIdentifier(byte[] content, bool ber)
        {
            var list = new List<uint>();
            ulong value = 0;
            for (var i = 0; i < content.Length; i++)
            {
                value = (value << 7) | (uint)(content[i] & 0x7F);
                if ((content[i] & 0x80) != 0) continue;
                if (list.Count == 0)
                {
                    var first = value < 40 ? 0u : value < 80 ? 1u : 2u;
                    list.Add(first);
                    list.Add((uint)(value - first * 40));
                }
                else list.Add((uint)value);
                value = 0;
            }
            numbers = list.ToArray();
        }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;
        public uint[] ToNumerical() => numbers.ToArray();

        public void AppendBytesTo(Stream stream)
        {
            var content = new List<byte>();
            Encode(content, numbers[0] * 40 + (numbers.Length > 1 ? numbers[1] : 0));
            for (var i = 2; i < numbers.Length; i++) Encode(content, numbers[i]);
            Ber.WriteTlv(stream, (int)TypeCode, content.ToArray());
        }

        private static void Encode(List<byte> content, uint value)
        {
            var bytes = new List<byte> { (byte)(value & 0x7F) };
            for (value >>= 7; value > 0; value >>= 7) bytes.Insert(0, (byte)(0x80 | (value & 0x7F)));
            content.AddRange(bytes);
        }

        /// <summary>True when this OID lies below (or is) the given one.</summary>
        public bool StartsWith(ObjectIdentifier prefix)
            => prefix.numbers.Length <= numbers.Length && prefix.numbers.SequenceEqual(numbers.Take(prefix.numbers.Length));

        public int CompareTo(ObjectIdentifier other)
        {
            for (var i = 0; i < Math.Min(numbers.Length, other.numbers.Length); i++)
                if (numbers[i] != other.numbers[i]) return numbers[i].CompareTo(other.numbers[i]);
            return numbers.Length.CompareTo(other.numbers.Length);
        }

        public bool Equals(ObjectIdentifier other) => other != null && numbers.SequenceEqual(other.numbers);
        public override bool Equals(object obj) => Equals(obj as ObjectIdentifier);
        public override int GetHashCode() => numbers.Aggregate(17, (h, n) => h * 31 + (int)n);
        public override string ToString() => string.Join(".", numbers);
    }

    public sealed class IP : ISnmpData
    {
        private readonly byte[] address;
        public IP(IPAddress address) { this.address = address.GetAddressBytes(); }
        public IP(byte[] address) { this.address = address; }
        public SnmpType TypeCode => SnmpType.IPAddress;
        public IPAddress ToIPAddress() => new IPAddress(address);
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, address);
        public override string ToString() => ToIPAddress().ToString();
    }

    public sealed class Counter32 : ISnmpData
    {
        private readonly uint value;
        public Counter32(uint value) { this.value = value; }
        public SnmpType TypeCode => SnmpType.Counter32;
        public uint ToUInt32() => value;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, Ber.UnsignedBytes(value));
        public override string ToString() => value.ToString();
    }

    public sealed class Gauge32 : ISnmpData
    {
        private readonly uint value;
        public Gauge32(uint value) { this.value = value; }
        public SnmpType TypeCode => SnmpType.Gauge32;
        public uint ToUInt32() => value;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, Ber.UnsignedBytes(value));
        public override string ToString() => value.ToString();
    }

    public sealed class TimeTicks : ISnmpData
    {
        private readonly uint value;
        public TimeTicks(uint value) { this.value = value; }
        public SnmpType TypeCode => SnmpType.TimeTicks;
        public uint ToUInt32() => value;
        /// <summary>Ticks are hundredths of a second.</summary>
        public TimeSpan ToTimeSpan() => TimeSpan.FromMilliseconds(value * 10.0);
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, Ber.UnsignedBytes(value));
        public override string ToString() => ToTimeSpan().ToString();
    }

    public sealed class Counter64 : ISnmpData
    {
        private readonly ulong value;
        public Counter64(ulong value) { this.value = value; }
        public SnmpType TypeCode => SnmpType.Counter64;
        public ulong ToUInt64() => value;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, Ber.UnsignedBytes(value));
        public override string ToString() => value.ToString();
    }

    public sealed class Opaque : ISnmpData
    {
        private readonly byte[] raw;
        public Opaque(byte[] raw) { this.raw = raw; }
        public SnmpType TypeCode => SnmpType.Opaque;
        public byte[] GetRaw() => raw;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, raw);
        public override string ToString() => string.Join(" ", raw.Select(b => b.ToString("X2")));
    }

    public sealed class NoSuchObject : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchObject;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, new byte[0]);
        public override string ToString() => "NoSuchObject";
    }

    public sealed class NoSuchInstance : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchInstance;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, new byte[0]);
        public override string ToString() => "NoSuchInstance";
    }

    public sealed class EndOfMibView : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.EndOfMibView;
        public void AppendBytesTo(Stream stream) => Ber.WriteTlv(stream, (int)TypeCode, new byte[0]);
        public override string ToString() => "EndOfMibView";
    }

    public sealed class Sequence : ISnmpData
    {
        private readonly List<ISnmpData> items;
        public Sequence(IEnumerable<ISnmpData> items) { this.items = items.ToList(); }
        public Sequence(params ISnmpData[] items) { this.items = items.ToList(); }
        public SnmpType TypeCode => SnmpType.Sequence;
        public int Length => items.Count;
        public ISnmpData this[int index] => items[index];

        public void AppendBytesTo(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                foreach (var item in items) item.AppendBytesTo(ms);
                Ber.WriteTlv(stream, (int)TypeCode, ms.ToArray());
            }
        }
    }

    /// <summary>An OID with its value (a variable binding).</summary>
    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Null()) { }
        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data ?? new Null();
        }

        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }

        internal Sequence ToSequence() => new Sequence(Id, Data);

        internal static Sequence ToSequence(IEnumerable<Variable> variables)
            => new Sequence(variables.Select(v => (ISnmpData)v.ToSequence()));

        internal static List<Variable> FromSequence(ISnmpData data)
        {
            var list = new List<Variable>();
            var sequence = (Sequence)data;
            for (var i = 0; i < sequence.Length; i++)
            {
                var binding = (Sequence)sequence[i];
                list.Add(new Variable((ObjectIdentifier)binding[0], binding[1]));
            }
            return list;
        }

        public override string ToString() => string.Format("Variable: Id: {0}; Data: {1}", Id, Data);
    }

    public static class ByteTool
    {
        /// <summary>Hex digits (spaces, dashes and colons between them allowed, "0x" prefix too) to bytes.</summary>
        public static byte[] Convert(string description)
        {
            var text = new string((description ?? string.Empty).Where(Uri.IsHexDigit).ToArray());
            if (description != null && description.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = new string(description.Trim().Substring(2).Where(Uri.IsHexDigit).ToArray());
            if (text.Length % 2 != 0) throw new ArgumentException("odd number of hex digits", nameof(description));
            var bytes = new byte[text.Length / 2];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = System.Convert.ToByte(text.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
