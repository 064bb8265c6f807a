using System.Configuration;

namespace ServerManager.Properties
{
    /// <summary>
    /// The console's user settings: the folders the dialogs last used, which windows open at start,
    /// the save-as choices and the theme. Stored per user by ApplicationSettingsBase.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string EvtPath
        {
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

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public byte Theme
        {
            get => (byte)this[nameof(Theme)];
            set => this[nameof(Theme)] = value;
        }
    }
}
