/*
 * Lists, clears and backs up Windows event logs on local or remote hosts, and builds
 * CBEventLogEntryEx records from several sources. RemoteEventLogManager picks one of two paths for
 * each log: an EventLogSession path for application logs and a WMI Win32_NTEventLogFile path
 * otherwise. Both paths write a .tmp archive beside the log on the target host and reach it
 * through an administrative share built from the host name. They then hand it to CopyBackup, which
 * waits for the file and moves it to the requested backup name. CBEventLogEntryEx fills entry
 * fields from an existing entry, an EventRecord or WMI data, and tolerates missing or unreadable
 * properties.
 */
extern alias eventing;
using EvriVio;
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using eventing::System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Documents;
using XPlatformShared;
using XPlatformShared.IO;
using XPlatformWindowsShared;
using XPlatformWindowsShared.Wmi;

namespace ServerManagerWindowsLibrary
{
	public class RemoteEventLogManager
	{
		/// <summary>
		/// LogFilePath can contain this placeholder; it is replaced with the Windows directory
		/// obtained through the scope before the path is turned into a UNC path.
		/// </summary>
		const string SYSTEMROOT = "%SystemRoot%";
		/// <summary>
		/// The flag only picks the mechanism: an EventLogSession listing that is filtered and
		/// sorted, or a WMI query built from the host's name, user name, password and domain.
		/// </summary>
		public static List<string> Discover(HostModel hostModel, bool useEventLogSession)
		{
			if(useEventLogSession)
			{
				return Discover(GetEventLogSession(hostModel));
			}
			return Discover(WmiUtil.GetManagementScope(hostModel.Name, hostModel.UserName, hostModel.Pswd, hostModel.Domain, null));
		}
		/// <summary>
		/// A null model yields a session for the local machine. Without LogonAs, a local name or
		/// address also gets the local session, and any other name gets a remote session under the
		/// current identity. With LogonAs, the domain, user name and secure password are passed
		/// with default authentication.
		/// </summary>
		public static EventLogSession GetEventLogSession(HostModel hostModel = null)
		{
			if(hostModel == null)
			{
				return new EventLogSession();
			}
			if(hostModel.LogonAs == false)
			{
				if (NetworkUtil.IsHostNameOrIpLocal(hostModel.Name))
				{
					return new EventLogSession();
				}
				return new EventLogSession(hostModel.Name);
			}
			return new EventLogSession(hostModel.Name,
										hostModel.Domain,
										hostModel.UserName,
										hostModel.SecurePswd,
										SessionAuthentication.Default);
		}
		/// <summary>
		/// Collects the LogfileName of every Win32_NTEventlogFile instance in the scope, in the
		/// order WMI returns them. Each result object is disposed after its name is read.
		/// </summary>
		static List<string> Discover(ManagementScope scope)
		{
			var query = new SelectQuery("Select LogfileName from Win32_NTEventlogFile");
			using (var searcher = new ManagementObjectSearcher(scope, query))
			{
				var list = new List<string>();
				foreach (var mo in searcher.Get())
				{
					using (var m = (ManagementObject)mo)
					{
						list.Add((string)m["LogfileName"]);
					}
				}
				return list;
			}
		}
		/// <summary>
		/// Keeps only logs whose configuration names an owning provider. A log whose configuration
		/// cannot be opened is skipped rather than failing the whole listing, and the result is
		/// sorted by name.
		/// </summary>
		static List<string> Discover(EventLogSession session)
		{
			var list = new List<string>();
			foreach (var n in session.GetLogNames())
			{
				try
				{
					var logConfiguration = new EventLogConfiguration(n, session);
					if(string.IsNullOrEmpty(logConfiguration.OwningProviderName) == false)
					{
						list.Add(n);
					}
				}
				catch (Exception)
				{
					continue;
				}
			}
			return list.OrderBy(i => i).ToList();
		}

