namespace XPlatformShared.Protocols.Roap
{
	/// <summary>
	/// The caller of a remote method: the server passes it as a method's first (sender) parameter.
	/// </summary>
	public class Sender
	{
		public SessionBase Session { get; private set; }

		public Sender(SessionBase session)
		{
			Session = session;
		}

		public override string ToString()
		{
			return $"{Session.UserName}@{Session.Address}";
		}
	}
}
