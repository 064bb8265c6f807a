namespace XPlatformShared.Protocols
{
	/// <summary>
	/// Command ids of the remote object access protocol (protocol 16).
	/// </summary>
	public static class RemoteObjectAccessProtocolCommands
	{
		/// <summary>Answer: UInt16 count, then each ObjectInterface the user may see.</summary>
		public const ushort GET_INTERFACES = 1;

		/// <summary>Object id, method name, parameters; answer: the return value.</summary>
		public const ushort INVOKE_METHOD = 2;

		/// <summary>Object id, event (or variable) name; answer: UInt32 subscription id.</summary>
		public const ushort SUBSCRIBE = 3;

		/// <summary>Object id, UInt32 subscription id.</summary>
		public const ushort UNSUBSCRIBE = 4;

		/// <summary>Message: object id, event name, UInt32 subscription id, parameters.</summary>
		public const ushort EVENT = 5;

		/// <summary>Object id, file name, UInt32 user command; answer: UInt32 stream id.</summary>
		public const ushort UPLOAD_BEGIN = 6;

		/// <summary>UInt32 stream id, Int32 count, bytes.</summary>
		public const ushort UPLOAD_DATA = 7;

		/// <summary>UInt32 stream id; the object receives the file.</summary>
		public const ushort UPLOAD_END = 8;

		/// <summary>UInt32 stream id; the partial file is deleted.</summary>
		public const ushort UPLOAD_CANCEL = 9;
	}
}