		// => ManagementScope could be null
		public static string Clear(ManagementScope scope, HostModel hostModel, EventLogBaseItemModel itemModel, string backUpFileName, IBaseLogger logger)
		{
			// The returned string is null when the log was only cleared; otherwise it is the
			// backup name with the log file's extension appended.
			if(itemModel.IsApplicationLog)
			{
				// => Application
				return ClearViaEventLogSession(scope, hostModel, itemModel.Name, backUpFileName, logger);
			}
			else
			{
				//=> System, Security
				return ClearViaWmi(scope, hostModel, itemModel.Name, backUpFileName, logger);
			}
		}
		/// <summary>
		/// Everything runs inside an Impersonation created from hostModel, which is disposed on
		/// return or on an exception. With no backup name the log is only cleared and null is
		/// returned.
		/// </summary>
		public static string ClearViaEventLogSession(ManagementScope scope, HostModel hostModel, string log, string backUpFileName, IBaseLogger logger)
		{
			using (new Impersonation(hostModel, logger))
			{
				var eventLogSession = GetEventLogSession(hostModel);
				if (string.IsNullOrEmpty(backUpFileName))
				{
					eventLogSession.ClearLog(log);
					return null;
				}
				else
				{
					var eventLogConfiguration = new EventLogConfiguration(log, eventLogSession);
					var fullPath = eventLogConfiguration.LogFilePath;
					// Example: %SystemRoot%\System32\Winevt\Logs\Application.evtx becomes
					// C:\Windows\System32\Winevt\Logs\Application.evtx when the Windows directory
					// reported for the scope is C:\Windows.
					if (fullPath.Contains(SYSTEMROOT))
					{
						fullPath = fullPath.Replace(SYSTEMROOT, OperatingSystemHelper.GetWindowsDirectory(scope));
					}

					var fi = new FileInfo(fullPath);
					// FileInfo.Extension includes the dot, so a backup name D:\Bk\app becomes
					// D:\Bk\app.evtx.
					backUpFileName += fi.Extension;

					//// => \\host\C$\Windows\System32\Winevt\Logs\System.evtx
					var tmpUncPath = $"\\\\{hostModel.Name}\\{fullPath.Replace(':', '$')}" + ".tmp";
					var f = new FileInfo(tmpUncPath);
					// A leftover .tmp from an earlier run is removed first; otherwise CopyBackup
					// would find it at once and move the stale archive instead of the new one.
					if (f.Exists)
					{
						f.Delete();
					}
	
					var tmp = fullPath + ".tmp";
					// ClearLog archives to tmp, a path as seen on the target host, while
					// tmpUncPath reaches the same file from this machine for the copy.
					eventLogSession.ClearLog(log, tmp);

					CopyBackup(backUpFileName, tmpUncPath);

					return backUpFileName;
				}
			}
		}
		public static string ClearViaWmi(ManagementScope scope, HostModel hostModel, string log, string backUpFileName, IBaseLogger logger)
		{
			using (new Impersonation(hostModel, logger))
			{
				// The log name goes through WmiUtil.Escape before it is placed inside the quoted
				// WQL literal. Only the first matching instance is used, and no match raises
				// KeyNotFoundException.
				var query = new SelectQuery("Select * from Win32_NTEventLogFile Where LogFileName = '" + WmiUtil.Escape(log) + "'");
				using (var searcher = new ManagementObjectSearcher(scope, query)) 
				{
					using (var enumerator = searcher.Get().GetEnumerator())
					{
						if (enumerator.MoveNext() == false)
						{
							throw new KeyNotFoundException(Resources.EVT_EVENT_LOG_NOT_FOUND);
						}
						using (var m = (ManagementObject)enumerator.Current)
						{
							using (var inParams = m.GetMethodParameters("ClearEventlog"))
							{
								uint returnValue;
								if (string.IsNullOrEmpty(backUpFileName))
								{
									// ReturnValue is read as a uint; a non-zero code becomes an
									// exception whose text includes the code and the message
									// PInvokeUtil derives from it.
									returnValue =
										(uint)
										m.InvokeMethod("ClearEventLog", inParams, null)
											.Properties["ReturnValue"].Value;
									if (returnValue != 0)
									{
										// => Zero means success
										var message = PInvokeUtil.GetMessageWithException((int)returnValue);
										throw new Exception(
											string.Format("{0}  {1}: {2}  {3}: {4}", Resources.EVT_CLEAR_ERROR, Resources.ERROR, returnValue, Resources.MESSAGE, message));
									}
									return null;
								}
								else
								{
									// The WMI Extension property has no leading dot, unlike
									// FileInfo.Extension, so one is added here: app plus evtx
									// gives app.evtx.
									backUpFileName = backUpFileName + "." + (string)m["Extension"];

									var fullname = (string) m["Name"];
									//// => \\host\C$\Windows\System32\Winevt\Logs\System.evtx
									var tmpUncPath = $"\\\\{hostModel.Name}\\{fullname.Replace(':', '$')}" + ".tmp";
									var f = new FileInfo(tmpUncPath);
									if (f.Exists)
									{
										f.Delete();
									}

									// Local Absolute Path
									var tmp = (string)m["Name"] + ".tmp";
									// tmp is the log's own path plus .tmp, so the archive lands
									// beside the log on the target host and is the same file
									// tmpUncPath points to.
									inParams["ArchiveFileName"] = tmp;
									returnValue =
										(uint)
										m.InvokeMethod("ClearEventLog", inParams, null)
											.Properties["ReturnValue"].Value;
									if (returnValue != 0)
									{
										// => Zero means success
										var message = PInvokeUtil.GetMessageWithException((int)returnValue);
										throw new Exception(
											string.Format("{0}  {1}: {2}  {3}: {4}", Resources.EVT_BACKUP_ERROR, Resources.ERROR, returnValue, Resources.MESSAGE, message));
									}
									// Reached only after a zero return code, so a failed clear
									// never attempts to move a backup.
									CopyBackup(backUpFileName, tmpUncPath);
								}
							}
						}
					}
				}
				// Reached only on the backup branch, because the clear-only branch has already
				// returned null.
				return backUpFileName;
			}
		}

