/*
 * Passes global status, desktop actions and sound files to remote tray clients. Each Fire method
 * invokes the local handlers of its event first, then sends the event to subscribers through
 * FireEventSubscriptions, limited to one host when a non-empty host is given.
 * OnMonitorStateUpdated reads the global status from ManagerObject and sends it only when state or
 * message differ from the status last sent, which is kept under globalStatusLock.
 */
using System;
using System.IO;
using XPlatformServer;
using XPlatformServer.Protocols;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;
using SM = ServerManagerLibrary;
using ServerManagerService;

public class TrayIconObject : ObjectImplementationBase, SM.ITrayIconObject
{
	private const string OBJECT_NAME = "Tray Icon Object";
	private const string OBJECT_DESC = "";
	public static TrayIconObject Instance;

	public TrayIconObject() : base("44EE155966284D9B98B549122EF4A66C", OBJECT_NAME, OBJECT_DESC) { Instance = this; }
	public override void Initialize(Logger logger) { base.Initialize(logger); }


	#region read

	[ObjectInterface]
	public SM.GlobalStatus GetGlobalStatus(object sender)
	{
		// Passes the caller's sender through to ManagerObject unchanged.
		return ManagerObject.Instance.GetGlobalStatus(sender);
	}
	#endregion


	#region DesktopAction
	[ObjectInterface]
	public event SM.DesktopExActionEventDelegate DesktopActionExEvent;
	[ObjectInterface]
	public event SM.DesktopActionEventDelegate DesktopActionEvent;
	public void FireDesktopActionEvent(SM.DesktopActionModel model, SM.GlobalStatus globalStatus, string host = null)
	{
		if (DesktopActionExEvent != null) { DesktopActionExEvent(model, globalStatus); }

		// A null or empty host sends the event to all subscribers.
		if (!string.IsNullOrEmpty(host))
			FireEventSubscriptions(nameof(DesktopActionExEvent), new object[] { model, globalStatus }, host);
		else
			FireEventSubscriptions(nameof(DesktopActionExEvent), new object[] { model, globalStatus });
	}
	public void FireDesktopActionEvent(SM.GlobalStatus globalStatus, string host = null)
	{
		if (DesktopActionEvent != null) { DesktopActionEvent(globalStatus); }

		if (!string.IsNullOrEmpty(host))
			FireEventSubscriptions(nameof(DesktopActionEvent), new object[] { globalStatus }, host);
		else
			FireEventSubscriptions(nameof(DesktopActionEvent), new object[] { globalStatus });
	}

	private SM.GlobalStatus lastGlobalStatus;
	private readonly object globalStatusLock = new object();

	/// <summary>
	/// Called when a monitor's state changes (MonitorsObject.OnStateUpdated): the global status is sent to the tray icons
	/// when it differs from the one sent last.
	/// </summary>
	public void OnMonitorStateUpdated()
	{
		try
		{
			SM.GlobalStatus globalStatus = GetGlobalStatus(this);
			lock (globalStatusLock)
			{
				// The first call, with no previous status, always sends. For example, a repeated
				// state with a new message is sent again, while an identical state and message are
				// skipped.
				if (lastGlobalStatus != null && lastGlobalStatus.State == globalStatus.State && lastGlobalStatus.Message == globalStatus.Message)
					return;
				// The new status is recorded before sending, so a concurrent call with the same
				// status returns early.
				lastGlobalStatus = globalStatus;
			}
			FireDesktopActionEvent(globalStatus);
		}
		catch (Exception e)
		{
			// Errors are logged and not rethrown, so a failing status read does not reach the
			// monitor code.
			Log(Level.Error, e.Message);
		}
	}
	#endregion


	#region SoundAction
	[ObjectInterface]
	public event SM.SoundActionEventDelegate SoundActionEvent;

	public void FireSoundActionEvent(string fileName, string host = null)
	{
		// A missing file throws before any handler runs. Otherwise the whole file is read into
		// memory and sent as one byte array.
		FileInfo fi = new FileInfo(fileName);
		if (!fi.Exists)
			throw new FileNotFoundException(SM.Resources.ERROR_FILE_NOT_FOUND.AppendKvp(SM.Resources.FILE, fileName));

		byte[] bytes = File.ReadAllBytes(fileName);
		if (SoundActionEvent != null) { SoundActionEvent(bytes); }

		if (!string.IsNullOrEmpty(host))
			FireEventSubscriptions(nameof(SoundActionEvent), new object[] { bytes }, host);
		else
			FireEventSubscriptions(nameof(SoundActionEvent), new object[] { bytes });
	}
	#endregion

	public class ConnectionData
	{
		public XPlatform.Client.BaseClient client;
		public RemoteObjectAccessProtocolClient roap;
		public ObjectInterfaceDefinition oid;
	}
}
