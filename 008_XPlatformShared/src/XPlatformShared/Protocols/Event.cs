using System.IO;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// An event of an object interface and the values it carries.
	/// </summary>
	public class Event : ObjectBase
	{
		public Variable[] Parameters { get; private set; }

		public Event(string name, Variable[] parameters) : base(name)
		{
			Parameters = parameters;
		}

		public Event(BinaryReader br) : base(br)
		{
			Parameters = Method.ReadVariables(br);
		}

		public override void Serialize(BinaryWriter bw)
		{
			base.Serialize(bw);
			Method.WriteVariables(bw, Parameters);
		}
	}
}