		// => ManagementScope could be null
		public static string BackUp(ManagementScope scope, HostModel hostModel, EventLogBackupItemModel itemModel, string backUpFileName, ISenderLogger logger)
		{
			if (itemModel.IsApplicationLog)
			{
				// => Application
				return BackUpViaEventLogSession(scope, hostModel, itemModel.Name, backUpFileName, logger);
			}
			else
			{
				//=> System, Security
				return BackUpViaWmi(scope, hostModel, itemModel.Name, backUpFileName, logger);
			}
		}
		/// <summary>
		/// Follows the same steps as the backup branch of ClearViaEventLogSession, but
		/// ExportLogAndMessages writes the archive without clearing the log.
		/// </summary>
		public static string BackUpViaEventLogSession(ManagementScope scope, HostModel hostModel, string log, string backUpFileName, ISenderLogger logger)
		{
			using (new Impersonation(hostModel, logger))
			{
				var session = GetEventLogSession(hostModel);
				var eventLogConfiguration = new EventLogConfiguration(log, session);
				var fullPath = eventLogConfiguration.LogFilePath;
				if (fullPath.Contains(SYSTEMROOT))
				{
					fullPath = fullPath.Replace(SYSTEMROOT, OperatingSystemHelper.GetWindowsDirectory(scope));
				}

				var fi = new FileInfo(fullPath);
				backUpFileName += fi.Extension;

				//// => \\host\C$\Windows\System32\Winevt\Logs\System.evtx
				var tmpUncPath = $"\\\\{hostModel.Name}\\{fullPath.Replace(':', '$')}" + ".tmp";
				var f = new FileInfo(tmpUncPath);
				if (f.Exists)
				{
					f.Delete();
				}

				var tmp = fullPath + ".tmp";
				session.ExportLogAndMessages(log, PathType.LogName, null, tmp);

				CopyBackup(backUpFileName, tmpUncPath);

				return backUpFileName;
			}
		}
		/// <summary>
		/// WMI counterpart of BackUpViaEventLogSession: it locates the log by name, runs
		/// BackupEventLog to a .tmp beside the log on the target, checks the return code and moves
		/// the archive with CopyBackup. The log itself is not cleared.
		/// </summary>
		public static string BackUpViaWmi(ManagementScope scope, HostModel hostModel, string log, string backUpFileName, ISenderLogger logger)
		{
			using (new Impersonation(hostModel, logger))
			{
				var query = new SelectQuery("Select * from Win32_NTEventLogFile Where LogFileName = '" + WmiUtil.Escape(log) + "'");
				using (var searcher = new ManagementObjectSearcher(scope, query))
				{
					using (var enumerator = searcher.Get().GetEnumerator())
					{
						if (enumerator.MoveNext() == false)
						{
							throw new KeyNotFoundException(Resources.EVT_EVENT_LOG_NOT_FOUND);
						}
						using (var m = (ManagementObject)enumerator.Current)
						{
							// The extension is appended before any file work, so the returned name
							// matches the file that CopyBackup creates.
							backUpFileName = backUpFileName + "." + (string)m["Extension"];

							var fullname = (string)m["Name"];
							//// => \\host\C$\Windows\System32\Winevt\Logs\System.evtx
							var tmpUncPath = $"\\\\{hostModel.Name}\\{fullname.Replace(':', '$')}" + ".tmp";
							var f = new FileInfo(tmpUncPath);
							if (f.Exists)
							{
								f.Delete();
							}
	
							using (var inParams = m.GetMethodParameters("BackupEventLog"))
							{
								// Local Absolute Path
								var tmp = (string)m["Name"] + ".tmp";
								inParams["ArchiveFileName"] = tmp;
								var returnValue =
									(uint)
									m.InvokeMethod("BackupEventLog", inParams, null)
										.Properties["ReturnValue"].Value;
								if (returnValue != 0)
								{
									// => Zero means success
									var message = PInvokeUtil.GetMessageWithException((int) returnValue);
									throw new Exception(
										string.Format("{0}  {1}: {2}  {3}: {4}", Resources.EVT_BACKUP_ERROR, Resources.ERROR, returnValue, Resources.MESSAGE, message));
								}
								CopyBackup(backUpFileName, tmpUncPath);
							}
						}
					}
				}
				return backUpFileName;
			}
		}
		/// <summary>
		/// Deletes any existing file at backUpFileName, polls once per second for the archive at
		/// tmpUncPath, creates the target directory when it is missing, and moves the archive there
		/// with XFile.Move.
		/// </summary>
		static void CopyBackup(string backUpFileName, string tmpUncPath)
		{
			XPlatformShared.IO.XFile.Delete(backUpFileName);

			// => wait a maximum of 30 seconds for the file
			var wait = 0;
			while (File.Exists(tmpUncPath) == false)
			{
				// wait counts completed sleeps. A file that appears after 3 sleeps costs about 3
				// seconds; if it is still absent after 30 sleeps, the next check throws
				// FileNotFoundException naming the UNC path.
				if (wait == 30)
				{
					throw new FileNotFoundException(Resources.ERROR_FILE_NOT_FOUND + "  " + Resources.FILE + ": " + tmpUncPath);
				}
				Thread.Sleep(1000);
				wait++;
			}

			// => Create Directory if Not
			var f = new FileInfo(backUpFileName);
			if(f.Directory.Exists == false)
			{
				f.Directory.Create();
			}

			XFile.Move(tmpUncPath, backUpFileName, false);
		}
	}
	/// <summary>
	/// String fields read from WMI are appended to whatever the base state already holds. Most
	/// property reads are guarded, so a bad property leaves a default value instead of aborting
	/// construction.
	/// </summary>
	public class CBEventLogEntryEx : CBEventLogEntry
	{
		/// <summary>
		/// Fallback record number shared by every instance. It advances only when an EventRecord
		/// has no RecordId, so the first such record gets 1.
		/// </summary>
		private static uint _recordNumber;

