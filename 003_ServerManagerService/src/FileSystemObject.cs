using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using XPlatformServer;
using XPlatformShared;
using XPlatformWindowsShared.IO;
using XPlatformShared.Protocols;
using Roap = XPlatformShared.Protocols.Roap;
using XPlatformShared.Data;

using ServerManagerLibrary;
using ServerManagerService;
using System.IO;
using System.Text.RegularExpressions;
using ServerManagerWindowsLibrary;

  /// <summary>
  /// Class that contains all methods and properties for directly manipulating file system items.
  /// </summary>
  public class FileSystemObject : ObjectImplementationBase, IFileSystemObject {
    private const string OBJECT_NAME = "File System Object";
    private const string OBJECT_DESC = "Implements file system CRUD.";

    /// <summary>
    /// Limit on how far into the file a sample may read, checked against BaseStream.Position: 1024
    /// * 1024 = 1,048,576 bytes. StreamReader reads ahead into a buffer, so Position counts bytes
    /// buffered, not characters returned, and reading can stop a little before this byte count.
    /// </summary>
    private const int MAX_TEST_LENGTH = 1024 * 1024; // 1MB
    /// <summary>
    /// Longest entry, in characters, that a sample will send: 100 * 1024 = 102,400. A trailing
    /// entry, or an end-of-file piece, of this length or more is dropped.
    /// </summary>
    private const int MAX_LINE_LENGTH = 100 * 1024; // 100K
    /// <summary>
    /// Most entries a test sends. Every delimiting mode stops once entryCount reaches this value.
    /// </summary>
    private const int MAX_ENTRIES = 10;

    /// <summary>
    /// The one and only instance of the class.
    /// </summary>
    public static FileSystemObject Instance;

    /// <summary>
    /// Every live subscription keyed by the client's subscription id. This dictionary is also the
    /// lock object that guards both maps.
    /// </summary>
    private readonly Dictionary<uint, BaseSubscriptionData> subscriptions = new Dictionary<uint,
      BaseSubscriptionData>();
    /// <summary>
    /// The ids each session owns, so UnSubscribe can close all of a session's watchers and
    /// calculators. It must stay in step with subscriptions.
    /// </summary>
    private readonly Dictionary<SessionBase, List<uint>> sessionSubscriptionKeys = new Dictionary<SessionBase, List<uint>>();

    /// <summary>
    /// Class constructor.
    /// </summary>
    public FileSystemObject() : base("FCF630019EFB4B1185504DDB776C3260", OBJECT_NAME, OBJECT_DESC) {
      // Each construction replaces the static instance, so the most recently constructed object is
      // the one other code reaches.
      Instance = this;
    }

    #region Properties

    [ObjectInterface]
    /// <summary>
    /// Read-only property that gets the common application data path.  i.e. F:\ProgramData
    /// </summary>
    public string CommonApplicationDataPath {
      get {
        return XPath.CommonApplicationDataPath;
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Read-only property that gets the full path to the service log file (this) when debugging is
    /// enabled.
    /// </summary>
    public string ServiceLogFileName {
      get {
        return XPath.ServerLogFile;
      }
    }

    #endregion

    #region Methods

    [ObjectInterface]
    /// <summary>
    /// Function to read a file system directory structure.  Note that reading a directory only
    /// returns directories.  Reading files is a separate method.  This greatly reduces the total
    /// number of entries needed for clients, especially browser, to display and work with a file
    /// system.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="hostId">Host primary key.</param>
    /// <param name="path">The system path to get children for.</param>
    /// <returns></returns>
    public FileSystemItemModel[] Read(object sender, uint hostId, string path) {
      // Read always includes files. Use ReadEx to list directories only.
      return this.ReadEx(sender, hostId, path, true);
    }

    [ObjectInterface]
    /// <summary>
    /// Function to read the children of a file system directory.  See comments in Read.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="path"></param>
    /// <param name="showFiles"></param>
    /// <returns></returns>
    public FileSystemItemModel[] ReadEx(object sender, uint hostId, string path, bool showFiles) {
      using (FileSystemService fsService = new FileSystemService(HostsObject.Instance.Get(hostId, true), cts)) {
        return fsService.Read(path, null, showFiles);
      }
    }

    [ObjectInterface]
    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="path"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public FileSystemItemModel[] ReadWithFilter(object sender, uint hostId, string path, string filter, bool showFiles) {
      using (FileSystemService fsService = new FileSystemService(HostsObject.Instance.Get(hostId, true), cts)) {
        return fsService.Read(path, filter, showFiles);
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function to read the logical disks of a host.
    /// </summary>
    /// <param name="sender"></param>
    /// <returns></returns>
    public FileSystemItemModel[] ReadLogicalDisks(object sender, uint hostId) {
      // Messages from the disk service are logged against the calling sender.
      DiskInfoService diskInfoService = new DiskInfoService(
        WmiHelper.GetManagementScope(HostsObject.Instance.Get(hostId, true)),
        true, (Level level, string message) => {
          Log(sender, level, message);
        });

      List<FileSystemItemModel> items_ = new List<FileSystemItemModel>();
      foreach (DiskInfoModel diskInfo in diskInfoService.GetLogicalDisks()) {
        items_.Add(new FileSystemItemModel(diskInfo.Name, FileSystemItemTypes.Drive));
      }

      if (Logger.Instance.LogDebug) {
        Log(sender, Level.DEBUG, "".AppendKvp(Resources.NAME, "ReadLogicalDisks"));
      }

      return items_.ToArray();
    }

    [ObjectInterface]
    /// <summary>
    /// Function to read the temporary directories of a host.  The host must not be an SFTP or FTP
    /// host because SFTP and FTP do NOT allow us to read remote permissions of temp directories.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="hostId">Host primary key.  This host cannot be an SFTP or FTP host, which do
    /// NOT allow us to read remote permissions.</param>
    /// <returns></returns>
    public FileSystemItemModel[] ReadTemporaryDirectories(object sender, uint hostId) {
      HostModel hostModel = HostsObject.Instance.Get(hostId, true);

      // FTP and SFTP hosts are rejected before any WMI scope is built for the host.
      if (hostModel.SftpClientModel.Enabled || hostModel.FtpClientModel.Enabled) {
        throw new NotSupportedException();
      }

      TemporaryFilesService temporaryFilesService = new TemporaryFilesService(hostModel);
      System.Management.ManagementScope managementScope = WmiHelper.GetManagementScope(hostModel);
      return temporaryFilesService.GetTempAccessPaths(managementScope);
    }

    [ObjectInterface]
    /// <summary>
    /// Function that deletes the physical file system item on the host.
    /// </summary>
    /// <param name="sender">The sender</param>
    /// <param name="hostId">Host primary key</param>
    /// <param name="path">The path to delete</param>
    public async Task Delete(object sender, uint hostId, string path) {
      HostModel hostModel = HostsObject.Instance.Get(hostId, true);
      using (FileSystemService fsService = new FileSystemService(hostModel, cts)) {
        await fsService.DeleteAsync(path);
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function that searches a file system for directories or files.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="hostId"></param>
    /// <param name="mask"></param>
    /// <returns></returns>
    public string[] Search(object sender, uint hostId, string mask) {
      return this.SearchEx(sender, hostId, mask, true);
    }

    [ObjectInterface]
    /// <summary>
    /// Function that searches a file system for directories or files.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="hostId"></param>
    /// <param name="mask"></param>
    /// <param name="showFiles"></param>
    /// <returns></returns>
    public string[] SearchEx(object sender, uint hostId, string mask, bool showFiles) {
      return this.SearchEx2(sender, hostId, mask, false, showFiles);
    }

    [ObjectInterface]
    public string[] SearchEx2(object sender, uint hostId, string mask, bool usePreviousDay,
      bool showFiles) {

      using (FileSystemService fsService = new FileSystemService(HostsObject.Instance.Get(hostId, true), cts)) {
        // Only full names are returned to the client.
        return fsService.Search(mask, usePreviousDay, showFiles).Select(i => i.FullName).ToArray();
      }
    }

    [ObjectInterface]
    public Task Test(object sender, uint hostId, string mask,
      EntryPatternModel model) {
      // Test always samples the current day's file.
      return this.TestEx(sender, hostId, mask, false, model);
    }

    [ObjectInterface]
    public async Task TestEx(object sender, uint hostId, string mask,
      bool usePreviousDay, EntryPatternModel model) {

      Roap.Sender roapSender = sender as Roap.Sender;
      HostModel hostModel = HostsObject.Instance.Get(hostId, true);
      string currentLine = null;

      FireCommandProgress(roapSender, XPlatformShared.Level.DEBUG,
        string.Format("{0}  {1}: {2}  {3}: {4}", Resources.MASK_TEST, Resources.HOST, hostModel,
          Resources.MASK, mask), 0);

      // The search always includes files. Only the first match is sampled, and the number of
      // matches is reported next.
      string[] paths = SearchEx2(sender, hostId, mask, usePreviousDay, true);
      if (paths == null || paths.Length == 0) {
        throw new Exception(Resources.MASK_TEST_ERROR_NONE);
      }

      string path = paths[0];

      FireCommandProgress(roapSender, XPlatformShared.Level.DEBUG, Resources.MASK_RESULTS.AppendKvps(
        new Dictionary<string, object>() { { Resources.COUNT, paths.Length },
          { Resources.PATH, path } }), 0);

      // Everything inside this try is reported as a WARN progress message instead of being thrown.
      // Failures in the host lookup or the search above it still reach the caller.
      try {
        using (FileSystemService fsService = new FileSystemService(hostModel, cts)) {

          using (StreamReader reader = await fsService.OpenAsync(path, model.Unicode)) {
            int entryCount = 0;
            // An empty file is rejected before any mode runs, so every mode below can assume there
            // is content.
            if (reader.BaseStream.Length == 0) {
              throw new Exception(Resources.TEXT_LOG_ERROR_EMPTY_FILE);
            }
            if (reader.BaseStream.Length < 0) {
              throw new Exception(Resources.ERROR_FILE_LENGTH_NEGATIVE);
            }
            if (!model.DelimitLines) {
              while (!reader.EndOfStream && reader.BaseStream.Position < MAX_TEST_LENGTH) {
                currentLine = reader.ReadLine();
                if (currentLine == null) {
                  break;
                }
                FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, currentLine, 0);
                if (++entryCount >= MAX_ENTRIES) {
                  break;
                }
              }
            } else {
              // Header and Service split on a line that starts a new entry. The text gathered so
              // far is sent, and the starting line itself opens the next entry when it is appended
              // at the end of the loop.
              switch (model.DelimiterType) {
                case DelimiterTypes.Header:
                case DelimiterTypes.Service:
                  bool firstLine = true;
                  StringBuilder sb = new StringBuilder(4 * 1024);
                  string[] serviceLogEntryPattern = null;

                  if (model.DelimiterType == DelimiterTypes.Service) {
                    // The Service delimiter is a semicolon-separated list and empty pieces are
                    // dropped. For example, "a;;b" gives { "a", "b" }.
                    serviceLogEntryPattern = model.Delimiter.Split(new char[] { ';' },
                      StringSplitOptions.RemoveEmptyEntries);
                  }

                  while (!reader.EndOfStream && reader.BaseStream.Position < MAX_TEST_LENGTH) {
                    currentLine = reader.ReadLine();

                    // The first line always opens the first entry and is never tested as a
                    // delimiter. It is skipped only when it is empty.
                    if (firstLine) {
                      firstLine = false;
                      if (!String.IsNullOrEmpty(currentLine)) {
                        sb.AppendLine(currentLine);
                      }
                      continue;
                    }

                    // The order of these tests matters. An empty delimiter means a blank line
                    // separates entries, and the UseRegEx flag is then ignored. UseRegEx is tested
                    // before Service, so a regex delimiter is never split into the Service list.
                    if (model.Delimiter == string.Empty) {
                      if (currentLine == string.Empty) {
                        FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, sb.ToString(), 0);
                        sb.Length = 0;
                        if (++entryCount >= MAX_ENTRIES) {
                          break;
                        }
                      }
                    } else if (model.UseRegEx) {
                      if (Regex.IsMatch(currentLine, model.Delimiter)) {
                        FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, sb.ToString(), 0);
                        sb.Length = 0;
                        if (++entryCount >= MAX_ENTRIES) {
                          break;
                        }
                      }
                    } else if (model.DelimiterType == DelimiterTypes.Service) {
                      if (EntryPatternModel.IsNewLogEntry(serviceLogEntryPattern, currentLine)) {
                        FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, sb.ToString(), 0);
                        sb.Length = 0;
                        if (++entryCount >= MAX_ENTRIES) {
                          break;
                        }
                      }
                    } else if (currentLine.StartsWith(model.Delimiter)) {
                      FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, sb.ToString(), 0);
                      sb.Length = 0;
                      if (++entryCount >= MAX_ENTRIES) {
                        break;
                      }
                    }
                    // The line that triggered a send is appended after the buffer was cleared, so
                    // it belongs to the next entry. A blank separator line becomes that entry's
                    // first, empty line.
                    sb.AppendLine(currentLine);
                  }

                  // Flushes the last entry. The breaks above come right after the buffer is
                  // cleared, so when MAX_ENTRIES has been reached the buffer is empty and no
                  // eleventh entry is sent.
                  string text = sb.ToString();
                  if (!string.IsNullOrEmpty(text) && (text.Length < MAX_LINE_LENGTH)) {
                    FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, sb.ToString(), 0);
                    sb.Length = 0;
                    entryCount++;
                  }
                  break;
                // EndOfLine closes an entry on the line that matches the end delimiter. That line
                // is appended before the test, so it is the last line of the entry it closes.
                case DelimiterTypes.EndOfLine:
                  string entryText = null;

                  while (!reader.EndOfStream && reader.BaseStream.Position < MAX_TEST_LENGTH) {
                    if (entryCount >= MAX_ENTRIES) {
                      break;
                    }

                    // This compares against the two characters backslash and 'n' as typed in the
                    // model, not a newline character. In that case the file is read one character
                    // at a time and split at each LF.
                    if (model.EndDelimiter == "\\n") {
                      int ch;
                      ch = reader.Read();
                      while (ch != -1) {
                        char ch2 = (char)ch;
                        if (ch2 == '\n') {
                          if (currentLine == null)
                            currentLine = string.Empty;

                          // Strips the CR of a CRLF ending. Trim also removes a CR at the start of
                          // the text.
                          entryText = currentLine.Trim(new char[] { '\r' });
                          FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, entryText, 0);
                          entryCount++;
                          entryText = null;
                          currentLine = null;
                          if (entryCount >= MAX_ENTRIES) {
                            break;
                          }
                          ch = reader.Read();
                        } else {
                          currentLine += ch2;
                          ch = reader.Read();
                        }
                      }
                      // Returns to the outer loop so the stream-end and MAX_ENTRIES checks run
                      // again after the inner loop stops.
                      continue;
                    }

                    currentLine = reader.ReadLine();
                    // Lines of one entry are joined with CRLF.
                    if (entryText == null)
                      entryText = currentLine;
                    else
                      entryText += "\r\n" + currentLine;

                    // An empty end delimiter means a blank line ends the entry, and the blank line
                    // stays in the entry's text.
                    if (model.EndDelimiter == string.Empty) {
                      if (currentLine == string.Empty) {
                        FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, entryText, 0);
                        entryText = null;
                        if (++entryCount >= MAX_ENTRIES) {
                          break;
                        }
                      }
                    } else if (model.UseRegEx) {
                      if (Regex.IsMatch(currentLine, model.EndDelimiter)) {
                        FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, entryText, 0);
                        entryText = null;
                        if (++entryCount >= MAX_ENTRIES) {
                          break;
                        }
                      }
                    } else if (currentLine.EndsWith(model.EndDelimiter)) {
                      FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, entryText, 0);
                      entryText = null;
                      if (++entryCount >= MAX_ENTRIES) {
                        break;
                      }
                    }
                  }

                  // Sends a trailing entry that no end delimiter closed. The MAX_ENTRIES check at
                  // the top of the loop keeps entryCount at or below MAX_ENTRIES before this
                  // point, so the increment can add at most one past that.
                  if (!String.IsNullOrEmpty(entryText) && (entryText.Length < MAX_LINE_LENGTH)) {
                    FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, entryText, 0);
                    entryText = null;
                    entryCount++;
                  }
                  break;
                case DelimiterTypes.EndOfFile:
                  // EndOfFile reads the whole file, so the MAX_TEST_LENGTH limit does not apply
                  // here.
                  string contents = reader.ReadToEnd();
                  if (contents.Length == 0) {
                    throw new Exception(Resources.TEXT_LOG_ERROR_EMPTY_FILE);
                  }
                  // StringSplitOptions.None keeps empty pieces, and they are sent as entries. A
                  // separator array that holds only an empty string makes Split fall back to
                  // white-space separators.
                  string[] lines = contents.Split(new string[] { model.EndDelimiter },
                    StringSplitOptions.None);
                  foreach (string line in lines) {
                    // A piece of MAX_LINE_LENGTH or more is skipped and does not count toward
                    // MAX_ENTRIES.
                    if (line.Length < MAX_LINE_LENGTH) {
                      FireCommandProgress(roapSender, XPlatformShared.Level.INFORMATION, line, 0);
                      if (++entryCount >= MAX_ENTRIES) {
                        break;
                      }
                    }
                  }
                  break;
              }
            }
            // A test that produced no entries ends in a warning through the catch below, not a
            // success message.
            if (entryCount > 0) {
              FireCommandProgress(roapSender, XPlatformShared.Level.SUCCESS,
                Resources.TEXT_LOG_READ.AppendKvp(Resources.COUNT, entryCount), 0);
            } else {
              throw new Exception(Resources.NO_ENTRIES_FOUND);
            }
          }
        }
      } catch (Exception ex) {
        FireCommandProgress(roapSender, XPlatformShared.Level.WARN, ex.Message, 0);
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function to get the first few lines of a text log file.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="hostId"></param>
    /// <param name="mask"></param>
    /// <param name="usePreviousDay"></param>
    /// <param name="count"></param>
    /// <param name="unicode"></param>
    /// <returns></returns>
    public async Task<TableModel> GetTopTextLogEntries(object sender, uint hostId,
      string mask, bool usePreviousDay, int count, bool unicode) {

      Roap.Sender roapSender = sender as Roap.Sender;
      HostModel hostModel = HostsObject.Instance.Get(hostId, true);
      string line = null;
      // The mask is expanded for the requested day and then turned into a UNC path for the host
      // before it is opened.
      string path = CBPath.EscapePath(mask, usePreviousDay);

      path = hostModel.GetUncPathFromGenericPath(path);

      // Two columns: a zero-based line number and the line text.
      TableModel results = new TableModel() { DataTable = new DataTableEx() };
      results.DataTable.AddColumn(Resources.LINE, DataTableDataTypes.INT);
      results.DataTable.AddColumn(Resources.CONTENT, DataTableDataTypes.STRING);

      try {

        using (FileSystemService fsService = new FileSystemService(hostModel, cts)) {
          int i = 0;
          using (StreamReader reader = await fsService.OpenAsync(path, unicode)) {
            if (reader.BaseStream.Length == 0) {
              throw new Exception(Resources.TEXT_LOG_ERROR_EMPTY_FILE);
            }
            if (reader.BaseStream.Length < 0) {
              throw new Exception(Resources.ERROR_FILE_LENGTH_NEGATIVE);
            }
            while (!reader.EndOfStream && reader.BaseStream.Position < MAX_TEST_LENGTH) {
              line = reader.ReadLine();
              if (line == null) {
                break;
              }
              results.DataTable.AddRow(new object[] { i, line });
              i++;
              // The count is checked only after a row is added, so a count of zero or less still
              // returns one row. For example, count 0 gives row 0 only.
              if (i >= count) {
                break;
              }
            }
          }
          // With no rows, the exception is stored on results instead of being thrown. The caller
          // gets an empty table with Exception set.
          if (i == 0) {
            throw new Exception(Resources.NO_ENTRIES_FOUND);
          }
        }
      } catch (Exception ex) {
        Log(roapSender, Level.WARN, ex.Message);
        results.Exception = ex;
      }
      return results;
    }

    /// <summary>
    /// Runs when a client disconnects. It closes every watcher or calculator the session owns and
    /// drops all of its ids from both maps.
    /// </summary>
    public override void UnSubscribe(XPlatformServer.Protocols.RemoteObjectAccessProtocolServer oap) {
      base.UnSubscribe(oap);

      lock (subscriptions) {
        if (sessionSubscriptionKeys.ContainsKey(oap.Session)) {
          foreach (uint key in sessionSubscriptionKeys[oap.Session]) {
            if (subscriptions[key] is TextLogSubscriptionData) {
              TextLogSubscriptionData sd = (TextLogSubscriptionData)subscriptions[key];
              sd.watcher.SignalClose();
            }
            if (subscriptions[key] is DirectorySizeSubscriptionData) {
              DirectorySizeSubscriptionData sd = (DirectorySizeSubscriptionData)subscriptions[key];
              sd.calculator.SignalClose();
            }
            subscriptions.Remove(key);
          }
          sessionSubscriptionKeys.Remove(oap.Session);
        }
      }

    }

    /// <summary>
    /// Function to read a text log file.
    /// </summary>
    /// <param name="sender">The sender object</param>
    /// <param name="subscriptionId">The subscription id</param>
    /// <param name="host">The host name</param>
    /// <param name="log">The log to read</param>
    /// <param name="entryPatternModel">The entry pattern to use</param>
    /// <param name="filterModel">The filter to use</param>
    /// <param name="pageSize">The page size to read in</param>
    /// <param name="tail">Whether to tail the log</param>
    [ObjectInterface]
    public void ReadTail(object sender, uint subscriptionId,
      string host, string log, EntryPatternModel entryPatternModel, FilterModel filterModel,
      int pageSize, bool tail) {

      // The sender must be a Roap.Sender, because this direct cast throws for any other type.
      SessionBase session = ((Roap.Sender)sender).Session;
      // A host name with no stored record gets a new HostModel built from the name. That model is
      // not added to the host list.
      HostModel hostModel = HostsObject.Instance.dat.GetItem(host);
      if (hostModel == null) {
        hostModel = new HostModel(host);
      }

      LogRepositoryLogModel logRepositoryLogModel = new LogRepositoryLogModel(0, LogTypes.FILE_SYSTEM_TEXT, host, log);
      Tuple<TemplateModel, TextLogConsolidationItemModel> tuple = LogRepositoryObject.Instance
        .GetTextLogConsolidationTemplateItemModel(logRepositoryLogModel);

      // A log whose name equals the LogicalFileName of its consolidation template item is refused.
      if ((tuple.Item2 != null) && (string.Compare(tuple.Item2.LogicalFileName, log) == 0)) {
        throw new Exception(Resources.TEMPLATE_TEXT_LOG_MONITOR_TAIL_LOGICAL_NAME_ERROR);
      }

      // The service's own log file always uses the service log entry pattern, replacing whatever
      // pattern the caller passed.
      if (log == XPath.ServerLogFile) {
        entryPatternModel = EntryPatternModel.GetServiceLogFileEntryPatternModel();
      }

      lock (subscriptions) {

        TextLogSubscriptionData subscription;

        // A new id is created and recorded under this session. An existing id is used only if this
        // session owns it; otherwise the call returns without doing anything.
        if (!subscriptions.ContainsKey(subscriptionId)) {
          subscription = new TextLogSubscriptionData();
          subscription.session = session;
          subscriptions.Add(subscriptionId, subscription);
          List<uint> list;
          if (sessionSubscriptionKeys.ContainsKey(session)) {
            list = sessionSubscriptionKeys[session];
          } else {
            list = new List<uint>();
            sessionSubscriptionKeys.Add(session, list);
          }
          if (!list.Contains(subscriptionId)) {
            list.Add(subscriptionId);
          }
        } else if (!TryGetSessionSubscription(sender, subscriptionId, out subscription)) {
          return;
        }

        subscription.host = hostModel;
        subscription.log = log;
        subscription.subscriptionId = subscriptionId;
        Log(Level.INFORMATION, string.Format("{0}  {1}: {2}  {3}: {4}",
          Resources.TEXT_LOG_VIEWER_SUBSCRIBING, Resources.HOST, hostModel,
          Resources.LOG, log));

        // An existing watcher is only restarted. The pattern, filter, page size and tail arguments
        // reach only a newly created watcher.
        if (subscription.watcher != null) {
          subscription.watcher.StartTail();
        } else {
          subscription.watcher = new TextLogWatcher(session,
            hostModel, log, entryPatternModel, filterModel, pageSize, this);
          // The handler is attached before Connect so that entries raised once connecting starts
          // reach subscribers.
          subscription.watcher.OnLogEntryReceived += Watcher_OnLogEntryReceived;
          subscription.watcher.Connect(tail);
        }
      }

    }

    [ObjectInterface]
    /// <summary>
    /// Function to set the filter for the subscription monitoring the file system.
    ///
    /// The Difference between this and GetPagedEntry is we don't have to close and
    /// reopen the file.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="subscriptionId"></param>
    /// <param name="filter"></param>
    public void ReadSetFilter(object sender, uint subscriptionId, FilterModel filter) {

      lock (subscriptions) {
        // A filter with a positive Id is replaced by the stored filter of that Id when one exists.
        // Otherwise the passed filter is used as it is.
        if (filter != null && filter.Id > 0) {
          FilterModel filterModel = FiltersObject.Instance.dat.GetItem(filter.Id);
          if (filterModel != null) {
            filter = filterModel;
          }
        }
        if (TryGetSessionSubscription(sender, subscriptionId, out TextLogSubscriptionData subscription)) {
          subscription.watcher.SetFilter(filter);
          Log(sender, Level.DEBUG, string.Format("Updated filter.  {0}: {1}", Resources.FILTER,
            filter));
        }
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function to cancel client/sub's subscription.
    /// A client/sub can only cancel their own subscription.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="subscriptionId"></param>
    public void ReadCancelTail(object sender, uint subscriptionId) {

      SessionBase session = ((Roap.Sender)sender).Session;

      lock (subscriptions) {
        if (TryGetSessionSubscription(sender, subscriptionId, out TextLogSubscriptionData subscription)) {
          subscription.watcher.SignalClose();
          subscriptions.Remove(subscriptionId);
        }
        // The id is removed only from the caller's own list, so another session's subscription
        // with the same id is untouched.
        if (sessionSubscriptionKeys.ContainsKey(session)) {
          sessionSubscriptionKeys[session].Remove(subscriptionId);
        }
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function to get the page that contains the entry that's being viewed.  Useful for refreshing.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="subscriptionId"></param>
    public void GetPage(object sender, uint subscriptionId, int pageSize) {
      lock (subscriptions) {
        if (TryGetSessionSubscription(sender, subscriptionId, out TextLogSubscriptionData subscription)) {
          subscription.watcher.RePopulate(pageSize);
        }
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function to get the first page of the previously subscribed file.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="subscriptionId"></param>
    /// <param name="pageSize"></param>
    public void GetFirstPage(object sender, uint subscriptionId, int pageSize) {
      lock (subscriptions) {
        if (TryGetSessionSubscription(sender, subscriptionId, out TextLogSubscriptionData subscription)) {
          subscription.watcher.ViewFirstPage(pageSize);
        }
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function to get the previous page of the previously subscribed file.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="subscriptionId"></param>
    /// <param name="pageSize"></param>
    public void GetPreviousPage(object sender, uint subscriptionId, int pageSize) {
      lock (subscriptions) {
        if (TryGetSessionSubscription(sender, subscriptionId, out TextLogSubscriptionData subscription)) {
          subscription.watcher.ViewPreviousPage(pageSize);
        }
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function to load and get the next page of the previously subscribed file.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="subscriptionId"></param>
    /// <param name="pageSize"></param>
    public void GetNextPage(object sender, uint subscriptionId, int pageSize) {
      lock (subscriptions) {
        if (TryGetSessionSubscription(sender, subscriptionId, out TextLogSubscriptionData subscription)) {
          subscription.watcher.ViewNextPage(pageSize);
        }
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function to get the last page of the previously subscribed file.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="subscriptionId"></param>
    /// <param name="pageSize"></param>
    public void GetLastPage(object sender, uint subscriptionId, int pageSize) {
      lock (subscriptions) {
        if (TryGetSessionSubscription(sender, subscriptionId, out TextLogSubscriptionData subscription)) {
          subscription.watcher.ViewLastPage(pageSize);
        }
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Delegate event method that's called when an entry is received.
    /// </summary>
    public event EntryReceivedEventDelegate EntryReceivedEvent;
    /// <summary>
    /// Forwards an entry to every text-log subscription with the same session object, host name and
    /// log. The session is compared by reference.
    /// </summary>
    private void EntryReceived(object session, string host, string log,
      RealTimeTextLogReadResponse readResponse) {

      lock (subscriptions) {
        foreach (BaseSubscriptionData subscription in subscriptions.Values) {
          if (subscription is TextLogSubscriptionData tlsd
            && session == subscription.session
            && subscription.host.Name == host
            && tlsd.log == log) {

            FireEventSubscriptions(nameof(EntryReceivedEvent), subscription.subscriptionId,
              new object[] { readResponse }, subscription.session, false);
          }
        }
      }
    }

    private void Watcher_OnLogEntryReceived(object session, HostModel hostModel, string log,
      RealTimeTextLogReadResponse readResponse) {

      EntryReceived(session, hostModel.Name, log, readResponse);
    }

    [ObjectInterface]
    /// <summary>
    /// Delegate event method that's called when an assignment file link is updated.
    /// </summary>
    public event DatFileLinksUpdatedDelegate DatFileLinksUpdatedEvent;
    /// <summary>
    /// Method called when an assignment file link is updated.
    /// </summary>
    /// <param name="fileType"></param>
    /// <param name="model"></param>
    public void DatFileLinksUpdated(DatFileTypes fileType, AssignmentsModel model) {
      // Raises the local event and also notifies remote subscribers. The file type goes out as a
      // byte in both.
      DatFileLinksUpdatedEvent?.Invoke((byte)fileType, model);
      FireEventSubscriptions(nameof(DatFileLinksUpdatedEvent), new object[] { (byte)fileType, model },
        null, false);
    }

    [ObjectInterface]
    /// <summary>
    /// Function to subscribe to events that monitor the total size (not size on disk) of a directory.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="subscriptionId"></param>
    /// <param name="hostId"></param>
    /// <param name="path"></param>
    public void GetDirectorySize(object sender, uint subscriptionId, uint hostId, string path) {
      SessionBase session = ((Roap.Sender)sender).Session;
      HostModel hostModel = HostsObject.Instance.Get(hostId, true);

      lock (subscriptions) {

        DirectorySizeSubscriptionData subscription;

        if (!subscriptions.ContainsKey(subscriptionId)) {
          subscription = new DirectorySizeSubscriptionData();
          subscription.session = session;
          subscriptions.Add(subscriptionId, subscription);
          List<uint> list;
          if (sessionSubscriptionKeys.ContainsKey(session)) {
            list = sessionSubscriptionKeys[session];
          } else {
            list = new List<uint>();
            sessionSubscriptionKeys.Add(session, list);
          }
          if (!list.Contains(subscriptionId)) {
            list.Add(subscriptionId);
          }
        } else if (!TryGetSessionSubscription(sender, subscriptionId, out subscription)) {
          return;
        }

        subscription.host = hostModel;
        subscription.subscriptionId = subscriptionId;

        Log(Level.INFORMATION, string.Format("{0}  {1}: {2}  {3}: {4}",
          Resources.FILE_SYSTEM_EXPLORER_SUBSCRIBING, Resources.HOST, hostModel,
          Resources.PATH, path));

        // An existing calculator is restarted. The path argument is used only when a calculator is
        // created.
        if (subscription.calculator != null) {
          subscription.calculator.Start();
        } else {
          subscription.calculator = new DirectorySizeCalculator(session, subscriptionId, hostModel,
            path, this);
          subscription.calculator.DirectorySizeEvent += Calculator_OnDirectorySizeEvent;
          subscription.calculator.Start();
        }
      }

    }

    [ObjectInterface]
    /// <summary>
    /// Event that's called back to update clients/subs when a directory size calculation is complete.
    /// </summary>
    public event DirectorySizeDelegate DirectorySizeEvent;
    /// <summary>
    /// Forwards a size result only to the directory-size subscription with this session and id.
    /// </summary>
    private void DirectorySize(object session, uint subscriptionId, FileSystemItemModel model,
      bool isComplete, ulong size, ulong fileCount, ulong directoryCount) {

      lock (subscriptions) {
        foreach (BaseSubscriptionData subscription in subscriptions.Values) {
          if (subscription is DirectorySizeSubscriptionData
            && session == subscription.session
            && subscription.subscriptionId == subscriptionId) {

            FireEventSubscriptions(nameof(DirectorySizeEvent), subscription.subscriptionId,
              new object[] { model, isComplete, size, fileCount, directoryCount },
              subscription.session, false);
          }
        }
      }
    }

    private void Calculator_OnDirectorySizeEvent(object session, uint subscriptionId,
      FileSystemItemModel model, bool isComplete, DirectorySizeResults results) {

      ulong size, fileCount, directoryCount;
      // A missing result is reported to clients as zero size and zero counts.
      if (results == null) {
        size = 0;
        fileCount = 0;
        directoryCount = 0;
      } else {
        size = results.size;
        fileCount = results.fileCount;
        directoryCount = results.directoryCount;
      }
      DirectorySize(session, subscriptionId, model, isComplete, size, fileCount, directoryCount);
    }

    [ObjectInterface]
    /// <summary>
    /// Function to cancel the subscription to receive events from directory size calculations.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="subscriptionId"></param>
    public void ReadCancelDirectorySize(object sender, uint subscriptionId) {

      SessionBase session = ((Roap.Sender)sender).Session;

      lock (subscriptions) {
        if (TryGetSessionSubscription(sender, subscriptionId, out DirectorySizeSubscriptionData subscription)) {
          subscription.calculator.SignalClose();
          subscriptions.Remove(subscriptionId);
        }
        // As in ReadCancelTail, only the caller's own id list is changed.
        if (sessionSubscriptionKeys.ContainsKey(session)) {
          sessionSubscriptionKeys[session].Remove(subscriptionId);
        }
      }
    }

    [ObjectInterface]
    /// <summary>
    /// Function for creating a directory.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="hostId"></param>
    /// <param name="path"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    public async Task<FileSystemItemModel> CreateDirectory(object sender, uint hostId, string path, string name) {
      FileSystemItemModel model;
      HostModel hostModel = HostsObject.Instance.Get(hostId, true);

      using (FileSystemService fsService = new FileSystemService(hostModel, cts)) {
        model = await fsService.CreateDirectory(path, name);
        Log(sender, Level.INFORMATION, Resources.CREATE_DIRECTORY_SUCCESS
          .AppendKvps(new Dictionary<string, object>() { { Resources.PATH, path },
            { Resources.DIRECTORY, name } }));
      }
      return model;
    }
    #endregion

    /// <summary>
    /// Callers must hold the subscriptions lock. A subscription is returned only when its session
    /// is the same object as the sender's session. A sender that is not a Roap.Sender always gets
    /// false.
    /// </summary>
    private bool TryGetSessionSubscription<T>(object sender, uint subscriptionId, out T subscription)
      where T : BaseSubscriptionData {

      subscription = null;
      SessionBase session = (sender as Roap.Sender)?.Session;
      if (session != null && subscriptions.TryGetValue(subscriptionId, out BaseSubscriptionData data)
        && ReferenceEquals(data.session, session)) {
        subscription = (T)data;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Common fields for both kinds of subscription. session identifies the owner and is compared
    /// by reference.
    /// </summary>
    private class BaseSubscriptionData {
      public object session;
      public HostModel host;
      public uint subscriptionId = 0;
    }

    private class TextLogSubscriptionData: BaseSubscriptionData {
      public string log;
      public TextLogWatcher watcher;
    }

    private class DirectorySizeSubscriptionData: BaseSubscriptionData {
      public DirectorySizeCalculator calculator;
    }
  }
