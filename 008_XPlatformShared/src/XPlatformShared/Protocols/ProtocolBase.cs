using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// One end of a protocol of a session (keep-alive, sign-in, remote object access...). The server end
	/// answers requests; the client end sends them and receives messages.
	/// </summary>
	public abstract class ProtocolBase
	{
		public ushort Id { get; private set; }

		public SessionBase Session { get; private set; }

		public ProtocolConfiguration Configuration { get; private set; }

		public virtual void Initialize(SessionBase session, ProtocolConfiguration configuration)
		{
			Session = session;
			Configuration = configuration;
			Id = configuration.Id;
		}

		/// <summary>Answers a request of the other end: read its payload from br, write the answer to bw.</summary>
		protected internal virtual void OnRequest(ushort commandId, BinaryReader br, BinaryWriter bw)
		{
			throw new NotSupportedException($"Protocol {Id} does not support command {commandId}.");
		}

		/// <summary>Handles a message (an event) of the other end.</summary>
		protected internal virtual void OnMessage(ushort commandId, BinaryReader br)
		{
		}

		/// <summary>Called at the client end once the server has started its end.</summary>
		protected internal virtual void OnInitialized()
		{
		}

		/// <summary>Called when the session closes.</summary>
		protected internal virtual void OnClosed()
		{
		}

		protected Task<BinaryReader> RequestAsync(ushort commandId, Action<BinaryWriter> write = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Session.RequestAsync(Id, commandId, write, cancellationToken);
		}

		protected BinaryReader Request(ushort commandId, Action<BinaryWriter> write = null)
		{
			return Session.Request(Id, commandId, write);
		}

		protected void SendMessage(ushort commandId, Action<BinaryWriter> write)
		{
			Session.SendMessage(Id, commandId, write);
		}
	}
}
