using System.IO;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// A value that writes itself to the wire and reads itself back in the same order.
	/// </summary>
	public interface ISerializable
	{
		void SerializeIn(BinaryReader br);

		void SerializeOut(BinaryWriter bw);
	}
}
