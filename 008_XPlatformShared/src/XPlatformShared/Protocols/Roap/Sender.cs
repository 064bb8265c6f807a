namespace XPlatformShared.Protocols.Roap
{
	/// <summary>
	/// The caller of a remote method: the server passes it as a method's first (sender) parameter.
	/// </summary>
	public class Sender
	{
		public SessionBase Session { get; private set; }

		private static int lastCommandId;

		/// <summary>
		/// Numbers the calls the server runs for its clients, so a long call (an import) can be
		/// found again by its number, e.g. to cancel it.
		/// </summary>
		public uint CommandId { get; private set; }

		public Sender(SessionBase session)
		{
			Session = session;
			CommandId = (uint)System.Threading.Interlocked.Increment(ref lastCommandId);
		}

		public override string ToString()
		{
			return $"{Session.UserName}@{Session.Address}";
		}
	}
}
