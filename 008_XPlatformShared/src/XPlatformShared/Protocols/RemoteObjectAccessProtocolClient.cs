using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace XPlatformShared.Protocols
{
	/// <summary>
	/// Client end of the remote object access protocol (protocol 16): lists the server's objects, calls their
	/// methods, subscribes to their events and uploads files to them. Event handlers run one after the other,
	/// in the order the events came.
	/// </summary>
	public class RemoteObjectAccessProtocolClient : ProtocolBase
	{
		private const int UPLOAD_BLOCK_SIZE = 64 * 1024;

		private class Subscription
		{
			internal ObjectInterfaceDefinition Oid;
			internal Event Event;
			internal Action<ObjectInterfaceDefinition, Event, object[]> Handler;
		}

		private readonly ConcurrentDictionary<uint, Subscription> subscriptions = new ConcurrentDictionary<uint, Subscription>();

		/// <summary>The objects the signed-in user may see.</summary>
		public ObjectInterfaceDefinition[] GetInterfaceDefinitions()
		{
			CommandInterfacesGet command = new CommandInterfacesGet();
			command.SerializeIn(Request(command.CommandId));
			return command.ReturnValue.Select(i => new ObjectInterfaceDefinition(i)).ToArray();
		}

		/// <summary>
		/// Calls a method of a server object. The first parameter of a method is its sender: pass the caller
		/// (any object); the server puts its own Sender there. Server errors throw with the server's message.
		/// </summary>
		public async Task<object> InvokeMethodAsync(ObjectInterfaceDefinition oid, string name, object[] parameters, TimeSpan? timeout = null, CancellationTokenSource cts = null)
		{
			Method method = oid.GetMethod(name);
			if (method == null)
			{
				throw new MissingMethodException(oid.ObjectInterface.Name, name);
			}

			using (CancellationTokenSource timeoutCts = timeout.HasValue ? new CancellationTokenSource(timeout.Value) : new CancellationTokenSource())
			using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cts?.Token ?? CancellationToken.None))
			{
				BinaryReader br = await RequestAsync(RemoteObjectAccessProtocolCommands.INVOKE_METHOD, bw =>
				{
					bw.WriteString(oid.ObjectInterface.Id);
					bw.WriteString(name);
					bw.Write(method.Parameters, parameters);
				}, linkedCts.Token).ConfigureAwait(false);
				return ReadValue(br);
			}
		}

		public object InvokeMethod(ObjectInterfaceDefinition oid, string name, object[] parameters, TimeSpan? timeout = null)
		{
			return InvokeMethodAsync(oid, name, parameters, timeout).GetAwaiter().GetResult();
		}

		/// <summary>
		/// A return value: its data type, and unless it is VOID or null, whether it is an array and the value.
		/// </summary>
		private static object ReadValue(BinaryReader br)
		{
			DataTypes dataType = (DataTypes)br.ReadByte();
			if (dataType == DataTypes.VOID || br.BaseStream.Position == br.BaseStream.Length)
			{
				return null;
			}
			bool isArray = br.ReadBoolean();
			return br.Read(dataType, isArray);
		}

		/// <summary>
		/// Subscribes to an event (or to the changes of a variable) of a server object; returns the
		/// subscription id.
		/// </summary>
		public async Task<uint> SubscribeAsync(ObjectInterfaceDefinition oid, string eventName, Action<ObjectInterfaceDefinition, Event, object[]> handler)
		{
			Event e = oid.GetEvent(eventName);
			if (e == null)
			{
				Variable variable = oid.GetVariable(eventName);
				if (variable == null)
				{
					throw new MissingMemberException(oid.ObjectInterface.Name, eventName);
				}
				e = new Event(eventName, new Variable[] { variable });
			}

			BinaryReader br = await RequestAsync(RemoteObjectAccessProtocolCommands.SUBSCRIBE, bw =>
			{
				bw.WriteString(oid.ObjectInterface.Id);
				bw.WriteString(eventName);
			}).ConfigureAwait(false);
			uint subscriptionId = br.ReadUInt32();
			subscriptions[subscriptionId] = new Subscription { Oid = oid, Event = e, Handler = handler };
			return subscriptionId;
		}

		public async Task UnSubscribeFromEventAsync(ObjectInterfaceDefinition oid, uint subscriptionId)
		{
			subscriptions.TryRemove(subscriptionId, out Subscription subscription);
			await RequestAsync(RemoteObjectAccessProtocolCommands.UNSUBSCRIBE, bw =>
			{
				bw.WriteString(oid.ObjectInterface.Id);
				bw.Write(subscriptionId);
			}).ConfigureAwait(false);
		}

		protected internal override void OnMessage(ushort commandId, BinaryReader br)
		{
			if (commandId != RemoteObjectAccessProtocolCommands.EVENT)
			{
				return;
			}
			br.ReadString();	// object id
			br.ReadString();	// event name
			uint subscriptionId = br.ReadUInt32();
			if (subscriptions.TryGetValue(subscriptionId, out Subscription subscription))
			{
				object[] parameters = br.Read(subscription.Event.Parameters);
				subscription.Handler(subscription.Oid, subscription.Event, parameters);
			}
		}

		/// <summary>
		/// Uploads a file to a server object, which receives it with the user command (e.g. a template id).
		/// </summary>
		public async Task SendFileAsync(ObjectInterfaceDefinition oid, FileInfo fi, uint userCommand, CancellationTokenSource cts = null)
		{
			CancellationToken token = cts?.Token ?? CancellationToken.None;
			BinaryReader br = await RequestAsync(RemoteObjectAccessProtocolCommands.UPLOAD_BEGIN, bw =>
			{
				bw.WriteString(oid.ObjectInterface.Id);
				bw.WriteString(fi.Name);
				bw.Write(userCommand);
			}, token).ConfigureAwait(false);
			uint streamId = br.ReadUInt32();

			try
			{
				using (FileStream fs = fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					byte[] buffer = new byte[UPLOAD_BLOCK_SIZE];
					int count;
					while ((count = await fs.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
					{
						await RequestAsync(RemoteObjectAccessProtocolCommands.UPLOAD_DATA, bw =>
						{
							bw.Write(streamId);
							bw.Write(count);
							bw.Write(buffer, 0, count);
						}, token).ConfigureAwait(false);
					}
				}
				await RequestAsync(RemoteObjectAccessProtocolCommands.UPLOAD_END, bw => bw.Write(streamId), token).ConfigureAwait(false);
			}
			catch (Exception)
			{
				if (!Session.IsClosed)
				{
					await RequestAsync(RemoteObjectAccessProtocolCommands.UPLOAD_CANCEL, bw => bw.Write(streamId)).ConfigureAwait(false);
				}
				throw;
			}
		}
	}
}
