/*
 * Reads the reply to a get-interfaces command into an array of interface descriptions.
 */
using System;
using System.IO;

namespace XPlatformShared.Protocols
{
	internal class CommandInterfacesGet : Command
	{
		internal ObjectInterface[] ReturnValue;

		internal CommandInterfacesGet() : base(RemoteObjectAccessProtocolCommands.GET_INTERFACES, null)
		{
		}

		internal void SerializeIn(BinaryReader br)
		{
			// The reply starts with a 16-bit count, so it holds at most 65535 entries; a count of
			// zero leaves an empty array.
			var numInterfaces = br.ReadUInt16();
			ReturnValue = new ObjectInterface[numInterfaces];
			for (UInt16 ii = 0; ii < numInterfaces; ++ii)
			{
				ReturnValue[ii] = new ObjectInterface(br);
			}
		}
	}
}
