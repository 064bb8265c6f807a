namespace XPlatformShared.Protocols
{
	/// <summary>
	/// Type of a value on the remote-object-access wire; one byte. VOID (0) stands for "no value", and is what a
	/// null parameter or the sender slot sends.
	/// </summary>
	public enum DataTypes : byte
	{
		VOID = 0,
		BOOL = 1,
		BYTE = 2,
		INT16 = 3,
		UINT16 = 4,
		INT = 5,
		UINT = 6,
		INT64 = 7,
		UINT64 = 8,
		STRING = 9,
		DECIMAL = 10,
		DATETIME = 11,
		SERIALIZABLE = 12,
		NULL = 13,
	}
}
