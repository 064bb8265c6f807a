namespace XPlatformShared.Protocols
{
	/// <summary>
	/// Command ids of the remote object access protocol (protocol 16).
	/// </summary>
	public static class RemoteObjectAccessProtocolCommands
	{
		public const ushort GET_INTERFACES = 1;
	}
}