		public CBEventLogEntryEx()
		{
		}

		/// <summary>
		/// Copies each field of e as it is and stores Date as ticks; id sets Id, and RecordNumber
		/// is not copied.
		/// </summary>
		public CBEventLogEntryEx(int id, IEventLogEntry e)
		{
			Id = id;
			this.log = e.Log;
			Host = e.Host;
			Level = e.Level;
			Source = e.Source;
			Category = e.Category;
			EventIdentifier = e.EventIdentifier;
			message = e.Message;
			User = e.User;
			Data = e.Data;
			CategoryId = e.CategoryId;
			InsertionStrings = e.InsertionStrings;
			TimeGenerated = e.Date.Ticks;
			Flag = e.Flag;
			Notes = e.Notes;
		}
		public CBEventLogEntryEx(int id, string auxiliary, IEventLogEntry e)
			: this(id, e)
		{
			this.auxiliary = auxiliary;
		}
		/// <summary>
		/// categories and users are caller-owned caches keyed by task id and SID string. A miss is
		/// resolved once and added, so reusing the dictionaries across records avoids repeated
		/// lookups. Null dictionaries mean each record resolves its own values.
		/// </summary>
		public CBEventLogEntryEx(EventRecord e, Dictionary<int, string> categories = null, Dictionary<string, string> users = null)
			: base(e.LogName, false)
		{
			RecordNumber = e.RecordId.HasValue ? (uint)e.RecordId.Value : ++_recordNumber;
			Host = e.MachineName;
			// A record without TimeCreated gets 0 ticks rather than the current time.
			timeGenerated = e.TimeCreated?.Ticks ?? 0;
			Source = e.ProviderName;
			EventIdentifier = (uint) e.Id;
			CategoryId = (ushort) (e.Task ?? 0);
			// The log name is compared with I18NResources.EVENT_LOG_SECURITY, ignoring case, to
			// choose the security-specific level mapping.
			if (string.Compare(this.Log, I18NResources.EVENT_LOG_SECURITY, true) == 0)
			{
				Level = e.GetSecurityEventLogEntryType();
			}
			else
			{
				Level = e.GetEventLogEntryType();
			}
			if (categories == null)
			{
				Category = e.GetTaskDisplayName();
			}
			else
			{
				if (categories.ContainsKey((int) CategoryId))
				{
					Category = categories[(int) CategoryId];
				}
				else
				{
					Category = e.GetTaskDisplayName();
					categories.Add((int) CategoryId, Category);
				}
			}
			// Failures in description formatting or user lookup are swallowed; message and User
			// then keep their earlier values.
			try
			{
				SetMessage(e.FormatDescription());
			}
			catch (Exception)
			{
			}
			try
			{
				if (e.UserId != null)
				{
					if (users == null)
					{
						User = UserSidHelper.GetUserSidStr(Host, e.UserId.Value);
					}
					else
					{
						var sid = e.UserId.Value;
						if (users.ContainsKey(sid))
						{
							User = users[sid];
						}
						else
						{
							User = UserSidHelper.GetUserSidStr(Host, e.UserId.Value);
							users.Add(sid, User);
						}
					}
				}
				else
				{
					User = string.Empty;
				}
			}
			catch (Exception)
			{
			}
			// When there is no formatted message, the raw properties are kept. The string forms of
			// leading values become InsertionStrings, and the first byte array becomes Data and
			// ends the scan. Example: properties "x", 7 and a byte array give InsertionStrings
			// {"x","7"} with Data set, while a byte array first gives an empty InsertionStrings.
			// Any exception, such as a null value, also yields an empty array.
			if (string.IsNullOrEmpty(message))
			{
				try
				{
					List<string> list = null;
					foreach (EventProperty p in e.Properties)
					{
						var ba = p.Value as byte[];
						if (ba != null)
						{
							Data = ba;
							break;
						}
						if (list == null)
						{
							list = new List<string>();
						}
						list.Add(p.Value.ToString());
					}
					if (list != null)
					{
						InsertionStrings = list.ToArray();
					}
					else
					{
						InsertionStrings = new string[0];
					}
				}
				catch (Exception)
				{
					InsertionStrings = new string[0];
				}
			}
		}

