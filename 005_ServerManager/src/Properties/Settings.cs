using System.Configuration;

namespace ServerManager.Properties
{
    /// <summary>
    /// The console's user settings: the folders the dialogs last used, which windows open at start,
    /// the save-as choices and the theme. Stored per user by ApplicationSettingsBase.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance for access from several threads, and every read and
        /// write goes through Default.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Each key is the property name via nameof. Renaming a property moves its value to a new
        /// key, so what users saved under the old name is no longer read and the default applies.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string EvtPath
        {
            // Each cast must match the property's declared type; the default text is converted to
            // that type.
            get => (string)this[nameof(EvtPath)];
            set => this[nameof(EvtPath)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ConfigBakPath
        {
            get => (string)this[nameof(ConfigBakPath)];
            set => this[nameof(ConfigBakPath)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string OpenPath
        {
            get => (string)this[nameof(OpenPath)];
            set => this[nameof(OpenPath)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SaveAsPath
        {
            get => (string)this[nameof(SaveAsPath)];
            set => this[nameof(SaveAsPath)] = value;
        }

        /// <summary>
        /// Starts True for any user with no saved value and stays True until code stores False.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsNewInstall2022
        {
            get => (bool)this[nameof(IsNewInstall2022)];
            set => this[nameof(IsNewInstall2022)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool PromptServerManager2018Upgrade
        {
            get => (bool)this[nameof(PromptServerManager2018Upgrade)];
            set => this[nameof(PromptServerManager2018Upgrade)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OpenSnmp
        {
            get => (bool)this[nameof(OpenSnmp)];
            set => this[nameof(OpenSnmp)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OpenSyslog
        {
            get => (bool)this[nameof(OpenSyslog)];
            set => this[nameof(OpenSyslog)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OpenErrors
        {
            get => (bool)this[nameof(OpenErrors)];
            set => this[nameof(OpenErrors)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OpenReports
        {
            get => (bool)this[nameof(OpenReports)];
            set => this[nameof(OpenReports)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OpenMonitors
        {
            get => (bool)this[nameof(OpenMonitors)];
            set => this[nameof(OpenMonitors)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool OpenDashboard
        {
            get => (bool)this[nameof(OpenDashboard)];
            set => this[nameof(OpenDashboard)] = value;
        }

        /// <summary>
        /// Stored as a byte, so only 0 to 255 fit; the default is 0.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public byte SaveOptions
        {
            get => (byte)this[nameof(SaveOptions)];
            set => this[nameof(SaveOptions)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool SaveOptionsOpen
        {
            get => (bool)this[nameof(SaveOptionsOpen)];
            set => this[nameof(SaveOptionsOpen)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Tail
        {
            get => (bool)this[nameof(Tail)];
            set => this[nameof(Tail)] = value;
        }

        /// <summary>
        /// A byte as well, defaulting to 0.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public byte Theme
        {
            get => (byte)this[nameof(Theme)];
            set => this[nameof(Theme)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AutoAdvance
        {
            get => (bool)this[nameof(AutoAdvance)];
            set => this[nameof(AutoAdvance)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AutoAdvanceKeyboard
        {
            get => (bool)this[nameof(AutoAdvanceKeyboard)];
            set => this[nameof(AutoAdvanceKeyboard)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool LogViewerHideDuplicates
        {
            get => (bool)this[nameof(LogViewerHideDuplicates)];
            set => this[nameof(LogViewerHideDuplicates)] = value;
        }

        /// <summary>
        /// By default the log viewer pages by one day and 1000 entries.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int LogViewerDaysPerPage
        {
            get => (int)this[nameof(LogViewerDaysPerPage)];
            set => this[nameof(LogViewerDaysPerPage)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int LogViewerEntriesPerPage
        {
            get => (int)this[nameof(LogViewerEntriesPerPage)];
            set => this[nameof(LogViewerEntriesPerPage)] = value;
        }

        /// <summary>
        /// A byte id that defaults to 1.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public byte DashboardDateRangeId
        {
            get => (byte)this[nameof(DashboardDateRangeId)];
            set => this[nameof(DashboardDateRangeId)] = value;
        }

        /// <summary>
        /// Widths are kept as text; an empty string means none has been saved yet.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string FileSystemBrowserLeftWidth
        {
            get => (string)this[nameof(FileSystemBrowserLeftWidth)];
            set => this[nameof(FileSystemBrowserLeftWidth)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SnmpBrowserLeftWidth
        {
            get => (string)this[nameof(SnmpBrowserLeftWidth)];
            set => this[nameof(SnmpBrowserLeftWidth)] = value;
        }

        /// <summary>
        /// The level and audit filters below all start True, so every kind shows until the user
        /// clears one.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool LogViewerInfo
        {
            get => (bool)this[nameof(LogViewerInfo)];
            set => this[nameof(LogViewerInfo)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool LogViewerWarning
        {
            get => (bool)this[nameof(LogViewerWarning)];
            set => this[nameof(LogViewerWarning)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool LogViewerCritical
        {
            get => (bool)this[nameof(LogViewerCritical)];
            set => this[nameof(LogViewerCritical)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool GraphAuditSuccess
        {
            get => (bool)this[nameof(GraphAuditSuccess)];
            set => this[nameof(GraphAuditSuccess)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool GraphAuditNotice
        {
            get => (bool)this[nameof(GraphAuditNotice)];
            set => this[nameof(GraphAuditNotice)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool GraphAuditFailure
        {
            get => (bool)this[nameof(GraphAuditFailure)];
            set => this[nameof(GraphAuditFailure)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EvtInformation
        {
            get => (bool)this[nameof(EvtInformation)];
            set => this[nameof(EvtInformation)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EvtWarning
        {
            get => (bool)this[nameof(EvtWarning)];
            set => this[nameof(EvtWarning)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EvtError
        {
            get => (bool)this[nameof(EvtError)];
            set => this[nameof(EvtError)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EvtSuccessAudit
        {
            get => (bool)this[nameof(EvtSuccessAudit)];
            set => this[nameof(EvtSuccessAudit)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EvtFailureAudit
        {
            get => (bool)this[nameof(EvtFailureAudit)];
            set => this[nameof(EvtFailureAudit)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool FimOK
        {
            get => (bool)this[nameof(FimOK)];
            set => this[nameof(FimOK)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool FimWarning
        {
            get => (bool)this[nameof(FimWarning)];
            set => this[nameof(FimWarning)] = value;
        }

        /// <summary>The columns the host inventory grid shows (none saved: all).</summary>
        [UserScopedSetting]
        public System.Collections.Specialized.StringCollection HostSummaryColumns
        {
            // There is no DefaultSettingValue, so this is null until a collection is saved.
            get => (System.Collections.Specialized.StringCollection)this[nameof(HostSummaryColumns)];
            set => this[nameof(HostSummaryColumns)] = value;
        }
    }
}
