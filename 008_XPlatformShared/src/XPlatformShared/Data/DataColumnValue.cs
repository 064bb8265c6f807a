/*
 * Holds one column's metadata plus a single value, and reads or writes that value to a binary
 * stream. The base class serializes the column itself first; the value follows in an encoding
 * chosen by the column's DataType. SerializeIn and SerializeOut mirror each other case for case,
 * so a stream written by one can be read back by the other. Errors while writing are rethrown with
 * the column name, the declared type and the value's runtime type added.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace XPlatformShared.Data
{
	public class DataColumnValue : DataColumnEx
	{
		public object Value
		{
			get;
			set;
		}

		public DataColumnValue(string name, DataTableDataTypes dataType) : base(name, dataType)
		{
		}

		public DataColumnValue(int index, BinaryReader br) : base(index, br)
		{
		}

		public override void SerializeIn(BinaryReader br)
		{
			// The base data comes first on both sides, matching the order used in SerializeOut, so
			// the stream position lines up before the value is read.
			base.SerializeIn(br);
			// A DataType with no case here reads nothing and leaves Value unchanged; SerializeOut
			// writes nothing for it either, so the stream stays aligned.
			switch (base.DataType)
			{
				// String and DropDown share the string encoding; most other cases use nullable
				// readers, so a null value survives a round trip.
				case DataTableDataTypes.String:
				case DataTableDataTypes.DropDown:
					Value = br.ReadString();
					break;
				case DataTableDataTypes.Bool:
					Value = br.ReadNullableBool();
					break;
				case DataTableDataTypes.Byte:
					Value = br.ReadNullableByte();
					break;
				case DataTableDataTypes.Int16:
					Value = br.ReadNullableInt16();
					break;
				case DataTableDataTypes.Int32:
					Value = br.ReadNullableInt32();
					break;
				case DataTableDataTypes.Int64:
					Value = br.ReadNullableInt64();
					break;
				case DataTableDataTypes.UInt16:
					Value = br.ReadNullableUInt16();
					break;
				case DataTableDataTypes.UInt32:
					Value = br.ReadNullableUInt32();
					break;
				case DataTableDataTypes.UInt64:
					Value = br.ReadNullableUInt64();
					break;
				case DataTableDataTypes.DateTime:
					Value = br.ReadNullableDateTime();
					break;
				case DataTableDataTypes.TimeSpan:
					Value = br.ReadNullableTimeSpan();
					break;
				case DataTableDataTypes.Float:
					Value = br.ReadNullableFloat();
					break;
				case DataTableDataTypes.Double:
					Value = br.ReadNullableDouble();
					break;
				case DataTableDataTypes.Decimal:
					Value = br.ReadNullableDecimal();
					break;
				case DataTableDataTypes.Level:
					// Level and Flag take a single byte with no null marker: a null Value is
					// written as 0, so it reads back as the enum value 0, not null.
					Value = (Level)br.ReadByte();
					break;
				case DataTableDataTypes.Flag:
					Value = (FlagTypes)br.ReadByte();
					break;
				// Percent, Gauge and EventId share the Int32 encoding; FileSystemSize reuses
				// UInt64 and IsRunning reuses Bool.
				case DataTableDataTypes.Percent:
				case DataTableDataTypes.Gauge:
				case DataTableDataTypes.EventId:
					Value = br.ReadNullableInt32();
					break;
				case DataTableDataTypes.FileSystemSize:
					Value = br.ReadNullableUInt64();
					break;
				case DataTableDataTypes.IsRunning:
					Value = br.ReadNullableBool();
					break;
				case DataTableDataTypes.ISerializable:
					Value = br.ReadNullableSerializable();
					break;
			}
		}

		public override void SerializeOut(BinaryWriter bw)
		{
			base.SerializeOut(bw);

			try
			{
				// Each cast unboxes Value, so its runtime type must match the declared DataType;
				// for example, a boxed long in an Int32 column throws, and that is caught below.
				switch (base.DataType)
				{
					case DataTableDataTypes.String:
					case DataTableDataTypes.DropDown:
						bw.WriteString((string)Value);
						break;
					case DataTableDataTypes.Bool:
						bw.Write((bool?)Value);
						break;
					case DataTableDataTypes.Byte:
						bw.Write((byte?)Value);
						break;
					case DataTableDataTypes.Int16:
						bw.Write((short?)Value);
						break;
					case DataTableDataTypes.Int32:
						bw.Write((int?)Value);
						break;
					case DataTableDataTypes.Int64:
						bw.Write((long?)Value);
						break;
					case DataTableDataTypes.UInt16:
						bw.Write((ushort?)Value);
						break;
					case DataTableDataTypes.UInt32:
						bw.Write((uint?)Value);
						break;
					case DataTableDataTypes.UInt64:
						bw.Write((ulong?)Value);
						break;
					case DataTableDataTypes.DateTime:
						bw.Write((DateTime?)Value);
						break;
					case DataTableDataTypes.TimeSpan:
						bw.Write((TimeSpan?)Value);
						break;
					case DataTableDataTypes.Float:
						bw.Write((float?)Value);
						break;
					case DataTableDataTypes.Double:
						bw.Write((double?)Value);
						break;
					case DataTableDataTypes.Decimal:
						bw.Write((decimal?)Value);
						break;
					case DataTableDataTypes.Level:
					case DataTableDataTypes.Flag:
						bw.Write(Value == null ? (byte)0 : (byte)Value);
						break;
					case DataTableDataTypes.Percent:
					case DataTableDataTypes.Gauge:
					case DataTableDataTypes.EventId:
						bw.Write((int?)Value);
						break;
					case DataTableDataTypes.FileSystemSize:
						bw.Write((ulong?)Value);
						break;
					case DataTableDataTypes.IsRunning:
						bw.Write((bool?)Value);
						break;
					case DataTableDataTypes.ISerializable:
						bw.WriteNullableSerializable((Protocols.ISerializable)Value);
						break;
				}
			}
			catch (Exception ex)
			{
				var AdditionalInfo = new Dictionary<string, object>()
				{
					{ "Column", ColumnName },
					{ "Data Type", base.DataType },
					{ "Actual Type", ((Value == null) ? "null" : Value.GetType().Name) }
				};

				// A null original message becomes empty before the context pairs are appended.
				throw new Exception((ex.Message ?? "").AppendKvps(AdditionalInfo));
			}
		}
	}
}