		/// <summary>
		/// Each property is read in its own try block, so a missing or mistyped value affects only
		/// that field.
		/// </summary>
		public CBEventLogEntryEx(string log, ManagementObject mo, bool isSecurityLog) : base(log, false)
		{
			try
			{
				RecordNumber = (uint)mo["RecordNumber"];
			}
			catch (Exception)
			{
			}
			try
			{
				Host += mo["ComputerName"]?.ToString();
			}
			catch (Exception)
			{

			}
			try
			{
				// EventType codes 1 to 5 map to Error, Warning, Information, SuccessfulAudit and
				// FailureAudit; any other value or a failed read yields Information.
				switch ((byte)mo["EventType"])
				{
					case 1:
						Level = EventLogEntryType.Error;
						break;
					case 2:
						Level = EventLogEntryType.Warning;
						break;
					case 3:
						Level = EventLogEntryType.Information;
						break;
					case 4:
						Level = EventLogEntryType.SuccessfulAudit;
						break;
					case 5:
						Level = EventLogEntryType.FailureAudit;
						break;
					default:
						Level = EventLogEntryType.Information;
						break;
				}

			}
			catch (Exception)
			{
				Level = EventLogEntryType.Information;
			}
			try
			{
				// TimeGenerated is in WMI DMTF datetime form; if it cannot be read or parsed, the
				// current local time is used.
				timeGenerated = ManagementDateTimeConverter.ToDateTime((string)mo["TimeGenerated"]).Ticks;
			}
			catch (Exception)
			{
				timeGenerated = DateTime.Now.Ticks;
			}
			try
			{
				Source += mo["SourceName"]?.ToString();
			}
			catch (Exception)
			{
				Source = string.Empty;
			}
			try
			{
				Category += mo["CategoryString"]?.ToString();
			}
			catch (Exception)
			{
				Category = string.Empty;
			}
			try
			{
				CategoryId = (ushort)mo["Category"];
			}
			catch (Exception)
			{
				CategoryId = 0;
			}
			try
			{
				EventIdentifier = (uint)mo["EventIdentifier"];
			}
			catch (Exception)
			{
				EventIdentifier = 0;
			}
			try
			{
				User += mo["User"]?.ToString();
			}
			catch (Exception)
			{
				User = string.Empty;
			}
			try
			{
				message += mo["Message"]?.ToString();
			}
			catch (Exception)
			{
				message = string.Empty;
			}
			// For security logs, messages with the listed event identifiers are shortened. An
			// integer argument cuts at the position IndexOfCRLF gives for that count, and a string
			// argument cuts before the last occurrence of that SecurityFooters text. Other
			// identifiers keep the full message.
			if (isSecurityLog)
			{
				switch (EventIdentifier)
				{
					case 4616:
						message = TruncateMessage(message, 14);
						break;
					case 4624:
						message = TruncateMessage(message, 41);
						break;
					case 4625:
						message = TruncateMessage(message, 35);
						break;
					case 4627:
						message = TruncateMessage(message, SecurityFooters.THE_SUBJECT);
						break;
					case 4634:
						message = TruncateMessage(message, 9);
						break;
					case 4648:
						message = TruncateMessage(message, 25);
						break;
					case 4688:
						message = TruncateMessage(message, SecurityFooters.TOKEN_ELEVATION_TYPE);
						break;
					case 4768:
						message = TruncateMessage(message, 25);
						break;
					case 4769:
						message = TruncateMessage(message, 20);
						break;
					case 4770:
						message = TruncateMessage(message, 17);
						break;
					case 4771:
						message = TruncateMessage(message, 22);
						break;
					case 4778:
						message = TruncateMessage(message, 13);
						break;
					case 4779:
						message = TruncateMessage(message, 13);
						break;
				}
			}
			// A null or unreadable array property becomes an empty array, so this constructor
			// always leaves InsertionStrings and Data non-null.
			try
			{
				InsertionStrings = (string[])mo["InsertionStrings"];
				if(InsertionStrings == null)
				{
					InsertionStrings = new string[0];
				}
			}
			catch (Exception)
			{
				InsertionStrings = new string[0];
			}
			try
			{
				Data = (byte[])mo["Data"];
				if (Data == null)
				{
					Data = new byte[0];
				}
			}
			catch (Exception)
			{
				Data = new byte[0];
			}

		}
		/// <summary>
		/// Builds an entry from a WMI event notification by unwrapping its TargetInstance object.
		/// It also reads Logfile and otherwise fills the same fields as the ManagementObject
		/// constructor, but applies no security message truncation.
		/// </summary>
		public CBEventLogEntryEx(ManagementBaseObject mbo)
		{
			mbo = mbo.Properties["TargetInstance"].Value as ManagementBaseObject;
			var properties = mbo.Properties;
			try
			{
				log = (string)properties["Logfile"].Value;
			}

			catch (Exception)
			{
			}
			try
			{
				RecordNumber = (uint)properties["RecordNumber"].Value;
			}
			catch (Exception)
			{
			}
			try
			{
				Host += properties["ComputerName"].Value?.ToString();
			}
			catch (Exception)
			{

			}
			try
			{
				switch ((byte)properties["EventType"].Value)
				{
					case 1:
						Level = EventLogEntryType.Error;
						break;
					case 2:
						Level = EventLogEntryType.Warning;
						break;
					case 3:
						Level = EventLogEntryType.Information;
						break;
					case 4:
						Level = EventLogEntryType.SuccessfulAudit;
						break;
					case 5:
						Level = EventLogEntryType.FailureAudit;
						break;
					default:
						Level = EventLogEntryType.Information;
						break;
				}

			}
			catch (Exception)
			{
				Level = EventLogEntryType.Information;
			}
			try
			{
				timeGenerated = ManagementDateTimeConverter.ToDateTime((string)properties["TimeGenerated"].Value).Ticks;
			}
			catch (Exception)
			{
				timeGenerated = DateTime.Now.Ticks;
			}
			try
			{
				Source += properties["SourceName"].Value?.ToString();
			}
			catch (Exception)
			{
				Source = string.Empty;
			}
			try
			{
				Category += properties["CategoryString"].Value?.ToString();
			}
			catch (Exception)
			{
				Category = string.Empty;
			}
			try
			{
				CategoryId = (ushort)properties["Category"].Value;
			}
			catch (Exception)
			{
				CategoryId = 0;
			}
			try
			{
				EventIdentifier = (uint) properties["EventIdentifier"].Value;
			}
			catch (Exception)
			{
				EventIdentifier = 0;
			}
			try
			{
				User += properties["User"].Value?.ToString();
			}
			catch (Exception)
			{
				User = string.Empty;
			}
			try
			{
				message += properties["Message"].Value?.ToString();
			}
			catch (Exception)
			{
				message = string.Empty;
			}
			try
			{
				InsertionStrings = (string[])properties["InsertionStrings"].Value;
				if (InsertionStrings == null)
				{
					InsertionStrings = new string[0];
				}
			}
			catch (Exception)
			{
				InsertionStrings = new string[0];
			}
			try
			{
				Data = (byte[])properties["Data"].Value;
				if (Data == null)
				{
					Data = new byte[0];
				}
			}
			catch (Exception)
			{
				Data = new byte[0];
			}
		}

		/// <summary>
		/// Returns message up to the index IndexOfCRLF reports for crlfCount; -1 leaves the message
		/// whole.
		/// </summary>
		private string TruncateMessage(string message, int crlfCount)
		{
			var index = IndexOfCRLF(message, crlfCount);
			return index > -1 ? message.Substring(0, index) : message;
		}
		/// <summary>
		/// Cuts at the last occurrence of footer; a footer found at position 0 or not found leaves
		/// the message unchanged.
		/// </summary>
		private string TruncateMessage(string message, string footer)
		{
			var index = message.LastIndexOf(footer);
			if(index > 0)
			{
				message = message.Substring(0, index);
			}
			return message;
		}
	}
}
