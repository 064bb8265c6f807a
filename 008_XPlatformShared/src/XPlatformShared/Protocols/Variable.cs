using System.IO;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// A typed value of an object interface: a parameter, a return value or a published variable.
	/// </summary>
	public class Variable : ObjectBase
	{
		public DataTypes DataType { get; private set; }

		public bool IsArray { get; private set; }

		public Variable(string name, DataTypes dataType, bool isArray) : base(name)
		{
			DataType = dataType;
			IsArray = isArray;
		}

		public Variable(BinaryReader br) : base(br)
		{
			DataType = (DataTypes)br.ReadByte();
			IsArray = br.ReadBoolean();
		}

		public override void Serialize(BinaryWriter bw)
		{
			base.Serialize(bw);
			bw.Write((byte)DataType);
			bw.Write(IsArray);
		}
	}
}
