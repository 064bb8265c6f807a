using System.IO;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// What an object of the object server offers: its id (32 hex digits), name, description, methods, events and
	/// variables. GET_INTERFACES returns one of these for every object the signed-in user may see.
	/// </summary>
	public class ObjectInterface : ObjectBase
	{
		public string Id { get; private set; }

		public string Description { get; private set; }

		public Method[] Methods { get; private set; }

		public Event[] Events { get; private set; }

		public Variable[] Variables { get; private set; }

		public ObjectInterface(string id, string name, string description, Method[] methods, Event[] events, Variable[] variables) : base(name)
		{
			Id = id;
			Description = description;
			Methods = methods;
			Events = events;
			Variables = variables;
		}

		public ObjectInterface(BinaryReader br) : base(br)
		{
			Id = br.ReadString();
			Description = br.ReadString();
			Methods = new Method[br.ReadUInt16()];
			for (int i = 0; i < Methods.Length; i++)
				Methods[i] = new Method(br);
			Events = new Event[br.ReadUInt16()];
			for (int i = 0; i < Events.Length; i++)
				Events[i] = new Event(br);
			Variables = Method.ReadVariables(br);
		}

		public override void Serialize(BinaryWriter bw)
		{
			base.Serialize(bw);
			bw.WriteString(Id);
			bw.WriteString(Description);
			bw.Write((ushort)Methods.Length);
			foreach (var method in Methods)
				method.Serialize(bw);
			bw.Write((ushort)Events.Length);
			foreach (var e in Events)
				e.Serialize(bw);
			Method.WriteVariables(bw, Variables);
		}
	}
}
