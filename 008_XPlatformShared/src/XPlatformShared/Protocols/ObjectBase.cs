/*
 * Gives protocol objects a name that can be read from or written to a binary stream, and that also
 * serves as their text form.
 */
using System.IO;

namespace XPlatformShared.Protocols
{
	public abstract class ObjectBase
	{
		public string Name { get; private set; }

		protected ObjectBase(string name)
		{
			Name = name;
		}

		public ObjectBase(BinaryReader br)
		{
			Name = br.ReadString();
		}

		public virtual void Serialize(BinaryWriter bw)
		{
			bw.WriteString(Name);
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
