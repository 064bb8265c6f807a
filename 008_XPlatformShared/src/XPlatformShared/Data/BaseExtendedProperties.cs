/*
 * Holds a string-keyed bag of typed values for a data-table column, writes it to a binary stream
 * and reads it back, and adds a column type that carries its key, display name, data type and
 * enabled flag after that bag. The base block is a version byte, an Int32 count and then, for each
 * entry, a key, a type tag byte and the value. The column's SerializeOut and SerializeIn append
 * and consume their fields in one fixed order, so the two must change together. Building a column
 * from a BinaryReader runs the overriding SerializeIn from inside the base constructor. The column
 * turns a cell value into display text according to its data type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using XPlatformShared.Protocols;

namespace XPlatformShared.Data
{
	public abstract class BaseExtendedProperties : ISerializable
	{
	    private const byte VERSION_0 = 0;

        /// <summary>
        /// Created lazily by SetExtendedProperty, or by SerializeIn when the stored count is
        /// positive; otherwise it stays null, and the getters treat null as empty.
        /// </summary>
        public Dictionary<string, object> ExtendedProperties;

        public BaseExtendedProperties() {}
        public BaseExtendedProperties(BinaryReader br)
        {
            SerializeIn(br);
        }

		/// <summary>
		/// Adds only when the name is new, so the first value stored under a name wins and later
		/// calls with the same name leave it unchanged.
		/// </summary>
		public void SetExtendedProperty(string name, object value)
		{
			if (ExtendedProperties == null)
			{
				ExtendedProperties = new Dictionary<string, object>();
			}
			if (!ExtendedProperties.ContainsKey(name))
			{
				ExtendedProperties.Add(name, value);
			}
		}

		public object GetExtendedProperty(string key)
		{
            if (ExtendedProperties == null)
            {
                return null;
            }
		    if (ExtendedProperties.ContainsKey(key))
		    {
		        return ExtendedProperties[key];
		    }
		    return null;

		}

		/// <summary>
		/// True only when the stored value is a boxed bool true; a missing key or a value of
		/// another type, such as the string "true", gives false.
		/// </summary>
		public bool HasRowDetails
		{
			get
			{
				var val = GetExtendedProperty("HasRowDetails");
				if (val is bool)
				{
					return (bool)val;
				}
				return false;
			}
		}

		public bool HasProperties
		{
			get
			{
				var val = GetExtendedProperty("HasProperties");
				if (val is bool)
				{
					return (bool)val;
				}
				return false;
			}
		}

        public virtual void SerializeIn(BinaryReader br)
        {
            // Only version 0 is accepted; any other byte throws before anything else is read.
            var version = br.ReadByte();
            if (version < VERSION_0 || version > VERSION_0)
            {
                throw new VersionException(this, version);
            }

            // A count of zero or less creates no dictionary, so an empty dictionary written by
            // SerializeOut comes back as null.
            var count = br.ReadInt32();
            if (count > 0)
            {
                ExtendedProperties = new Dictionary<string, object>();
                for (var i = 0; i < count; i++)
                {
                    var key = br.ReadString();
                    // The tag byte decides which reader call consumes the value, so it must match
                    // the tag the writer chose for that entry.
                    var type = (DataTableDataTypes)br.ReadByte();
                    switch (type)
                    {
                        case DataTableDataTypes.Int16:
                        case DataTableDataTypes.Int64:
                        case DataTableDataTypes.UInt16:
                        default:
                            break;
                        case DataTableDataTypes.String:
                            ExtendedProperties.Add(key, br.ReadString());
                            break;
                        case DataTableDataTypes.Byte:
                            ExtendedProperties.Add(key, br.ReadByte());
                            break;
                        case DataTableDataTypes.Int32:
                            ExtendedProperties.Add(key, br.ReadInt32());
                            break;
                        case DataTableDataTypes.UInt32:
                            ExtendedProperties.Add(key, br.ReadUInt32());
                            break;
                        case DataTableDataTypes.Bool:
                            ExtendedProperties.Add(key, br.ReadBoolean());
                            break;
                        case DataTableDataTypes.DropDown:
                            ExtendedProperties.Add(key, br.ReadStrings());
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Each value is tagged by its exact runtime type. Types other than string, byte, int,
        /// uint, bool and string[] are stored as their ToString text under the String tag, so a
        /// long 5 is read back as the string "5".
        /// </summary>
        public virtual void SerializeOut(BinaryWriter bw)
        {
            bw.Write(VERSION_0);
            if (ExtendedProperties == null)
            {
                bw.Write(0);
            }
            else
            {
                bw.Write(ExtendedProperties.Count);
                foreach (var kvp in ExtendedProperties)
                {
                    bw.Write(kvp.Key);
                    // A null value is written under the String tag through WriteString(null).
                    if (kvp.Value == null)
                    {
                        bw.Write((byte)DataTableDataTypes.String);
                        bw.WriteString(null);
                    }
                    else if (kvp.Value.GetType() == typeof(string))
                    {
                        bw.Write((byte)DataTableDataTypes.String);
                        bw.WriteString((string)kvp.Value);
                    }
                    else if (kvp.Value.GetType() == typeof(byte))
                    {
                        bw.Write((byte)DataTableDataTypes.Byte);
                        bw.Write((byte)kvp.Value);
                    }
                    else if (kvp.Value.GetType() == typeof(int))
                    {
                        bw.Write((byte)DataTableDataTypes.Int32);
                        bw.Write((int)kvp.Value);
                    }
                    else if (kvp.Value.GetType() == typeof(uint))
                    {
                        bw.Write((byte)DataTableDataTypes.UInt32);
                        bw.Write((uint)kvp.Value);
                    }
                    else if (kvp.Value.GetType() == typeof(bool))
                    {
                        bw.Write((byte)DataTableDataTypes.Bool);
                        bw.Write((bool)kvp.Value);
                    }
                    else if(kvp.Value.GetType() == typeof(string[]))
                    {
                        // A string[] goes out under the DropDown tag, which SerializeIn reads back
                        // with ReadStrings.
                        bw.Write((byte)DataTableDataTypes.DropDown);
                        bw.Write((string[])kvp.Value);
                    }
                    else
                    {
                        bw.Write((byte)DataTableDataTypes.String);
                        bw.WriteString(kvp.Value?.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Two instances are equal when both dictionaries are null, or when both hold the same keys
        /// with values equal under object.Equals; string[] values therefore match only when they
        /// are the same array. An empty dictionary and a null one are unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == this)
            {
                return true;
            }
            var col = obj as BaseExtendedProperties;
            if (col == null)
            {
                return false;
            }
            if (this.ExtendedProperties == null  &&  col.ExtendedProperties != null)
            {
                return false;
            }
            if (this.ExtendedProperties != null  &&  col.ExtendedProperties == null)
            {
                return false;
            }
            if (this.ExtendedProperties != null  &&  col.ExtendedProperties != null)
            {
                if (this.ExtendedProperties.Count != col.ExtendedProperties.Count)
                {
                    return false;
                }
                foreach (var kvp in ExtendedProperties)
                {
                    if (!col.ExtendedProperties.ContainsKey(kvp.Key))
                    {
                        return false;
                    }

                    if (!Equals(kvp.Value, col.ExtendedProperties[kvp.Key]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class DataColumnEx : BaseExtendedProperties
    {
		public int Index { get; set; }
	    public string Key { get; set; }
		public string ColumnName { get; set; }
		public DataTableDataTypes DataType { get; set; }
		public bool Enabled { get; set; } = true;

		/// <summary>
		/// Uses the name as both Key and ColumnName, and Enabled keeps its default of true.
		/// </summary>
		public DataColumnEx(string name, DataTableDataTypes dataType)
		{
			Key = name;
			ColumnName = name;
			DataType = dataType;
		}
		/// <summary>
		/// Key is not set here and stays null.
		/// </summary>
		public DataColumnEx(string name, DataTableDataTypes dataType, bool enabled)
		{
			ColumnName = name;
			DataType = dataType;
			Enabled = enabled;
		}
		public DataColumnEx(string key, string name, DataTableDataTypes dataType, bool enabled)
		{
            Key = key;
			ColumnName = name;
			DataType = dataType;
			Enabled = enabled;
		}
		public DataColumnEx(int index, string key, string name, DataTableDataTypes dataType, bool enabled)
		{
			Index = index;
		    Key = key;
			ColumnName = name;
			DataType = dataType;
			Enabled = enabled;
		}
		/// <summary>
		/// Copies the five scalar properties only; ExtendedProperties is left null on the new
		/// column.
		/// </summary>
		public DataColumnEx(DataColumnEx model)
        {
            Index = model.Index;
		    Key = model.Key;
		    ColumnName = model.ColumnName;
		    DataType = model.DataType;
		    Enabled = model.Enabled;
        }
        /// <summary>
        /// The base constructor calls the overriding SerializeIn, so Key, ColumnName, DataType and
        /// Enabled are already read when Index is set; Index itself is not part of the stream.
        /// </summary>
        public DataColumnEx(int index, BinaryReader br) : base(br)
        {
            Index = index;
        }

		/// <summary>
		/// Formats only when the value's runtime type matches the column's data type; for example,
		/// a Percent column with int 42 gives "42%". A mismatch, such as a long in an Int32 column,
		/// falls through to value.ToString(), a null value gives null, and Gauge columns always
		/// give null.
		/// </summary>
		public string ValueToString(object value)
		{
			switch (DataType)
			{
				case DataTableDataTypes.FileSystemSize:
					if (value is ulong)
					{
						var tmp = (ulong) value;
						return tmp.ToFileSystemString();
					}
					break;
				case DataTableDataTypes.Int32:
					if (value is int)
					{
						var tmp = (int)value;
						return tmp.ToIntegerString();
					}
					break;
				case DataTableDataTypes.Int64:
					if (value is Int64)
					{
						var tmp = (Int64)value;
						return tmp.ToIntegerString();
					}
					break;
				case DataTableDataTypes.UInt32:
					if (value is UInt32)
					{
						var tmp = (UInt32)value;
						return tmp.ToIntegerString();
					}
					break;
				case DataTableDataTypes.UInt64:
					if (value is UInt64)
					{
						var tmp = (UInt64)value;
						return tmp.ToIntegerString();
					}
					break;
				case DataTableDataTypes.Percent:
					if (value is int)
					{
						var tmp = (int) value;
						return $"{tmp}%";
					}
					break;
				case DataTableDataTypes.Gauge:
					return null;
				default:
					return value?.ToString();
			}
			return value?.ToString();
		}

        /// <summary>
        /// Reads the base block first and then the four column fields, in exactly the order
        /// SerializeOut writes them.
        /// </summary>
        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Key = br.ReadString();
            ColumnName = br.ReadString();
            DataType = (DataTableDataTypes)br.ReadByte();
            Enabled = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteString(Key);
            bw.WriteString(ColumnName);
            bw.Write((byte)DataType);
            bw.Write(Enabled);
        }

	    /// <summary>
	    /// Compares Key, ColumnName, DataType and Enabled only; Index and the extended properties
	    /// play no part.
	    /// </summary>
	    public override bool Equals(object obj)
	    {
	        if (obj == this)
	        {
	            return true;
	        }
	        var col = obj as DataColumnEx;
	        if (col == null)
	        {
	            return false;
	        }
	        if (this.Key != col.Key)
	        {
	            return false;
	        }
	        if (this.ColumnName != col.ColumnName)
	        {
	            return false;
	        }
	        if (this.DataType != col.DataType)
	        {
	            return false;
	        }
	        if (this.Enabled != col.Enabled)
	        {
	            return false;
	        }
	        return true;
	    }

	    public override int GetHashCode()
	    {
	        return base.GetHashCode();
	    }

	    /// <summary>
	    /// For example, "3:Size (FileSystemSize)".
	    /// </summary>
	    public override string ToString()
	    {
	        return $"{Index}:{ColumnName} ({DataType})";
	    }
	}
}
