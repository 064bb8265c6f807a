namespace XPlatformShared.Protocols
{
	/// <summary>
	/// A request of a protocol: its command id and, where it has one, the payload that goes with it.
	/// </summary>
	public abstract class Command
	{
		public ushort CommandId { get; private set; }

		public byte[] Data { get; protected set; }

		protected Command(ushort commandId, byte[] data)
		{
			CommandId = commandId;
			Data = data;
		}
	}
}
