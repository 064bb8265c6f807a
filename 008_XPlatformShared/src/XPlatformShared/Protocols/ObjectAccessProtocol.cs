namespace XPlatformShared.Protocols
{
	/// <summary>
	/// The remote object access protocol: clients list the server's objects, call their methods, subscribe to
	/// their events and upload files to them.
	/// </summary>
	public static class ObjectAccessProtocol
	{
		public const ushort PROTOCOL_ID = 16;
	}
}
