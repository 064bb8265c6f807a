/*
 * Holds static delegate fields through which library code reaches the user interface without
 * holding a reference to it: a program assigns each field, and library code invokes it. The fields
 * declared with an initializer start as lambdas that do nothing or return false, so they can be
 * called at any time. The fields in the MainControl and ExplorerView regions start null. Clear
 * returns only the MainControl ones to null, so each of those must be checked before a call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Hooks a user interface sets at start so that library code can show messages in it. Each
    /// takes an object (an Exception or a message string); until a program sets one, calling it
    /// does nothing.
    /// </summary>
    public static class Commands
    {
        public static Action<object> DisplayException = value => { };

        public static Action<object> DisplayInformation = value => { };

        #region Console (005): set by MainWindow

        /// <summary>
        /// With no handler assigned, the default returns false, so code that asks before acting
        /// treats an unanswered question as a refusal.
        /// </summary>
        public static Func<object, bool> AskQuestion = value => false;

        /// <summary>
        /// Has the same default as AskQuestion. The dictionary is passed to the handler along with
        /// the message, and the default ignores both.
        /// </summary>
        public static Func<string, Dictionary<string, object>, bool> AskQuestionWithKvps = (message, kvps) => false;

        public static Action<object> DisplayWarning = value => { };

        public static Action<object> DisplaySuccess = value => { };

        /// <summary>
        /// Takes a message, then a single key and its value. DisplaySuccessWithKvps below takes a
        /// whole dictionary instead.
        /// </summary>
        public static Action<string, string, object> DisplaySuccessWithKvp = (message, key, value) => { };

        public static Action<string, Dictionary<string, object>> DisplaySuccessWithKvps = (message, kvps) => { };

        public static Action<object> OnLocalSettingsUpdated = value => { };

        /// <summary>
        /// Unlike the other defaults, this one does real work: it returns a new ExplorerViewModel
        /// on each call, so a caller gets a usable model even when no program has replaced the
        /// factory.
        /// </summary>
        public static Func<ExplorerViewModel> CreateExplorerViewModel = () => new ExplorerViewModel();

        public static Action<object> Login = value => { };

        public static Action<object> SetFocusToDocumentView = value => { };

        #endregion

        #region Console (005): set by MainControl when it loads, cleared when it unloads

        /// <summary>
        /// From here down to Clear, every field starts null. Invoking one before MainControl has
        /// set it, or after Clear, throws NullReferenceException unless the caller uses ?.Invoke or
        /// checks first.
        /// </summary>
        public static Action<object> CloseDetail;

        public static Func<string> GetApplicationPath;

        public static Func<object, string[]> GetEvtFilenames;

        public static Func<object, string> GetEvtHost;

        public static Action<string> ShowInExplorer;

        public static Func<string> GetEvtxBackupPath;

        public static Func<object, bool> IsServiceRunning;

        public static Action<object> BrowseActiveDirectory;

        public static Action<object> BrowseNetwork;

        /// <summary>
        /// Hands the caller back a HostViewModel, where the Configure hooks below return nothing.
        /// </summary>
        public static Func<object, HostViewModel> CreateHostEx;

        public static Func<object, TreeNodeViewModel> DisplayObjectModelProperties;

        public static Action<object> DisplayObjectModelDocProperties;

        public static Action<object> ConfigureHost;

        public static Action<object> ConfigureTemplate;

        public static Action<object> ConfigureReport;

        public static Action<object> ConfigureFilter;

        public static Action<object> ConfigureAction;

        public static Action<object> ConfigureSchedule;

        public static Action<object> ConfigureKeyValue;

        public static Action<object> ConfigureDataProvider;

        public static Action<object> ConfigureDirectoryService;

        public static Action<object> ConfigureAutoConfig;

        public static Action<object> NewObject;

        public static Action<object> NewGroup;

        public static Action<object> Open;

        public static Action<object> Copy;

        public static Action<object> AssignObjectsToGroup;

        public static Func<object, List<TemplateViewModel>> AssignRetentionToConsolidation;

        public static Func<object, List<string>> SelectEvtxFiles;

        public static Func<object, FilterViewModel> FilterSelectedEntries;

        /// <summary>
        /// These five hooks return Task, so a caller can await the handler's work instead of
        /// returning before it finishes.
        /// </summary>
        public static Func<object, Task> AssignHostsToTemplate;

        public static Func<object, Task> AssignTemplatesToHost;

        public static Func<object, Task> AssignHostsToReport;

        public static Func<object, Task> AssignReportsToHost;

        public static Func<object, Task> CopyAssignmentsToHost;

        /// <summary>
        /// Typed to BasePkNameModel rather than object, so only models of that type can be passed
        /// in.
        /// </summary>
        public static Action<BasePkNameModel> Export;

        public static Func<object, EventLogFilterCriteriaViewModel> ConfigureEventLogFilterCriteria;

        public static Func<object, SyslogFilterCriteriaViewModel> ConfigureSyslogFilterCriteria;

        public static Func<object, TextLogFilterCriteriaViewModel> ConfigureTextLogFilterCriteria;

        public static Func<object, FilterActionViewModel> ConfigureFilterAction;

        public static Func<object, DayTimeExclusionsViewModel> ConfigureExclusion;

        public static Func<object, EventLogViewerOptionsViewModel> GetEventLogViewerOptionsViewModel;

        public static Func<object, LogViewerOptionsViewModel> GetSyslogViewerOptionsViewModel;

        public static Func<object, TextLogViewerOptionsViewModel> GetTextLogViewerOptionsViewModel;

        public static Func<object, LogViewerOptionsViewModel> GetGraphAuditLogViewerOptionsViewModel;

        public static Func<object, SnmpTrapViewerOptionsViewModel> GetSnmpTrapViewerOptionsViewModel;

        public static Func<object, LogViewerOptionsViewModel> GetMonitorViewerOptionsViewModel;

        public static Func<object, List<LogRepositoryLogViewModel>> SelectConsolidatedLogs;

        /// <summary>
        /// The last field that Clear resets. It takes an ISaveAs rather than an object.
        /// </summary>
        public static Action<ISaveAs> SaveAs;

        /// <summary>Clears the hooks MainControl set, so nothing calls into it after it unloads.</summary>
        public static void Clear()
        {
            // Each line resets one field of the region above. A hook added to that region must
            // also be nulled here; otherwise it keeps its delegate, and the object the delegate
            // targets, and stays callable after unload.
            CloseDetail = null;
            GetApplicationPath = null;
            GetEvtFilenames = null;
            GetEvtHost = null;
            ShowInExplorer = null;
            GetEvtxBackupPath = null;
            IsServiceRunning = null;
            BrowseActiveDirectory = null;
            BrowseNetwork = null;
            CreateHostEx = null;
            DisplayObjectModelProperties = null;
            DisplayObjectModelDocProperties = null;
            ConfigureHost = null;
            ConfigureTemplate = null;
            ConfigureReport = null;
            ConfigureFilter = null;
            ConfigureAction = null;
            ConfigureSchedule = null;
            ConfigureKeyValue = null;
            ConfigureDataProvider = null;
            ConfigureDirectoryService = null;
            ConfigureAutoConfig = null;
            NewObject = null;
            NewGroup = null;
            Open = null;
            Copy = null;
            AssignObjectsToGroup = null;
            AssignRetentionToConsolidation = null;
            SelectEvtxFiles = null;
            FilterSelectedEntries = null;
            AssignHostsToTemplate = null;
            AssignTemplatesToHost = null;
            AssignHostsToReport = null;
            AssignReportsToHost = null;
            CopyAssignmentsToHost = null;
            Export = null;
            ConfigureEventLogFilterCriteria = null;
            ConfigureSyslogFilterCriteria = null;
            ConfigureTextLogFilterCriteria = null;
            ConfigureFilterAction = null;
            ConfigureExclusion = null;
            GetEventLogViewerOptionsViewModel = null;
            GetSyslogViewerOptionsViewModel = null;
            GetTextLogViewerOptionsViewModel = null;
            GetGraphAuditLogViewerOptionsViewModel = null;
            GetSnmpTrapViewerOptionsViewModel = null;
            GetMonitorViewerOptionsViewModel = null;
            SelectConsolidatedLogs = null;
            SaveAs = null;
        }

        #endregion

        #region Console (005): set by ExplorerView when it loads

        /// <summary>
        /// Clear does not touch these hooks. Once ExplorerView sets them, they keep their delegates
        /// and targets until something assigns them again.
        /// </summary>
        public static Action<object> OnDragDrop;

        public static Action<object, bool> SetFocusToExplorerTreeView;

        public static Action<object> CopyExplorerViewItem;

        /// <summary>
        /// Eight predicates run from here to ShowKeyValuePasteCommand, each taking an object and
        /// returning a bool. Like the rest of this region, they are null until ExplorerView sets
        /// them.
        /// </summary>
        public static Func<object, bool> ShowHostPasteCommand;

        public static Func<object, bool> ShowTemplatePasteCommand;

        public static Func<object, bool> ShowReportPasteCommand;

        public static Func<object, bool> ShowAutoConfigPasteCommand;

        public static Func<object, bool> ShowFilterPasteCommand;

        public static Func<object, bool> ShowActionPasteCommand;

        public static Func<object, bool> ShowSchedulePasteCommand;

        public static Func<object, bool> ShowKeyValuePasteCommand;

        public static Action<object> Paste;

        public static Action<object> Link;

        #endregion
    }
}
