using System;
using System.IO;
using System.Threading;

namespace XPlatformShared.Protocols.KeepAlive
{
	/// <summary>
	/// Protocol 1, the same class at both ends: the client sends a keep-alive request every 30 seconds, so
	/// that the server does not close the session as idle while the client has nothing else to send.
	/// </summary>
	public class KeepAliveProtocol : ProtocolBase
	{
		public const ushort KEEP_ALIVE = 1;

		public const int INTERVAL = 30000;

		private Timer timer;

		protected internal override void OnInitialized()
		{
			timer = new Timer(state => SendKeepAlive(), null, INTERVAL, INTERVAL);
		}

		private async void SendKeepAlive()
		{
			try
			{
				await RequestAsync(KEEP_ALIVE);
			}
			catch (Exception ex)
			{
				Session.Log(Level.Debug, $"Keep-alive failed: {ex.Message}");
			}
		}

		protected internal override void OnRequest(ushort commandId, BinaryReader br, BinaryWriter bw)
		{
			if (commandId != KEEP_ALIVE)
			{
				base.OnRequest(commandId, br, bw);
			}
		}

		protected internal override void OnClosed()
		{
			timer?.Dispose();
		}
	}
}
