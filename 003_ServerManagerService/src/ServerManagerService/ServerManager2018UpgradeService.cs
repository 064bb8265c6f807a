/*
 * Migrates a legacy installation into the current configuration stores: it can import license
 * files, convert the legacy dat files found in one folder into current models, and launch a silent
 * uninstall of the old product. Execute drives a fixed order: group trees first, then schedules,
 * actions, filters, data providers and directory services, then templates, hosts, reports,
 * auto-configs and the monitor hierarchy, with the link tables in between. Each import step
 * records legacy id to new model in a dictionary field, and later steps translate legacy
 * references only through those dictionaries, so an item that was skipped, failed or filtered out
 * silently loses every reference to it. Equivalent existing items are reused rather than
 * duplicated, and name clashes get the next free name.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using File = XPlatformShared.IO.XFile;
using Path = XPlatformWindowsShared.IO.XPath;
using Resources = ServerManagerLibrary.Resources;

using EventLogEntryCfg = ServerManager.Lib.Actions.EventLogEntry.EventLogEntryCfg;
using FileCfg = ServerManager.Lib.Actions.File.FileCfg;
using ManageProcessCfg = ServerManager.Lib.Actions.ManageProcess.ManageProcessCfg;
using ManageServiceCfg = ServerManager.Lib.Actions.ManageService.ManageServiceCfg;
using MessageCfg = ServerManager.Lib.Actions.MessageBox.MessageBoxCfg;
using SoundCfg = ServerManager.Lib.Actions.Sound.SoundCfg;
using SyslogCfg = ServerManager.Lib.Actions.Syslog.SyslogCfg;
using ActionsCfg = ServerManager.Lib.Actions.ActionsCfg;
using AccountManagementFilterCfg = ServerManager.Lib.Logs.EventLogs.Filters.AccountManagementFilterCfg;
using AccountManagementSecurityGroupFilterCfg = ServerManager.Lib.Logs.EventLogs.Filters.AccountManagement.SecurityGroup.AccountManagementSecurityGroupFilterCfg;
using FailedLogonFilterCfg = ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonFilterCfg;
using SuccessLogonFilterCfg = ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonFilterCfg;
using AccountLockoutReportCfg = ServerManager.Lib.Reports.LogMonitors.AccountLockout.AccountLockoutReportCfg;
using EventLogReportCfg = ServerManager.Lib.Reports.LogMonitors.EventLogs.Standard.EventLogReportCfg;
using AccountManagementReportCfg = ServerManager.Lib.Reports.LogMonitors.AccountManagement.AccountManagementReportCfg;
using NewAccountsReportCfg = ServerManager.Lib.Reports.LogMonitors.NewAccounts.NewAccountsReportCfg;
using ObjectAccessReportCfg = ServerManager.Lib.Reports.LogMonitors.ObjectAccess.ObjectAccessReportCfg;
using SecurityGroupManagementReportCfg = ServerManager.Lib.Reports.LogMonitors.AccountManagement.SecurityGroupManagement.SecurityGroupManagementReportCfg;
using SuccessLogonsReportCfg = ServerManager.Lib.Reports.LogMonitors.SuccessLogons.SuccessLogonsReportCfg;
using FailedLogonsReportCfg = ServerManager.Lib.Reports.LogMonitors.FailedLogons.FailedLogonsReportCfg;
using LogonSessionsReportCfg = ServerManager.Lib.Reports.LogMonitors.LogonSessions.LogonSessionsReportCfg;
using LogReportCfg = ServerManager.Lib.Reports.LogMonitors.TextLogs.Standard.TextLogReportCfg;
using SyslogReportCfg = ServerManager.Lib.Reports.LogMonitors.Syslogs.Standard.SyslogReportCfg;
using ADAccountLockoutReportCfg = ServerManager.Lib.Reports.AccountLockout.ADAccountLockoutReportCfg;
using AccessPermissionsReportCfg = ServerManager.Lib.Reports.DiskMonitors.AccessPermissions.AccessPermissionsReportCfg;
using BaseSecurityEventLogReportCfg = ServerManager.Lib.Reports.LogMonitors.BaseSecurityEventLogReportCfg;
using BaseEventLogReportCfg = ServerManager.Lib.Reports.LogMonitors.BaseEventLogReportCfg;
using ErrorReportCfg = ServerManager.Lib.Reports.Summary.ErrorReportCfg;
using SummaryReportCfg = ServerManager.Lib.Reports.Summary.SummaryReportCfg;

using ACEMask = ServerManagerLibrary.AccessMask;

namespace ServerManagerService
{
    public partial class ServerManager2018UpgradeService
    {
        #region Static Methods

        /// <summary>
        /// Reports whether the uninstall entry for the legacy product code exists under
        /// HKEY_LOCAL_MACHINE. OpenSubKey returns null for a missing key, and a using block over
        /// null simply skips disposal, so the check needs no extra guard.
        /// </summary>
        public static bool IsInstalled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY))
            {
                return key != null;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Product code of the legacy installation. It is spliced into both registry paths below
        /// and into the msiexec uninstall command, so all three change together when it changes.
        /// </summary>
        public static readonly string PRODUCT_GUID = "{40A88711-0937-41B3-B215-E752D14E79FF}";
        /// <summary>
        /// Standard Windows uninstall entry for that product code, read from HKEY_LOCAL_MACHINE.
        /// Its presence is what IsInstalled reports and what Uninstall requires before doing
        /// anything.
        /// </summary>
        public static readonly string REGISTRY_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + PRODUCT_GUID;
        /// <summary>
        /// Installer dependency key for the same product code. Uninstall reads the names of its
        /// subkeys and uses each as a folder name under the package cache when looking for a
        /// bootstrapper to run.
        /// </summary>
        private static readonly string BURN_REGISTRY_KEY = "Software\\Classes\\Installer\\Dependencies\\" + PRODUCT_GUID + "\\Dependents";
        /// <summary>
        /// Bare executable name for the fallback uninstall. With UseShellExecute false the process
        /// start resolves it through the normal executable search rather than a full path.
        /// </summary>
        private static readonly string MSI = "Msiexec";

        /// <summary>
        /// Opaque value passed unchanged to every Create, Update and Assign call on the stores and
        /// to the email read; this class never inspects it.
        /// </summary>
        private readonly object sender;

        /// <summary>
        /// The three phase switches default to false, so an instance built by the short constructor
        /// does nothing in the parameterless Execute except log completion.
        /// </summary>
        private readonly bool importLicenses = false;
        /// <summary>
        /// Not readonly because Execute(FileInfo) forces it to true before running the import,
        /// whatever the constructor chose.
        /// </summary>
        private bool importConfigs = false;
        private readonly bool uninstall = false;
        /// <summary>
        /// Folder holding the legacy dat files. Only Execute(FileInfo) assigns it, from the
        /// archive's directory, so calling the parameterless Execute with importConfigs set reads
        /// from whatever this field already holds.
        /// </summary>
        private string path;
        /// <summary>
        /// Log sink taking a severity and a message; it is also handed to the license import so
        /// that its messages go to the same place.
        /// </summary>
        private readonly Action<XPlatformShared.Level, string> Log;

        // map old dat pk ids to new server model objects
        private Dictionary<uint, ServerManagerLibrary.GroupModel> hostGroupMappings = new Dictionary<uint, ServerManagerLibrary.GroupModel>();
        /// <summary>
        /// Each group dictionary maps a legacy group id to the new group. After Execute assigns
        /// them, key 0 maps to the root Imported group that Recurse seeds, so legacy items at top
        /// level or with group id 0 land in that root; these dictionaries are replaced wholesale by
        /// Execute, which is why they are not readonly.
        /// </summary>
        private Dictionary<uint, ServerManagerLibrary.GroupModel> templateGroupMappings = new Dictionary<uint, ServerManagerLibrary.GroupModel>();
        /// <summary>
        /// Report groups are copied as a full tree, so report and summary-report group ids resolve
        /// through this map.
        /// </summary>
        private Dictionary<uint, ServerManagerLibrary.GroupModel> reportGroupMappings = new Dictionary<uint, ServerManagerLibrary.GroupModel>();
        /// <summary>
        /// Built with recursion off in Execute, so it holds only the key 0 entry for the Imported
        /// auto-config group; any other legacy auto-config group id finds no mapping and is
        /// dropped.
        /// </summary>
        private Dictionary<uint, ServerManagerLibrary.GroupModel> autoConfigGroupMappings = new Dictionary<uint, ServerManagerLibrary.GroupModel>();
        /// <summary>
        /// Filled with the full monitor group tree; ImportMonitorHierarchy looks monitor group ids
        /// up here before assigning host and template pairs.
        /// </summary>
        private Dictionary<uint, ServerManagerLibrary.GroupModel> monitorGroupMappings = new Dictionary<uint, ServerManagerLibrary.GroupModel>();

        /// <summary>
        /// Filled by ImportHosts for both created and updated hosts. A host whose import threw has
        /// no entry, so every later link step skips it without a message.
        /// </summary>
        private readonly Dictionary<uint, ServerManagerLibrary.HostModel> hostMappings = new Dictionary<uint, ServerManagerLibrary.HostModel>();
        /// <summary>
        /// Holds only schedules referenced by enabled or auto re-enabling templates, reports or
        /// auto-configs. Templates, reports and auto-configs leave their schedule id at its default
        /// when the legacy id is missing here.
        /// </summary>
        private readonly Dictionary<uint, ServerManagerLibrary.ScheduleModel> scheduleMappings = new Dictionary<uint, ServerManagerLibrary.ScheduleModel>();
        /// <summary>
        /// Holds only actions gathered by GetReferencedActionIds. Actions created by
        /// CreateNewActionModel have no legacy id and are never added here; their new Ids are
        /// linked directly instead.
        /// </summary>
        private readonly Dictionary<uint, ServerManagerLibrary.ActionModel> actionMappings = new Dictionary<uint, ServerManagerLibrary.ActionModel>();
        /// <summary>
        /// Filled by ImportFilters; reports, auto-configs and filter-action assignments resolve
        /// legacy filter ids through it and drop ids it lacks.
        /// </summary>
        private readonly Dictionary<uint, ServerManagerLibrary.FilterModel> filterMappings = new Dictionary<uint, ServerManagerLibrary.FilterModel>();
        /// <summary>
        /// Assigned with the indexer in ImportTemplates, so a repeated legacy id overwrites instead
        /// of throwing. The SNMP trap and syslog listener imports read it, which is why Execute
        /// runs them after ImportTemplates.
        /// </summary>
        private readonly Dictionary<uint, ServerManagerLibrary.TemplateModel> templateMappings = new Dictionary<uint, ServerManagerLibrary.TemplateModel>();
        /// <summary>
        /// Filled by ImportReports for reused and created reports; the host and host-group report
        /// links and auto-config report assignments read it.
        /// </summary>
        private readonly Dictionary<uint, ServerManagerLibrary.ReportModel> reportMappings = new Dictionary<uint, ServerManagerLibrary.ReportModel>();
        /// <summary>
        /// Legacy providers skipped for role or type, or whose save failed, have no entry, so
        /// repository log references to them are dropped by the Convert overloads for repository
        /// log ids.
        /// </summary>
        private readonly Dictionary<uint, ServerManagerLibrary.DataProviderModel> dataProviderMappings = new Dictionary<uint, ServerManagerLibrary.DataProviderModel>();
        /// <summary>
        /// Read by the AD account lockout report and by auto-configs to translate the legacy
        /// directory service id.
        /// </summary>
        private readonly Dictionary<uint, ServerManagerLibrary.DirectoryServiceModel> directoryServiceMappings = new Dictionary<uint, ServerManagerLibrary.DirectoryServiceModel>();
        /// <summary>
        /// Filled by ImportAutoConfigs, one entry per legacy auto-config that was reused or
        /// created.
        /// </summary>
        private readonly Dictionary<uint, ServerManagerLibrary.AutoConfigModel> autoConfigMappings = new Dictionary<uint, ServerManagerLibrary.AutoConfigModel>();

        #endregion

        #region Constructor

        /// <summary>
        /// Leaves all three phase switches false; intended for use with Execute(FileInfo), which
        /// turns on the config import itself.
        /// </summary>
        public ServerManager2018UpgradeService(object sender, Action<XPlatformShared.Level, string> log)
        {
            this.sender = sender;
            Log = log;
        }

        /// <summary>
        /// Chooses which of the three phases Execute runs. They run in the order licenses, configs,
        /// uninstall, and each runs independently of whether the others are on.
        /// </summary>
        public ServerManager2018UpgradeService(object sender, bool importLicenses, bool importConfigs, bool uninstall, Action<XPlatformShared.Level, string> log)
            : this(sender, log)
        {
            this.importLicenses = importLicenses;
            this.importConfigs = importConfigs;
            this.uninstall = uninstall;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Imports from a compressed export: the dat files are extracted, the config import is
        /// forced on regardless of the constructor, and afterwards both the extracted files and the
        /// archive itself are deleted. The license and uninstall phases still follow the
        /// constructor switches.
        /// </summary>
        public void Execute(FileInfo zipFI)
        {
            // The dat readers are all built from this folder, so the import expects the extracted
            // files to sit beside the archive.
            path = zipFI.Directory.FullName;
            // The returned list of extracted paths is kept so that exactly those files can be
            // removed afterwards.
            var decompressedFiles = File.DecompressFiles(zipFI.FullName);
            importConfigs = true;
            // Deletion runs only after this returns; an exception here propagates and leaves the
            // extracted files and the archive on disk.
            Execute();
            foreach (var file in decompressedFiles)
            {
                File.Delete(file);
            }

            // The archive goes last, after every extracted file has been removed.
            File.Delete(zipFI.FullName);
        }

        /// <summary>
        /// Runs the enabled phases in a fixed order: licenses, then the config import, then the
        /// uninstall launch, then a completion log entry that is written even when no phase was
        /// enabled.
        /// </summary>
        public void Execute()
        {
            if (importLicenses)
            {
                Log(XPlatformShared.Level.Low, "Importing licenses...");
                // Licenses are read from a fixed Licenses folder under the machine-wide
                // application data directory, not from path, so the license phase does not depend
                // on the archive location.
                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                LicenseObject.Instance.ImportLicenses(System.IO.Path.Combine(programData, @"EvriVio\Server Manager\Licenses"), Log);
            }

            if (importConfigs)
            {
                Log(XPlatformShared.Level.Low, Resources.LEGACY_IMPORT);

                // Email settings hold no legacy id references, so they can be imported before any
                // mapping dictionary is filled.
                ImportEmail();

                ServerManagerLibrary.GroupModel importGroupModel;
                // Each Recurse call finds or creates the Imported root group for its type and
                // returns a legacy-id-to-group dictionary seeded with key 0 for that root. Host,
                // template, report and monitor trees are copied below the root with recursion on.
                hostGroupMappings = Recurse(new ServerManager.Lib.Dat.HostGroupsDat(path), ServerManagerLibrary.ExplorerObjectTypes.Group, true, out importGroupModel);

                ServerManagerLibrary.GroupModel importTemplateGroupModel;
                templateGroupMappings = Recurse(new ServerManager.Lib.Dat.TemplateGroupsDat(path), ServerManagerLibrary.ExplorerObjectTypes.TemplateGroup, true, out importTemplateGroupModel);

                ServerManagerLibrary.GroupModel importReportGroupModel;
                reportGroupMappings = Recurse(new ServerManager.Lib.Dat.ReportGroupsDat(path), ServerManagerLibrary.ExplorerObjectTypes.ReportGroup, true, out importReportGroupModel);

                ServerManagerLibrary.GroupModel importScheduleGroupModel;
                // Schedule, action and filter groups are not copied: with recursion off only the
                // Imported root is created and the returned dictionary is discarded, so every
                // imported schedule, action and filter goes into that root.
                Recurse(new ServerManager.Lib.Dat.ScheduleGroupsDat(path), ServerManagerLibrary.ExplorerObjectTypes.ScheduleGroup, false, out importScheduleGroupModel);

                ServerManagerLibrary.GroupModel importActionGroupModel;
                Recurse(new ServerManager.Lib.Dat.ActionGroupsDat(path), ServerManagerLibrary.ExplorerObjectTypes.ActionGroup, false, out importActionGroupModel);

                ServerManagerLibrary.GroupModel importFilterGroupModel;
                Recurse(new ServerManager.Lib.Dat.FilterGroupsDat(path), ServerManagerLibrary.ExplorerObjectTypes.FilterGroup, false, out importFilterGroupModel);

                ServerManagerLibrary.GroupModel importAutoConfigGroupModel;
                // Auto-config groups also skip recursion, but the dictionary is kept, so
                // auto-config group assignments with legacy id 0 still resolve to the Imported
                // root.
                autoConfigGroupMappings = Recurse(new ServerManager.Lib.Dat.AutoConfigGroupsDat(path), ServerManagerLibrary.ExplorerObjectTypes.AutoConfigGroup, false, out importAutoConfigGroupModel);

                ServerManagerLibrary.GroupModel importMonitorGroupModel;
                // Monitor groups are copied with their drop-action flags, which Recurse writes
                // only for groups it newly creates.
                monitorGroupMappings = Recurse(new ServerManager.Lib.Dat.MonitorGroupsDat(path), ServerManagerLibrary.ExplorerObjectTypes.MonitorGroup, true, out importMonitorGroupModel);


                // Schedules and actions come first because templates, reports and auto-configs
                // translate their schedule and action ids through the mappings these two steps
                // fill.
                ImportSchedules(importScheduleGroupModel);
                ImportActions(importActionGroupModel);
                // Filters precede reports, auto-configs and filter-action assignments for the same
                // reason, and data providers precede reports because repository log references map
                // through them.
                ImportFilters(importFilterGroupModel);
                ImportDataProviders();
                // Directory services must be mapped before the AD account lockout report and the
                // auto-configs that reference them.
                ImportDirectoryServices();
                // Templates need schedules and actions mapped; the SNMP trap and syslog listeners
                // that follow attach their default template through templateMappings.
                ImportTemplates(importTemplateGroupModel, importActionGroupModel, importScheduleGroupModel);
                ImportSnmpServer();
                ImportSyslogServer();

                // Hosts come after templates so the host-to-template and host-to-template-group
                // link tables can be resolved right away; exclusion links run first and save each
                // host once.
                ImportHosts(importGroupModel);
                ImportHostTemplateExclusionLinks();
                ImportHostTemplateLinks();
                ImportHostGroupTemplateLinks();
                ImportHostGroupTemplateGroupLinks();
                ImportHostTemplateGroupLinks();

                // Reports need filters, schedules, data providers, directory services and, for
                // summary reports, templates; the four report link tables that follow need hosts
                // and reports both mapped.
                ImportReports(importReportGroupModel);
                ImportHostReportLinks();
                ImportHostGroupReportLinks();
                ImportHostGroupReportGroupLinks();
                ImportHostReportGroupLinks();

                // Auto-configs reference host groups, template groups, templates, report groups
                // and reports, so they run after all of those.
                ImportAutoConfigs(importAutoConfigGroupModel);

                // Runs last because each hierarchy entry needs a mapped monitor group, host and
                // template.
                ImportMonitorHierarchy();
            }

            if (uninstall)
            {
                Log(XPlatformShared.Level.Low, Resources.LEGACY_UNINSTALLING);
                // Uninstall starts a process without waiting for it, so the next message does not
                // mean that removal has finished.
                Uninstall();
                Log(XPlatformShared.Level.Low, Resources.LEGACY_UNINSTALLING_LAUNCH_SUCCESS);
            }

            Log(XPlatformShared.Level.Low, Resources.EXECUTABLE_COMPLETE);
        }

        /// <summary>
        /// Launches the legacy product's silent uninstall and returns at once. Both the uninstall
        /// entry and the dependency key must exist, or it logs the missing key and returns; if the
        /// first dependent's cached bootstrapper exists it is started, otherwise control falls
        /// through to msiexec with the product code.
        /// </summary>
        private void Uninstall()
        {
            // The first key is opened only to prove the product is registered; its handle is
            // released as soon as the check passes.
            using (var key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY))
            {
                if (key == null)
                {
                    Log(XPlatformShared.Level.Low, Resources.ERROR_KEY_NOT_FOUND.AppendKvp(Resources.KEY, REGISTRY_KEY));
                    return;
                }
            }

            using (var key = Registry.LocalMachine.OpenSubKey(BURN_REGISTRY_KEY))
            {
                if (key == null)
                {
                    Log(XPlatformShared.Level.Low, Resources.ERROR_KEY_NOT_FOUND.AppendKvp(Resources.KEY, BURN_REGISTRY_KEY));
                    return;
                }

                // Each subkey name is used as a folder name under the package cache.
                var keys = key.GetSubKeyNames();

                // Only the first dependent is ever tried: a found file is started and the method
                // returns, while a missing file breaks out to the msiexec fallback below. With no
                // subkeys the loop body never runs and the fallback follows directly.
                foreach (var k in keys)
                {
                    // Path is built from the common application data base path, the package cache
                    // folder, the dependent's name and a fixed bootstrapper file name.
                    var file = $"{Path.BaseCommonApplicationDataPath}\\Package Cache\\{k}\\ServerManagerInstaller.exe";

                    if (!System.IO.File.Exists(file))
                    {
                        Log(XPlatformShared.Level.Low, Resources.ERROR_FILE_NOT_FOUND.AppendKvp(Resources.FILE, file));
                        break;
                    }

                    Log(XPlatformShared.Level.Low, Resources.STARTING.AppendKvp(Resources.FILE, file));

                    // Disposing the Process object releases only the local handle; the started
                    // uninstaller keeps running on its own after this returns.
                    using (var process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = file,
                            Arguments = "-uninstall -q",
                            UseShellExecute = false
                        };
                        process.Start();
                    }

                    return;
                }
            }

            // Fallback reached when the dependency key has no subkeys or the first cached
            // bootstrapper is missing.
            Log(XPlatformShared.Level.Low, Resources.STARTING.AppendKvp(Resources.FILE, MSI));

            using (var process = new Process())
            {
                // Windows Installer fallback: /x removes the product with the given code and /q
                // suppresses the user interface, so no dialog waits for input.
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = MSI,
                    Arguments = $"/x {PRODUCT_GUID} /q",
                    UseShellExecute = false
                };
                process.Start();
            }
        }

        /// <summary>
        /// Overlays the legacy primary and backup SMTP settings onto the current email options and
        /// saves them. It starts from the options read for sender, then overwrites every field
        /// listed below, so fields without a legacy counterpart keep their read values.
        /// </summary>
        private void ImportEmail()
        {
            var legacyEmail = new ServerManager.Lib.Dat.EmailDat(path);
            ServerManagerLibrary.EmailOptionsExModel email = new ServerManagerLibrary.EmailOptionsExModel(EmailObject.Instance.ReadEx(sender));

            email.PrimaryModel.AdminEmail = legacyEmail.AdminEmail;
            email.PrimaryModel.FromName = legacyEmail.Cfg.FromName;
            email.PrimaryModel.Host = legacyEmail.Cfg.Host;
            email.PrimaryModel.Port = legacyEmail.Cfg.Port;
            email.PrimaryModel.User = legacyEmail.Cfg.User;
            email.PrimaryModel.Pswd = legacyEmail.Cfg.Pswd;
            email.PrimaryModel.SecurityType = legacyEmail.Cfg.SecurityType;
            email.PrimaryModel.Throttle = legacyEmail.Cfg.Throttle;
            email.PrimaryModel.ThrottleCount = legacyEmail.Cfg.ThrottleCount;
            email.PrimaryModel.ThrottlePeriod = legacyEmail.Cfg.ThrottlePeriod;
            email.PrimaryModel.ThrottlePeriodType = legacyEmail.Cfg.ThrottlePeriodUnits;

            // Backup is enabled exactly when the legacy file had backup settings; without them the
            // backup model keeps its read values but is switched off.
            email.IsBackupEnabled = legacyEmail.BackupCfg != null;
            if (legacyEmail.BackupCfg != null)
            {
                // The backup takes the same top-level legacy admin address as the primary, since
                // the legacy data keeps it outside both server settings.
                email.BackupModel.AdminEmail = legacyEmail.AdminEmail;
                email.BackupModel.FromName = legacyEmail.BackupCfg.FromName;
                email.BackupModel.Host = legacyEmail.BackupCfg.Host;
                email.BackupModel.Port = legacyEmail.BackupCfg.Port;
                email.BackupModel.User = legacyEmail.BackupCfg.User;
                email.BackupModel.Pswd = legacyEmail.BackupCfg.Pswd;
                email.BackupModel.SecurityType = legacyEmail.BackupCfg.SecurityType;
                email.BackupModel.Throttle = legacyEmail.BackupCfg.Throttle;
                email.BackupModel.ThrottleCount = legacyEmail.BackupCfg.ThrottleCount;
                email.BackupModel.ThrottlePeriod = legacyEmail.BackupCfg.ThrottlePeriod;
                email.BackupModel.ThrottlePeriodType = legacyEmail.BackupCfg.ThrottlePeriodUnits;
            }

            // Saved in one call after both halves are filled, so a partially converted state is
            // never written.
            EmailObject.Instance.UpdateEx(sender, email);
        }

        /// <summary>
        /// Copies the legacy SNMP trap listener settings over the current listener model and saves
        /// it. The legacy default trap template is attached only when ImportTemplates mapped it to
        /// a template whose Id is nonzero.
        /// </summary>
        private void ImportSnmpServer()
        {
            ServerManager.Lib.Dat.SnmpServerDat legacy = new ServerManager.Lib.Dat.SnmpServerDat(path);
            // A true legacy DnsLookup selects DNS lookup for host identification; false selects
            // the trap dispatcher information.
            var dnsLookup = legacy.DnsLookup ? ServerManagerLibrary.HostIdMethodTypes.DnsLookup : ServerManagerLibrary.HostIdMethodTypes.TrapDispatcherInformation;

            // Built from the current listener model so its host assignment lists exist before the
            // default template id is added to them.
            ServerManagerLibrary.SnmpTrapServerModel model = new ServerManagerLibrary.SnmpTrapServerModel(SnmpTrapServerObject.Instance.Model)
            {
                MonitorAll = legacy.MonitorAll,
                Enabled = legacy.Enabled,
                BindAddress = legacy.BindAddress,
                Port = legacy.Port,
                Communities = new List<string>(legacy.Communities),
                Mappings = legacy.Mappings,
                IdMethodType = dnsLookup
            };
            // ContainsKey guards legacy id 0 and templates that were skipped as unsupported; the
            // Id check below then skips a mapped model whose Id is still 0.
            if (templateMappings.ContainsKey(legacy.DefaultSnmpTrapCfgId))
            {
                uint templateId = templateMappings[legacy.DefaultSnmpTrapCfgId].Id;
                if (templateId > 0)
                {
                    model.HostAssignmentsModel.TemplatesModel.AddId(templateId);
                }
            }

            SnmpTrapServerObject.Instance.Update(sender, model);
        }

        /// <summary>
        /// Same pattern as the SNMP listener import, for the syslog listener's UDP and TCP settings
        /// and its default consolidation template.
        /// </summary>
        private void ImportSyslogServer()
        {
            ServerManager.Lib.Dat.SyslogServerDat legacy = new ServerManager.Lib.Dat.SyslogServerDat(path);
            var dnsLookup = legacy.DnsLookup ? ServerManagerLibrary.HostIdMethodTypes.DnsLookup : ServerManagerLibrary.HostIdMethodTypes.TrapDispatcherInformation;

            // TcpMessageDelimiter is held numerically in the legacy data and cast to a char, so a
            // stored 10 becomes the line-feed character.
            ServerManagerLibrary.SyslogServerModel model = new ServerManagerLibrary.SyslogServerModel(SyslogServerObject.Instance.Model)
            {
                SaveAll = legacy.SaveAll,
                UdpEnabled = legacy.UdpEnabled,
                UdpBindAddress = legacy.UdpBindAddress,
                UdpPort = legacy.UdpPort,
                QueueSize = legacy.QueueSize,
                TcpEnabled = legacy.TcpEnabled,
                TcpBindAddress = legacy.TcpBindAddress,
                TcpPort = legacy.TcpPort,
                TcpIdleTimeout = legacy.TcpIdleTimeout,
                TcpMessageDelimiter = (char)legacy.TcpMessageDelimiter,
                IdMethodType = dnsLookup,
                Verbose = legacy.Verbose
            };
            // Consolidation templates are mapped in the first ImportTemplates pass, so the default
            // consolidation template is available by the time this runs.
            if (templateMappings.ContainsKey(legacy.DefaultConsolidationCfgId))
            {
                uint templateId = templateMappings[legacy.DefaultConsolidationCfgId].Id;
                if (templateId > 0)
                {
                    model.HostAssignmentsModel.TemplatesModel.AddId(templateId);
                }
            }

            SyslogServerObject.Instance.Update(sender, model);
        }

        /// <summary>
        /// Finds or creates the Imported root group for the type and returns a dictionary from
        /// legacy group id to new group, seeded with key 0 for that root. With recurse false
        /// nothing else is added, so every legacy id other than 0 stays unmapped.
        /// </summary>
        private Dictionary<uint, ServerManagerLibrary.GroupModel> Recurse(ServerManager.Lib.Dat.BaseGroupsDat dat, ServerManagerLibrary.ExplorerObjectTypes type, bool recurse, out ServerManagerLibrary.GroupModel rootImportGroup)
        {
            rootImportGroup = CreateImportGroup(type);
            Dictionary<uint, ServerManagerLibrary.GroupModel> resultSet = new Dictionary<uint, ServerManagerLibrary.GroupModel> { { 0, rootImportGroup } };
            if (recurse)
            {
                Recurse(dat, type, rootImportGroup, resultSet);
            }

            return resultSet;
        }

        /// <summary>
        /// Looks up a group named Imported of the given type and creates it when absent, so
        /// repeated imports share one root per type instead of adding another each time.
        /// </summary>
        private ServerManagerLibrary.GroupModel CreateImportGroup(ServerManagerLibrary.ExplorerObjectTypes type)
        {
            var rootImportGroup = GroupsObject.Instance.GetGroup(type, "Imported");
            if (rootImportGroup == null)
            {
                rootImportGroup = GroupsObject.Instance.Create(type, new ServerManagerLibrary.GroupModel(type, "Imported", 0));
            }

            return rootImportGroup;
        }

        /// <summary>
        /// Walks the legacy top level, the children of id 0, placing each under the root group
        /// passed in.
        /// </summary>
        private void Recurse(ServerManager.Lib.Dat.BaseGroupsDat dat, ServerManagerLibrary.ExplorerObjectTypes type, ServerManagerLibrary.GroupModel groupModel, Dictionary<uint, ServerManagerLibrary.GroupModel> resultSet)
        {
            foreach (var cfg in dat.GetChildren(0))
            {
                Recurse(dat, type, groupModel, cfg, resultSet);
            }
        }

        /// <summary>
        /// Maps one legacy group and its subtree depth-first. An existing group with the same name
        /// under the same parent is reused, so running the import again does not duplicate the
        /// tree; only a newly created monitor group gets its drop-action flags written.
        /// </summary>
        private void Recurse(ServerManager.Lib.Dat.BaseGroupsDat dat, ServerManagerLibrary.ExplorerObjectTypes type, ServerManagerLibrary.GroupModel parentGroupModel, ServerManager.Lib.Groups.BaseGroupCfg cfg, Dictionary<uint, ServerManagerLibrary.GroupModel> resultSet)
        {
            // A null parent yields 0; the null-conditional lifts Id to a nullable value so
            // GetValueOrDefault can supply that 0.
            uint parentId = (parentGroupModel?.Id).GetValueOrDefault(0);

            // Lookup is by type, parent id and name, so two legacy groups with the same name under
            // different parents stay distinct.
            var groupModel = GroupsObject.Instance.dat.GetItem(type, parentId, cfg.Name);
            if (groupModel == null)
            {
                groupModel = new ServerManagerLibrary.GroupModel(type, cfg.Name, 0)
                {
                    ParentId = parentId
                };
                // The returned model is kept, so this group's children use its assigned Id as
                // their parent id.
                groupModel = GroupsObject.Instance.Create(type, groupModel);

                if (type == ServerManagerLibrary.ExplorerObjectTypes.MonitorGroup)
                {
                    if (cfg is ServerManager.Lib.Groups.MonitorGroupCfg monitorCfg)
                    {
                        // Holds the legacy drop-recovery and drop-trigger flags for this monitor
                        // group; the hierarchy store receives them together with the group.
                        ServerManagerLibrary.MonitorHierarchyGroupModel monitorModel = new ServerManagerLibrary.MonitorHierarchyGroupModel
                        {
                            DropRecoveryActions = monitorCfg.DropRecoveryActions,
                            DropTriggerActions = monitorCfg.DropTriggerActions
                        };
                        MonitorHierarchysObject.Instance.SetGroup(sender, groupModel, monitorModel);
                    }
                }
            }

            // add self
            resultSet.Add(cfg.Id, groupModel);

            // add children
            foreach (var child in dat.GetChildren(cfg.Id))
            {
                // Recursion follows legacy parent ids. A legacy id repeated in the file, or equal
                // to 0, makes the Dictionary.Add above throw ArgumentException, since key 0
                // already holds the root.
                Recurse(dat, type, groupModel, child, resultSet);
            }
        }

        /// <summary>
        /// Creates or updates one host per legacy host, matched by name, and records each in
        /// hostMappings. Failures are caught per host and logged at high severity so the loop
        /// carries on; a failed host is left out of hostMappings, so all its links are later
        /// skipped.
        /// </summary>
        private void ImportHosts(ServerManagerLibrary.GroupModel importHostGroupModel)
        {
            ServerManager.Lib.Dat.HostsDat legacy = new ServerManager.Lib.Dat.HostsDat(path);

            foreach (var cfg in legacy.Items)
            {
                try
                {
                    // Existing hosts are found by name, so legacy settings overwrite an already
                    // configured host that has the same name.
                    ServerManagerLibrary.HostModel model = HostsObject.Instance.Get(cfg.Name, false);
                    if (model == null)
                    {
                        // A model built here starts as new; IsNew decides below between Create and
                        // Update.
                        model = new ServerManagerLibrary.HostModel(cfg.Name);
                    }

                    model.Alias = cfg.Alias;
                    model.LogonAs = cfg.LogonAs;
                    model.UserName = cfg.User;
                    model.Pswd = cfg.Pswd;
                    model.Domain = cfg.Domain;
                    model.IsManagedByAutoConfig = cfg.ManagedByAutoConfigurator;
                    model.AutoConfigId = cfg.AutoConfigId;
                    model.EmailAddresses.AddRange(cfg.EmailAddresses, true);

                    // Copies enabled state and the auto re-enable settings through the
                    // EnableDisableCfg overload of Convert.
                    Convert(model.ExecutionEnabledModel, cfg.EnableDisableCfg);
                    // The SFTP and SNMP blocks run only when the legacy host had those sections;
                    // otherwise the model's current values stay unchanged.
                    if (cfg.SftpClientCfg != null)
                    {
                        model.SftpClientModel.Enabled = cfg.SftpClientCfg.Enabled;
                        model.SftpClientModel.Port = cfg.SftpClientCfg.Port;
                        // Null legacy strings become empty strings for the SFTP user, password and
                        // key file.
                        model.SftpClientModel.User = cfg.SftpClientCfg.User ?? string.Empty;
                        model.SftpClientModel.Pswd = cfg.SftpClientCfg.Pswd ?? string.Empty;
                        model.SftpClientModel.KeyFileName = cfg.SftpClientCfg.KeyFileName ?? string.Empty;
                    }
                    if (cfg.SnmpClientCfg != null)
                    {
                        model.SnmpClientModel.Enabled = cfg.SnmpClientCfg.Enabled;
                        model.SnmpClientModel.Port = cfg.SnmpClientCfg.Port;
                        model.SnmpClientModel.Timeout = cfg.SnmpClientCfg.Timeout;
                        // Converted through byte, so the legacy and current version enums must
                        // share numeric values: a legacy value of 1 becomes the current member
                        // whose value is 1.
                        model.SnmpClientModel.Version = (ServerManagerLibrary.SnmpVersionTypes)(byte)cfg.SnmpClientCfg.Version;
                        model.SnmpClientModel.AuthenticationMethod = cfg.SnmpClientCfg.AuthenticationMethod;
                        model.SnmpClientModel.UserName = cfg.SnmpClientCfg.UserName;
                        model.SnmpClientModel.AuthPswd = cfg.SnmpClientCfg.AuthenticationPassphrase;
                        model.SnmpClientModel.PrivacyMethod = cfg.SnmpClientCfg.PrivacyMethod;
                        model.SnmpClientModel.PrivacyPswd = cfg.SnmpClientCfg.PrivacyPassphrase;
                        // Null community strings become empty strings, as with the SFTP fields.
                        model.SnmpClientModel.CommunityGet = cfg.SnmpClientCfg.CommunityGet ?? string.Empty;
                        model.SnmpClientModel.CommunitySet = cfg.SnmpClientCfg.CommunitySet ?? string.Empty;
                    }

                    // Legacy group ids resolve through hostGroupMappings; id 0 lands in the
                    // Imported host group and unmapped ids are dropped.
                    Convert(model.GroupAssignmentsModel, cfg.GroupAssignmentsCfg, hostGroupMappings);

                    if (model.IsNew)
                    {
                        // Create returns the stored model, and that returned instance is what goes
                        // into hostMappings, so later link steps use its assigned Id.
                        model = HostsObject.Instance.Create(sender, model);
                        Log(XPlatformShared.Level.Low, Resources.ADDED.AppendKvp(Resources.HOST, model));

                        if (!hostMappings.ContainsKey(cfg.Id))
                        {
                            hostMappings.Add(cfg.Id, model);
                        }
                    }
                    else
                    {
                        // Existing hosts are mapped whether or not anything changed, so links
                        // still attach to them.
                        if (!hostMappings.ContainsKey(cfg.Id))
                        {
                            hostMappings.Add(cfg.Id, model);
                        }

                        // The host is saved only when IsDirty is set, leaving untouched hosts
                        // unsaved.
                        if (model.IsDirty)
                        {
                            HostsObject.Instance.Update(sender, model, false);
                            Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.HOST, model));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(XPlatformShared.Level.High, ex.Message.AppendKvp(Resources.HOST, cfg.Name));
                }
            }

            // Called once after the whole loop rather than per host.
            ManagerObject.Instance.Refresh();
        }

        /// <summary>
        /// Imports only the legacy schedules that are actually referenced, reusing an existing
        /// equivalent schedule when there is one and otherwise creating one in the Imported
        /// schedule group. Each reused or created schedule is recorded in scheduleMappings under
        /// its legacy id.
        /// </summary>
        private void ImportSchedules(ServerManagerLibrary.GroupModel importGroupModel)
        {
            // The set holds each referenced id once, so the scheduleMappings.Add at the end of the
            // loop never meets the same legacy id twice.
            var referencedScheduleIds = GetReferencedScheduleIds();

            var legacyDat = new ServerManager.Lib.Dat.SchedulesDat(path);
            foreach (var id in referencedScheduleIds)
            {
                // Ids that are referenced but absent from the legacy schedule file are skipped.
                var cfg = legacyDat.Get(id);
                if (cfg == null)
                {
                    continue;
                }

                ServerManagerLibrary.ScheduleModel model = new ServerManagerLibrary.ScheduleModel(cfg.Type, cfg.FrequencyType, false)
                {
                    Name = cfg.Name,
                    Description = cfg.Description
                };

                // Only Basic and Range schedules copy timing details; other schedule types keep
                // just name, description, type and frequency type.
                switch (model.Type)
                {
                    case ServerManagerLibrary.ScheduleTypes.Basic:
                        model.FixedModel.FrequencyType = cfg.FixedCfg.FrequencyType;
                        model.FixedModel.EveryXSeconds = cfg.FixedCfg.EveryXSeconds;
                        model.FixedModel.EveryXMinutes = cfg.FixedCfg.EveryXMinutes;
                        model.FixedModel.EveryXHours = cfg.FixedCfg.EveryXHours;
                        model.FixedModel.MinutesAfterTheHour = cfg.FixedCfg.MinutesAfterTheHour;
                        // A missing legacy time of day leaves the model's own default time in
                        // place.
                        if (cfg.FixedCfg.TimeOfDay != null)
                        {
                            model.FixedModel.TimeOfDay = cfg.FixedCfg.TimeOfDay;
                        }
                        // DayOfWeek applies only to weekly schedules and DayOfMonth only to
                        // monthly ones; other frequencies leave both at their defaults.
                        switch (model.FixedModel.FrequencyType)
                        {
                            case ServerManagerLibrary.FrequencyTypes.Weekly:
                                model.FixedModel.DayOfWeek = cfg.FixedCfg.DayOfWeek;
                                break;

                            case ServerManagerLibrary.FrequencyTypes.Monthly:
                                model.FixedModel.DayOfMonth = cfg.FixedCfg.DayOfMonth;
                                break;
                        }

                        // Copies the day/time windows; a null legacy list adds none.
                        Convert(model.FixedModel.DayTimeXModel, cfg.FixedCfg.DayTimeXCfg);
                        break;

                    case ServerManagerLibrary.ScheduleTypes.Range:
                        model.RangeModel.FrequencyType = cfg.RangeCfg.FrequencyType;
                        model.RangeModel.EveryXMinutes = cfg.RangeCfg.EveryXMinutes;
                        model.RangeModel.EveryXHours = cfg.RangeCfg.EveryXHours;

                        // Range schedules copy only minute and hour intervals plus their day/time
                        // windows.
                        Convert(model.RangeModel.DayTimeXModel, cfg.RangeCfg.DayTimeXCfg);
                        break;
                }

                // The group is assigned before the equivalence test, so the model compared in
                // ApplyExistingSchedule already carries the Imported group.
                model.GroupAssignmentsModel.AddId(importGroupModel.Id);

                // An equivalent existing schedule takes the place of this one, and the freshly
                // built model is discarded.
                if (ApplyExistingSchedule(model, cfg))
                {
                    Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.SCHEDULE, cfg.Name));
                    continue;
                }

                // A name clash with a schedule that is not equivalent gets the next free name, so
                // the existing schedule is left untouched.
                if (SchedulesObject.Instance.dat.GetItem(model.Name) != null)
                {
                    model.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(SchedulesObject.Instance.dat.Items, model.Name);
                }

                if (model.IsNew)
                {
                    SchedulesObject.Instance.Create(sender, model);
                    Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.SCHEDULE, model));
                }
                else
                {
                    SchedulesObject.Instance.Update(sender, model);
                    Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.SCHEDULE, model));
                }

                scheduleMappings.Add(cfg.Id, model);
            }
        }

        /// <summary>
        /// Scans existing schedules for the first one IsEquivalent to the new model. On a hit it
        /// maps the legacy id to that schedule, unless the id is already mapped, and returns true;
        /// otherwise it returns false and maps nothing.
        /// </summary>
        private bool ApplyExistingSchedule(ServerManagerLibrary.ScheduleModel model, ServerManager.Lib.Schedules.ScheduleCfg cfg)
        {
            foreach (var m in SchedulesObject.Instance.dat.Items)
            {
                if (m.IsEquivalent(model))
                {
                    if (!scheduleMappings.ContainsKey(cfg.Id))
                    {
                        scheduleMappings.Add(cfg.Id, m);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns an existing equivalent schedule, or saves this one under a name generated from
        /// its values, made unique when taken. Only a new model is put into the given import group;
        /// an existing one is updated without touching its groups, and no legacy mapping is
        /// recorded.
        /// </summary>
        private ServerManagerLibrary.ScheduleModel CreateNewScheduleModel(ServerManagerLibrary.ScheduleModel m, ServerManagerLibrary.GroupModel scheduleImportGroupModel)
        {
            var existing = GetExistingSchedule(m);
            if (existing != null)
            {
                return existing;
            }

            m.Name = m.GenerateNameFromValues();
            existing = SchedulesObject.Instance.dat.GetItem(m.Name);
            if (existing != null)
            {
                m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(SchedulesObject.Instance.dat.Items, m.Name);
            }

            if (m.IsNew)
            {
                m.GroupAssignmentsModel.AddId(scheduleImportGroupModel.Id);
                SchedulesObject.Instance.Create(sender, m);
                Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.SCHEDULE, m));
            }
            else
            {
                SchedulesObject.Instance.Update(sender, m);
                Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.SCHEDULE, m));
            }

            return m;
        }

        /// <summary>
        /// Linear scan; the first equivalent schedule wins and null means none.
        /// </summary>
        private ServerManagerLibrary.ScheduleModel GetExistingSchedule(ServerManagerLibrary.ScheduleModel model)
        {
            foreach (var m in SchedulesObject.Instance.dat.Items)
            {
                if (m.IsEquivalent(model))
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Appends each legacy day/time window as a new item with its begin and end day, hour and
        /// minute.
        /// </summary>
        private void Convert(ServerManagerLibrary.DayTimeXModel m, ServerManager.Lib.Schedules.DayTimeXCfg lm)
        {
            if (lm == null || lm.Items == null)
            {
                // report cfg may be null
                return;
            }

            foreach (var legacyItem in lm.Items)
            {
                ServerManagerLibrary.DayTimeXItemModel item = new ServerManagerLibrary.DayTimeXItemModel
                {
                    BeginDay = legacyItem.BeginDay,
                    BeginHour = legacyItem.BeginHour,
                    BeginMinute = legacyItem.BeginMinute,
                    EndDay = legacyItem.EndDay,
                    EndHour = legacyItem.EndHour,
                    EndMinute = legacyItem.EndMinute,
                };
                m.Add(item, true);
            }
        }

        /// <summary>
        /// Collects the legacy schedule ids worth importing: main and failure schedules of
        /// templates that are enabled or set to re-enable automatically, plus the schedules of
        /// every report and auto-config regardless of their state. Id 0 means no schedule and is
        /// never added.
        /// </summary>
        private HashSet<uint> GetReferencedScheduleIds()
        {
            var results = new HashSet<uint>();

            var templatesDat = new ServerManager.Lib.Dat.TemplatesDat(path);
            foreach (var tplCfg in templatesDat.Items)
            {
                // Templates that are disabled and will not re-enable contribute no schedules, so a
                // schedule used only by them is not imported.
                if (tplCfg.EnableDisableCfg.Enabled || tplCfg.EnableDisableCfg.AutoReEnable)
                {
                    if (tplCfg.BaseCfg.SchedulesCfg.ScheduleId > 0)
                    {
                        if (!results.Contains(tplCfg.BaseCfg.SchedulesCfg.ScheduleId))
                        {
                            results.Add(tplCfg.BaseCfg.SchedulesCfg.ScheduleId);
                        }
                    }
                    if (tplCfg.BaseCfg.SchedulesCfg.FailureScheduleId > 0)
                    {
                        if (!results.Contains(tplCfg.BaseCfg.SchedulesCfg.FailureScheduleId))
                        {
                            results.Add(tplCfg.BaseCfg.SchedulesCfg.FailureScheduleId);
                        }
                    }
                }
            }

            // Report schedules are collected without any enabled check.
            var reportsDat = new ServerManager.Lib.Dat.ReportsDat(path);
            foreach (var rptCfg in reportsDat.Items)
            {
                if (rptCfg.ScheduleId > 0)
                {
                    if (!results.Contains(rptCfg.ScheduleId))
                    {
                        results.Add(rptCfg.ScheduleId);
                    }
                }
            }

            // Auto-config schedules are also collected unconditionally.
            var autoConfigsDat = new ServerManager.Lib.Dat.AutoConfigsDat(path);
            foreach (var autoConfigCfg in autoConfigsDat.Items)
            {
                if (autoConfigCfg.ScheduleId > 0)
                {
                    if (!results.Contains(autoConfigCfg.ScheduleId))
                    {
                        results.Add(autoConfigCfg.ScheduleId);
                    }
                }
            }
            return results;
        }


        /// <summary>
        /// Imports the referenced legacy actions, converting each legacy action type to its current
        /// type and copying its settings, then reuses an equivalent existing action or creates one
        /// in the Imported action group. Each is recorded in actionMappings under its legacy id.
        /// </summary>
        private void ImportActions(ServerManagerLibrary.GroupModel importGroupModel)
        {
            var referencedActionIds = GetReferencedActionIds();

            var legacyDat = new ServerManager.Lib.Dat.ActionsDat(path);
            foreach (var id in referencedActionIds)
            {
                var cfg = legacyDat.Get(id);
                if (cfg == null)
                {
                    continue;
                }

                ServerManagerLibrary.ActionModel m = new ServerManagerLibrary.ActionModel
                {
                    Name = cfg.Name,
                    Description = cfg.Description
                };

                // A legacy type without a case keeps the ActionModel defaults and still goes on to
                // the equivalence check and save.
                switch (cfg.Type)
                {
                    case ServerManager.Lib.Actions.ActionTypes.Email:
                        m.Type = ServerManagerLibrary.ActionTypes.Email;
                        // The cast relies on TypeModel matching the Type just assigned; a mismatch
                        // would throw InvalidCastException and end the import.
                        ServerManagerLibrary.EmailActionModel emailAction = (ServerManagerLibrary.EmailActionModel)m.TypeModel;
                        var emailLegacyAction = (ServerManager.Lib.Actions.Email.EmailCfg)cfg.BaseCfg;
                        foreach (var legacyEmailItem in emailLegacyAction.Addresses)
                        {
                            // Every legacy address is added to the new address list.
                            emailAction.Addresses.Add(legacyEmailItem, true);
                        }
                        emailAction.AddressOptions = emailLegacyAction.AddressOptions;
                        emailAction.AttachFiles = emailLegacyAction.AttachFiles;
                        emailAction.Compress = emailLegacyAction.Compress;
                        // Script emails are turned into default emails; every other email type
                        // passes through unchanged.
                        emailAction.EmailType = emailLegacyAction.EmailType == ServerManagerLibrary.EmailTypes.Script ? ServerManagerLibrary.EmailTypes.Default : emailLegacyAction.EmailType;
                        emailAction.FileType = emailLegacyAction.FileType;
                        emailAction.HtmlTemplate = emailLegacyAction.HtmlTemplate;
                        emailAction.Subject = emailLegacyAction.Subject;
                        emailAction.TextMessage = emailLegacyAction.TextMessage;
                        emailAction.Unicode = emailLegacyAction.Unicode;
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.Database:
                        Log(XPlatformShared.Level.Medium, "Action not imported.".AppendKvp(Resources.NAME, cfg.Name));
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.EventLog:
                        m.Type = ServerManagerLibrary.ActionTypes.EventLog;
                        ServerManagerLibrary.EventLogActionModel eventLogAction = (ServerManagerLibrary.EventLogActionModel)m.TypeModel;
                        var eventLogLegacyAction = (EventLogEntryCfg)cfg.BaseCfg;
                        // Category and event id are narrowed to ushort for the current model.
                        eventLogAction.Category = (ushort)eventLogLegacyAction.Category;
                        eventLogAction.EventId = (ushort)eventLogLegacyAction.EventId;
                        eventLogAction.Host = eventLogLegacyAction.Computer;
                        // Entry type becomes a severity level through MapLevel.
                        eventLogAction.Level = MapLevel(eventLogLegacyAction.EntryType);
                        eventLogAction.Log = eventLogLegacyAction.LogName;
                        eventLogAction.Message = eventLogLegacyAction.Message;
                        eventLogAction.Source = eventLogLegacyAction.Source;
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.File:
                        m.Type = ServerManagerLibrary.ActionTypes.File;
                        ServerManagerLibrary.FileActionModel fileAction = (ServerManagerLibrary.FileActionModel)m.TypeModel;
                        var fileLegacyAction = (FileCfg)cfg.BaseCfg;
                        fileAction.FileName = fileLegacyAction.FileName;
                        fileAction.HtmlTemplate = fileLegacyAction.HtmlTemplate;
                        fileAction.SaveOptions = fileLegacyAction.SaveOptions;
                        fileAction.Unicode = fileLegacyAction.Unicode;
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.ManageProcess:
                        // Managed processes become execute-process actions; start, stop and
                        // restart map one to one, and any other legacy function leaves the default
                        // executable action type.
                        m.Type = ServerManagerLibrary.ActionTypes.ExecuteProcess;
                        ServerManagerLibrary.ExecutableActionModel processAction = (ServerManagerLibrary.ExecutableActionModel)m.TypeModel;
                        var processLegacyAction = (ManageProcessCfg)cfg.BaseCfg;
                        processAction.FileName = processLegacyAction.FileName;
                        switch (processLegacyAction.Function)
                        {
                            case ServerManager.Lib.Actions.ManageProcess.ProcessFunction.Restart:
                                processAction.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Restart;
                                break;
                            case ServerManager.Lib.Actions.ManageProcess.ProcessFunction.Start:
                                processAction.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Start;
                                break;
                            case ServerManager.Lib.Actions.ManageProcess.ProcessFunction.Stop:
                                processAction.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Stop;
                                break;
                        }
                        processAction.Arguments = processLegacyAction.Args;
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.ManageService:
                        // Managed services become service actions with the same start, stop and
                        // restart mapping.
                        m.Type = ServerManagerLibrary.ActionTypes.Service;
                        ServerManagerLibrary.ServiceActionModel serviceAction = (ServerManagerLibrary.ServiceActionModel)m.TypeModel;
                        var serviceLegacyAction = (ManageServiceCfg)cfg.BaseCfg;
                        serviceAction.Key = serviceLegacyAction.Key;
                        serviceAction.Name = serviceLegacyAction.Name;
                        switch (serviceLegacyAction.Function)
                        {
                            case ServerManager.Lib.Actions.ManageService.ServiceFunction.Restart:
                                serviceAction.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Restart;
                                break;
                            case ServerManager.Lib.Actions.ManageService.ServiceFunction.Start:
                                serviceAction.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Start;
                                break;
                            case ServerManager.Lib.Actions.ManageService.ServiceFunction.Stop:
                                serviceAction.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Stop;
                                break;
                        }
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.MessageBox:
                        // Message boxes become desktop actions carrying only the message text.
                        m.Type = ServerManagerLibrary.ActionTypes.Desktop;
                        ServerManagerLibrary.DesktopActionModel userpopupAction = (ServerManagerLibrary.DesktopActionModel)m.TypeModel;
                        var userpopupLegacyAction = (MessageCfg)cfg.BaseCfg;
                        userpopupAction.Message = userpopupLegacyAction.Message;
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.SMS:
                        // SMS actions copy the gateway URL, credentials, API id, message and type,
                        // then every phone number.
                        m.Type = ServerManagerLibrary.ActionTypes.Sms;
                        ServerManagerLibrary.SmsActionModel smsAction = (ServerManagerLibrary.SmsActionModel)m.TypeModel;
                        var smsLegacyAction = (ServerManager.Lib.Actions.Sms.SmsCfg)cfg.BaseCfg;
                        smsAction.Url = smsLegacyAction.Url;
                        smsAction.UserName = smsLegacyAction.UserName;
                        smsAction.Pswd = smsLegacyAction.Pswd;
                        smsAction.ApiId = smsLegacyAction.ApiId;
                        smsAction.Message = smsLegacyAction.Message;
                        smsAction.SmsType = smsLegacyAction.SmsType;
                        foreach (var phoneNumber in smsLegacyAction.PhoneNumbers)
                        {
                            smsAction.PhoneNumbers.Add(phoneNumber, true);
                        }
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.SnmpTrap:
                        // SNMP trap actions carry only the message text.
                        m.Type = ServerManagerLibrary.ActionTypes.SnmpTrap;
                        ServerManagerLibrary.SnmpTrapActionModel snmpTrapAction = (ServerManagerLibrary.SnmpTrapActionModel)m.TypeModel;
                        var snmpTrapLegacyAction = (ServerManager.Lib.Actions.SnmpTrap.SnmpTrapCfg)cfg.BaseCfg;
                        snmpTrapAction.Message = snmpTrapLegacyAction.Message;
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.Sound:
                        // Sound actions also become desktop actions, with sound switched on and
                        // the legacy file as the sound file.
                        m.Type = ServerManagerLibrary.ActionTypes.Desktop;
                        ServerManagerLibrary.DesktopActionModel soundAction = (ServerManagerLibrary.DesktopActionModel)m.TypeModel;
                        var soundLegacyAction = (SoundCfg)cfg.BaseCfg;
                        soundAction.IsSoundEnabled = true;
                        soundAction.SoundFileName = soundLegacyAction.FileName;
                        break;

                    case ServerManager.Lib.Actions.ActionTypes.Syslog:
                        // Syslog actions copy the destination host and port, facility, priority,
                        // message and the set-priority flag.
                        m.Type = ServerManagerLibrary.ActionTypes.Syslog;
                        ServerManagerLibrary.SyslogActionModel syslogAction = (ServerManagerLibrary.SyslogActionModel)m.TypeModel;
                        var syslogLegacyAction = (SyslogCfg)cfg.BaseCfg;
                        syslogAction.Host = syslogLegacyAction.Host;
                        syslogAction.Port = syslogLegacyAction.Port;
                        syslogAction.Facility = syslogLegacyAction.Facility;
                        syslogAction.Priority = syslogLegacyAction.Priority;
                        syslogAction.Message = syslogLegacyAction.Message;
                        syslogAction.SetPriority = syslogLegacyAction.SetPriority;
                        break;
                }

                m.GroupAssignmentsModel.AddId(importGroupModel.Id);

                // The equivalence test sees the finished model, Imported group included.
                if (ApplyExistingAction(m, cfg))
                {
                    Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.ACTION, cfg.Name));
                    continue;
                }

                // A name clash with a different action gets the next free name.
                if (ActionsObject.Instance.dat.GetItem(m.Name) != null)
                {
                    m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(ActionsObject.Instance.dat.Items, m.Name);
                }

                if (m.IsNew)
                {
                    ActionsObject.Instance.Create(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.ACTION, m));
                }
                else
                {
                    ActionsObject.Instance.Update(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.ACTION, m));
                }

                // Ids come from a HashSet and a reused action returned earlier, so each legacy id
                // is added once here.
                actionMappings.Add(cfg.Id, m);
            }
        }

        /// <summary>
        /// Scans existing actions for the first one IsEquivalent to the new model; on a hit it maps
        /// the legacy id to that action unless already mapped and returns true.
        /// </summary>
        private bool ApplyExistingAction(ServerManagerLibrary.ActionModel model, ServerManager.Lib.Actions.ActionCfg cfg)
        {
            foreach (var m in ActionsObject.Instance.dat.Items)
            {
                if (m.IsEquivalent(model))
                {
                    if (!actionMappings.ContainsKey(cfg.Id))
                    {
                        actionMappings.Add(cfg.Id, m);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Used by the file consolidation conversion to create service and process actions that
        /// have no legacy counterpart. It returns an equivalent existing action when there is one,
        /// otherwise saves this one under a generated, unique name; it never touches
        /// actionMappings, since there is no legacy id.
        /// </summary>
        private ServerManagerLibrary.ActionModel CreateNewActionModel(ServerManagerLibrary.ActionModel m, ServerManagerLibrary.GroupModel actionImportGroupModel)
        {
            var existing = GetExistingAction(m);
            if (existing != null)
            {
                return existing;
            }

            m.Name = m.GenerateNameFromValues();
            existing = ActionsObject.Instance.dat.GetItem(m.Name);
            if (existing != null)
            {
                m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(ActionsObject.Instance.dat.Items, m.Name);
            }

            if (m.IsNew)
            {
                m.GroupAssignmentsModel.AddId(actionImportGroupModel.Id);
                ActionsObject.Instance.Create(sender, m);
                Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.ACTION, m));
            }
            else
            {
                ActionsObject.Instance.Update(sender, m);
                Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.ACTION, m));
            }

            return m;
        }

        /// <summary>
        /// Linear scan of existing actions; the first equivalent one is returned and null means
        /// none.
        /// </summary>
        private ServerManagerLibrary.ActionModel GetExistingAction(ServerManagerLibrary.ActionModel model)
        {
            foreach (var m in ActionsObject.Instance.dat.Items)
            {
                if (m.IsEquivalent(model))
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps Windows event entry types to severity: Information to Low, Warning to Medium, Error
        /// to High. Success and failure audits, and any other value, fall back to Low.
        /// </summary>
        private XPlatformShared.Level MapLevel(System.Diagnostics.EventLogEntryType entryType)
        {
            switch (entryType)
            {
                case EventLogEntryType.Information:
                    return XPlatformShared.Level.Low;

                case EventLogEntryType.Warning:
                    return XPlatformShared.Level.Medium;

                case EventLogEntryType.Error:
                    return XPlatformShared.Level.High;
            }

            return XPlatformShared.Level.Low;
        }

        /// <summary>
        /// Collects the legacy action ids referenced by enabled or auto re-enabling templates,
        /// covering their complete, error and recovery lists plus the type-specific critical,
        /// warning, trigger and filter-action lists, and by every report's complete and error
        /// lists. Ids referenced from nowhere else, auto-configs included, are not gathered, so
        /// such actions are not imported.
        /// </summary>
        private HashSet<uint> GetReferencedActionIds()
        {
            var results = new HashSet<uint>();

            var templatesDat = new ServerManager.Lib.Dat.TemplatesDat(path);
            foreach (var tplCfg in templatesDat.Items)
            {
                if (tplCfg.EnableDisableCfg.Enabled || tplCfg.EnableDisableCfg.AutoReEnable)
                {
                    foreach (var id in tplCfg.BaseCfg.CompleteActionIdsCfg.Ids)
                    {
                        if (!results.Contains(id))
                        {
                            results.Add(id);
                        }
                    }
                    foreach (var id in tplCfg.BaseCfg.ErrorActionsCfg.ActionIdsCfg.Ids)
                    {
                        if (!results.Contains(id))
                        {
                            results.Add(id);
                        }
                    }
                    foreach (var id in tplCfg.BaseCfg.RecoveryActionIdsCfg.Ids)
                    {
                        if (!results.Contains(id))
                        {
                            results.Add(id);
                        }
                    }

                    // Only the first matching template type contributes its extra lists, as the
                    // type tests form one else-if chain.
                    if (tplCfg.BaseCfg is ServerManager.Lib.Templates.SnmpTraps.SnmpTrapTemplateCfg snmpTrapTemplateCfg)
                    {
                        // SNMP trap and directory watcher templates have only a trigger list,
                        // passed in the warning slot; SMART templates pass theirs in the critical
                        // slot. Either slot may be null.
                        AddReferencedActionsIds(results, null, snmpTrapTemplateCfg.TriggerActionsCfg);
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.WindowsSslCertExpiration.WindowsSslCertExpirationTemplateCfg sslTemplateCfg)
                    {
                        AddReferencedActionsIds(results, sslTemplateCfg.CriticalActionsCfg, sslTemplateCfg.WarningActionsCfg);
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.DigitalSignatureExpiration.DigitalSignatureExpirationTemplateCfg digitalSignatureTemplateCfg)
                    {
                        AddReferencedActionsIds(results, digitalSignatureTemplateCfg.CriticalActionsCfg, digitalSignatureTemplateCfg.WarningActionsCfg);
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.DiskMonitors.DirectorySize.DirectorySizeTemplateCfg dirSizeTemplateCfg)
                    {
                        AddReferencedActionsIds(results, dirSizeTemplateCfg.CriticalActionsCfg, dirSizeTemplateCfg.WarningActionsCfg);
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.DiskMonitors.DirectorySizeWatcher.DirectorySizeWatcherTemplateCfg dirsizeWatcherTemplateCfg)
                    {
                        AddReferencedActionsIds(results, dirsizeWatcherTemplateCfg.CriticalActionsCfg, dirsizeWatcherTemplateCfg.WarningActionsCfg);
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.DiskMonitors.DirectoryWatcher.DirectoryWatcherTemplateCfg dirWatcherTemplateCfg)
                    {
                        AddReferencedActionsIds(results, null, dirWatcherTemplateCfg.TriggerActionsCfg);
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.DiskMonitors.DiskSpace.DiskSpaceTemplateCfg diskSpaceTemplateCfg)
                    {
                        AddReferencedActionsIds(results, diskSpaceTemplateCfg.CriticalActionsCfg, diskSpaceTemplateCfg.WarningActionsCfg);
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.DiskMonitors.FileCount.FileCountTemplateCfg fileCountTemplateCfg)
                    {
                        AddReferencedActionsIds(results, fileCountTemplateCfg.CriticalActionsCfg, fileCountTemplateCfg.WarningActionsCfg);
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.DiskMonitors.Smart.SmartTemplateCfg smartTemplateCfg)
                    {
                        AddReferencedActionsIds(results, smartTemplateCfg.TriggerActionsCfg, null);
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.LogMonitors.EventLog.Consolidation.EventLogConsolidationTemplateCfg eventLogConsolidationTemplateCfg)
                    {
                        // Consolidation and monitor log templates nest action ids per log or per
                        // mask, then per filter-action assignment.
                        foreach (var logCfg in eventLogConsolidationTemplateCfg.LogCfgs)
                        {
                            foreach (var faaCfg in logCfg.FaaCfgCollection.FaaCfgs)
                            {
                                foreach (var id in faaCfg.ActionIdsCfg.Ids)
                                {
                                    if (!results.Contains(id))
                                    {
                                        results.Add(id);
                                    }
                                }
                            }
                        }
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.LogMonitors.EventLog.Monitor.EventLogMonitorTemplateCfg eventLogMonitorTemplateCfg)
                    {
                        foreach (var logCfg in eventLogMonitorTemplateCfg.LogCfgs)
                        {
                            foreach (var faaCfg in logCfg.FaaCfgCollection.FaaCfgs)
                            {
                                foreach (var id in faaCfg.ActionIdsCfg.Ids)
                                {
                                    if (!results.Contains(id))
                                    {
                                        results.Add(id);
                                    }
                                }
                            }
                        }
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.LogMonitors.TextLog.Consolidation.TextLogConsolidationTemplateCfg textLogConsolidationTemplateCfg)
                    {
                        foreach (var maskCfg in textLogConsolidationTemplateCfg.MaskCfgs)
                        {
                            foreach (var faaCfg in maskCfg.FaaCfgCollection.FaaCfgs)
                            {
                                foreach (var id in faaCfg.ActionIdsCfg.Ids)
                                {
                                    if (!results.Contains(id))
                                    {
                                        results.Add(id);
                                    }
                                }
                            }
                        }
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.LogMonitors.TextLog.Monitor.TextLogMonitorTemplateCfg textLogMonitorTemplateCfg)
                    {
                        foreach (var maskCfg in textLogMonitorTemplateCfg.MaskCfgs)
                        {
                            foreach (var faaCfg in maskCfg.FaaCfgCollection.FaaCfgs)
                            {
                                foreach (var id in faaCfg.ActionIdsCfg.Ids)
                                {
                                    if (!results.Contains(id))
                                    {
                                        results.Add(id);
                                    }
                                }
                            }
                        }
                    }
                    else if (tplCfg.BaseCfg is ServerManager.Lib.Templates.LogMonitors.Syslog.Monitor.SyslogMonitorTemplateCfg syslogMonitorTemplateCfg)
                    {
                        // Syslog monitors hold a single filter-action collection with no per-log
                        // level.
                        foreach (var faaCfg in syslogMonitorTemplateCfg.FaaCfgCollection.FaaCfgs)
                        {
                            foreach (var id in faaCfg.ActionIdsCfg.Ids)
                            {
                                if (!results.Contains(id))
                                {
                                    results.Add(id);
                                }
                            }
                        }
                    }
                }
            }

            // Report action lists are collected without an enabled check.
            var reportsDat = new ServerManager.Lib.Dat.ReportsDat(path);
            foreach (var rptCfg in reportsDat.Items)
            {
                foreach (var id in rptCfg.CompleteActionIdsCfg.Ids)
                {
                    if (!results.Contains(id))
                    {
                        results.Add(id);
                    }
                }
                foreach (var id in rptCfg.ErrorActionsCfg.ActionIdsCfg.Ids)
                {
                    if (!results.Contains(id))
                    {
                        results.Add(id);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Adds the ids of the critical and warning action lists to the set; a null list or an
        /// empty one contributes nothing.
        /// </summary>
        private void AddReferencedActionsIds(HashSet<uint> results, ActionsCfg criticalActionsCfg, ActionsCfg warningActionsCfg)
        {
            if (criticalActionsCfg != null && criticalActionsCfg.ActionIdsCfg.Ids.Count > 0)
            {
                foreach (var id in criticalActionsCfg.ActionIdsCfg.Ids)
                {
                    if (!results.Contains(id))
                    {
                        results.Add(id);
                    }
                }
            }
            if (warningActionsCfg != null && warningActionsCfg.ActionIdsCfg.Ids.Count > 0)
            {
                foreach (var id in warningActionsCfg.ActionIdsCfg.Ids)
                {
                    if (!results.Contains(id))
                    {
                        results.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Converts every legacy filter to a current filter model by type, then reuses an
        /// equivalent existing filter or saves a new one in the Imported filter group. Types that
        /// cannot be converted leave through continue, so they get no filterMappings entry and any
        /// report, auto-config or assignment reference to them is dropped.
        /// </summary>
        private void ImportFilters(ServerManagerLibrary.GroupModel importGroupModel)
        {
            var legacyDat = new ServerManager.Lib.Dat.FiltersDat(path);
            foreach (var cfg in legacyDat.Items)
            {
                ServerManagerLibrary.FilterModel m = new ServerManagerLibrary.FilterModel
                {
                    Name = cfg.Name,
                    Description = cfg.Description
                };

                switch (cfg.Type)
                {
                    case ServerManager.Lib.Filters.FilterTypes.ActiveDirectory:
                        m.Type = ServerManagerLibrary.FilterTypes.ActiveDirectory;
                        ServerManagerLibrary.GenericFilterModel adFilterModel = (ServerManagerLibrary.GenericFilterModel)m.TypeModel;
                        var adLegacyFilterCfg = (ServerManager.Lib.DirectoryServices.Filters.DirectoryServiceFilterCfg)cfg.BaseCfg;
                        // Only a top-level criteria group can be converted; any other legacy root
                        // skips this filter.
                        if (!(adLegacyFilterCfg.Group is ServerManager.Lib.DirectoryServices.Filters.CriteriaGroup childCfg))
                        {
                            // can't take advantage of legacy bug, report cannot be used
                            continue;
                        }

                        // The new model's nested type model must be a complex filter for the tree
                        // copy; otherwise the filter is skipped.
                        var childGroup = adFilterModel.TypeModel as ServerManagerLibrary.GenericComplexFilterModel;
                        if (childGroup == null)
                        {
                            continue;
                        }

                        // Copies the legacy criteria tree into the new root group recursively.
                        RecurseConvertDirectoryServicesFilter((ServerManagerLibrary.CriteriaGroup)childGroup.Group, childCfg);
                        break;

                    case ServerManager.Lib.Filters.FilterTypes.EventLogComplex:
                        m.Type = ServerManagerLibrary.FilterTypes.EventLog;
                        ServerManagerLibrary.EventLogFilterModel eventLogFilterModel = (ServerManagerLibrary.EventLogFilterModel)m.TypeModel;
                        // Complex legacy event log filters become the complex subtype of the event
                        // log filter.
                        eventLogFilterModel.Type = ServerManagerLibrary.FilterSubTypes.ComplexFilter;

                        var eventLogLegacyFilterCfg = (ServerManager.Lib.Logs.EventLogs.Filters.ComplexFilterCfg)cfg.BaseCfg;
                        if (!(eventLogLegacyFilterCfg.Group is ServerManager.Lib.Logs.Filters.CriteriaGroup logChildCfg))
                        {
                            // can't take advantage of legacy bug, report cannot be used
                            continue;
                        }

                        var complexLogChildGroup = eventLogFilterModel.TypeModel as ServerManagerLibrary.EventLogComplexFilterModel;
                        if (complexLogChildGroup == null)
                        {
                            continue;
                        }

                        // Same tree copy as for syslog and text logs, into the event log complex
                        // root.
                        RecurseConvertComplexLogFilter((ServerManagerLibrary.CriteriaGroup)complexLogChildGroup.Group, logChildCfg);
                        break;

                    case ServerManager.Lib.Filters.FilterTypes.EventLogSimple:
                        m.Type = ServerManagerLibrary.FilterTypes.EventLog;
                        ServerManagerLibrary.EventLogFilterModel seventLogFilterModel = (ServerManagerLibrary.EventLogFilterModel)m.TypeModel;
                        // Simple event log filters keep the simple subtype, with one criteria row
                        // per legacy criterion.
                        seventLogFilterModel.Type = ServerManagerLibrary.FilterSubTypes.SimpleFilter;
                        var eventLogSimpleLegacyFilterCfg = (ServerManager.Lib.Logs.EventLogs.Filters.SimpleFilterCfg)cfg.BaseCfg;
                        var eventLogSimpleFilterModel = seventLogFilterModel.TypeModel as ServerManagerLibrary.EventLogSimpleFilterModel;

                        if (eventLogSimpleFilterModel == null)
                        {
                            continue;
                        }

                        foreach (var eventLogCriteria in eventLogSimpleLegacyFilterCfg.Criteria)
                        {
                            ServerManagerLibrary.EventLogFilterCriteriaModel criteria = new ServerManagerLibrary.EventLogFilterCriteriaModel
                            {
                            };
                            // Include and Exclude map one to one; any other legacy visibility
                            // keeps the row's default.
                            switch (eventLogCriteria.Visibility)
                            {
                                case ServerManager.Lib.Logs.Filters.CriteriaVisibility.Include:
                                    criteria.Visibility = ServerManagerLibrary.FilterVisibiliyTypes.Include;
                                    break;

                                case ServerManager.Lib.Logs.Filters.CriteriaVisibility.Exclude:
                                    criteria.Visibility = ServerManagerLibrary.FilterVisibiliyTypes.Exclude;
                                    break;
                            }
                            // Sources, events and users are copied as the legacy strings, and each
                            // entry type is a separate switch.
                            criteria.Sources = eventLogCriteria.Source;
                            criteria.Events = eventLogCriteria.Event;
                            criteria.Users = eventLogCriteria.User;
                            criteria.Info = eventLogCriteria.Information;
                            criteria.Warning = eventLogCriteria.Warning;
                            criteria.Error = eventLogCriteria.Error;
                            criteria.SuccessAudit = eventLogCriteria.SuccessAudit;
                            criteria.FailureAudit = eventLogCriteria.FailureAudit;

                            eventLogSimpleFilterModel.CriteriaModels.Add(criteria, true);
                        }
                        break;

                    case ServerManager.Lib.Filters.FilterTypes.Syslog:
                        m.Type = ServerManagerLibrary.FilterTypes.Syslog;
                        ServerManagerLibrary.SyslogFilterModel syslogFilterModel = (ServerManagerLibrary.SyslogFilterModel)m.TypeModel;
                        // Syslog and text log filters always become complex filters using the
                        // shared log-criteria converter.
                        syslogFilterModel.Type = ServerManagerLibrary.FilterSubTypes.ComplexFilter;

                        var syslogLegacyFilterCfg = (ServerManager.Lib.Logs.Syslogs.Filters.ComplexFilterCfg)cfg.BaseCfg;
                        if (!(syslogLegacyFilterCfg.Group is ServerManager.Lib.Logs.Filters.CriteriaGroup syslogChildCfg))
                        {
                            // can't take advantage of legacy bug, report cannot be used
                            continue;
                        }

                        var complexSyslogChildGroup = syslogFilterModel.TypeModel as ServerManagerLibrary.GenericComplexFilterModel;
                        if (complexSyslogChildGroup == null)
                        {
                            continue;
                        }

                        RecurseConvertComplexLogFilter((ServerManagerLibrary.CriteriaGroup)complexSyslogChildGroup.Group, syslogChildCfg);
                        break;

                    case ServerManager.Lib.Filters.FilterTypes.TextLog:
                        m.Type = ServerManagerLibrary.FilterTypes.TextLog;
                        ServerManagerLibrary.TextLogFilterModel textLogFilterModel = (ServerManagerLibrary.TextLogFilterModel)m.TypeModel;
                        textLogFilterModel.Type = ServerManagerLibrary.FilterSubTypes.ComplexFilter;
                        var textLogLegacyFilterCfg = (ServerManager.Lib.Logs.TextLogs.Filters.ComplexFilterCfg)cfg.BaseCfg;
                        if (!(textLogLegacyFilterCfg.Group is ServerManager.Lib.Logs.Filters.CriteriaGroup syslogTextCfg))
                        {
                            // can't take advantage of legacy bug, report cannot be used
                            continue;
                        }

                        var complexTextLogChildGroup = textLogFilterModel.TypeModel as ServerManagerLibrary.GenericComplexFilterModel;
                        if (complexTextLogChildGroup == null)
                        {
                            continue;
                        }

                        RecurseConvertComplexLogFilter((ServerManagerLibrary.CriteriaGroup)complexTextLogChildGroup.Group, syslogTextCfg);
                        break;

                    case ServerManager.Lib.Filters.FilterTypes.CSV:
                        // CSV filters are logged at medium severity and skipped without a mapping.
                        Log(XPlatformShared.Level.Medium, "CSV Filter no longer supported.  Please contact EvriVio Software for more information.".AppendKvp(Resources.NAME, cfg.Name));
                        continue;

                    // Security group filters become complex event log filters: one event id
                    // criterion matching the listed group-change ids, plus a message-contains
                    // criterion when a group name was set.
                    case ServerManager.Lib.Filters.FilterTypes.EventLogAccountManagementSecurityGroup:
                        m.Type = ServerManagerLibrary.FilterTypes.EventLog;
                        ServerManagerLibrary.EventLogFilterModel eventAccountSecurityLogFilterModel = (ServerManagerLibrary.EventLogFilterModel)m.TypeModel;
                        eventAccountSecurityLogFilterModel.Type = ServerManagerLibrary.FilterSubTypes.ComplexFilter;
                        ServerManagerLibrary.EventLogComplexFilterModel eventAccountSecurityLogChildGroup = eventAccountSecurityLogFilterModel.TypeModel as ServerManagerLibrary.EventLogComplexFilterModel;
                        if (eventAccountSecurityLogChildGroup == null)
                        {
                            continue;
                        }

                        var eventAccountSecurityLegacyFilterCfg = (AccountManagementSecurityGroupFilterCfg)cfg.BaseCfg;

                        // The ids are joined with a comma and a space, so the criterion value
                        // reads "4727, 4728, …, 4764" and is compared with operand =.
                        int[] groupchangeEventIds = { 4727, 4728, 4729, 4730, 4731, 4732, 4733, 4734, 4735, 4737, 4754, 4755, 4756, 4757, 4758, 4764 };
                        ServerManagerLibrary.Criteria eidCriteria = new ServerManagerLibrary.Criteria
                        {
                            CriteriaType = ServerManagerLibrary.CriteriaType.EventId,
                            Operand = "=",
                            Value = string.Join(", ", groupchangeEventIds)
                        };
                        eventAccountSecurityLogChildGroup.Group.AddChild(eidCriteria);

                        if (!string.IsNullOrEmpty(eventAccountSecurityLegacyFilterCfg.GroupName))
                        {
                            eidCriteria = new ServerManagerLibrary.Criteria
                            {
                                CriteriaType = ServerManagerLibrary.CriteriaType.Message,
                                Operand = ServerManagerLibrary.BaseCriteria.CONTAINS,
                                Value = eventAccountSecurityLegacyFilterCfg.GroupName
                            };
                            eventAccountSecurityLogChildGroup.Group.AddChild(eidCriteria);
                        }
                        break;

                    // User account filters follow the same pattern, with the account-change id
                    // list and an optional message match on the user.
                    case ServerManager.Lib.Filters.FilterTypes.EventLogAccountManagementUserAccount:
                        m.Type = ServerManagerLibrary.FilterTypes.EventLog;
                        ServerManagerLibrary.EventLogFilterModel eventAccountUserLogFilterModel = (ServerManagerLibrary.EventLogFilterModel)m.TypeModel;
                        eventAccountUserLogFilterModel.Type = ServerManagerLibrary.FilterSubTypes.ComplexFilter;
                        ServerManagerLibrary.EventLogComplexFilterModel eventAccountUserLogChildGroup = eventAccountUserLogFilterModel.TypeModel as ServerManagerLibrary.EventLogComplexFilterModel;
                        if (eventAccountUserLogChildGroup == null)
                        {
                            continue;
                        }

                        var eventAccountUserLegacyFilterCfg = (AccountManagementFilterCfg)cfg.BaseCfg;

                        int[] userchangeEventIds = { 624, 626, 627, 628, 629, 630, 642, 644, 671, 684, 685, 4720, 4722, 4723, 4724, 4725, 4726, 4738, 4740, 4765, 4766, 4767, 4780, 4781, 4794, 5376, 5377 };
                        ServerManagerLibrary.Criteria uidCriteria = new ServerManagerLibrary.Criteria
                        {
                            CriteriaType = ServerManagerLibrary.CriteriaType.EventId,
                            Operand = "=",
                            Value = string.Join(", ", userchangeEventIds)
                        };
                        eventAccountUserLogChildGroup.Group.AddChild(uidCriteria);

                        if (!string.IsNullOrEmpty(eventAccountUserLegacyFilterCfg.User))
                        {
                            uidCriteria = new ServerManagerLibrary.Criteria
                            {
                                CriteriaType = ServerManagerLibrary.CriteriaType.Message,
                                Operand = ServerManagerLibrary.BaseCriteria.CONTAINS,
                                Value = eventAccountUserLegacyFilterCfg.User
                            };
                            eventAccountUserLogChildGroup.Group.AddChild(uidCriteria);
                        }
                        break;

                    // Failed logon filters build their event id list from the legacy flag set,
                    // preceded by a log-name criterion; optional user, workstation and failure
                    // text each become a message-contains criterion.
                    case ServerManager.Lib.Filters.FilterTypes.EventLogFailedLogon:
                        m.Type = ServerManagerLibrary.FilterTypes.EventLog;
                        ServerManagerLibrary.EventLogFilterModel eventFailedLogonLogFilterModel = (ServerManagerLibrary.EventLogFilterModel)m.TypeModel;
                        eventFailedLogonLogFilterModel.Type = ServerManagerLibrary.FilterSubTypes.ComplexFilter;
                        ServerManagerLibrary.EventLogComplexFilterModel eventFailedLogonLogChildGroup = eventFailedLogonLogFilterModel.TypeModel as ServerManagerLibrary.EventLogComplexFilterModel;
                        if (eventFailedLogonLogChildGroup == null)
                        {
                            continue;
                        }

                        var eventFailedLogonLegacyFilterCfg = (FailedLogonFilterCfg)cfg.BaseCfg;
                        List<int> eventFailedLogonIds = new List<int>();

                        // Each flag adds its ids independently; for example Kerberos together with
                        // NTLMAuthentication gives 672, 4768, 680, 4776 in that order. With no
                        // flag set the list is empty and the event id value is an empty string.
                        if ((eventFailedLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.Netlogon) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.Netlogon)
                        {
                            eventFailedLogonIds.Add(529);
                            eventFailedLogonIds.Add(530);
                            eventFailedLogonIds.Add(531);
                            eventFailedLogonIds.Add(532);
                            eventFailedLogonIds.Add(533);
                            eventFailedLogonIds.Add(534);
                            eventFailedLogonIds.Add(535);
                            eventFailedLogonIds.Add(539);
                        }
                        if ((eventFailedLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.Kerberos) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.Kerberos)
                        {
                            eventFailedLogonIds.Add(672);
                            eventFailedLogonIds.Add(4768);
                        }
                        if ((eventFailedLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.KerberosPreAuthentication) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.KerberosPreAuthentication)
                        {
                            eventFailedLogonIds.Add(675);
                            eventFailedLogonIds.Add(4771);
                        }
                        if ((eventFailedLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.NTLMAuthentication) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.NTLMAuthentication)
                        {
                            eventFailedLogonIds.Add(680);
                            eventFailedLogonIds.Add(4776);
                        }
                        if ((eventFailedLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.FailLogon) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.FailLogon)
                        {
                            eventFailedLogonIds.Add(4625);
                        }

                        // Log-name criterion with IntValue 16, added ahead of the event id
                        // criterion so it comes first in the group.
                        ServerManagerLibrary.Criteria securityCriteria = new ServerManagerLibrary.Criteria
                        {
                            CriteriaType = ServerManagerLibrary.CriteriaType.LogName,
                            Operand = "=",
                            IntValue = 16
                        };
                        eventFailedLogonLogChildGroup.Group.AddChild(securityCriteria);

                        ServerManagerLibrary.Criteria fleidCriteria = new ServerManagerLibrary.Criteria
                        {
                            CriteriaType = ServerManagerLibrary.CriteriaType.EventId,
                            Operand = "=",
                            Value = string.Join(", ", eventFailedLogonIds)
                        };
                        eventFailedLogonLogChildGroup.Group.AddChild(fleidCriteria);

                        // Each optional text field adds its own message-contains criterion, in the
                        // order user, workstation, failure.
                        if (!string.IsNullOrEmpty(eventFailedLogonLegacyFilterCfg.User))
                        {
                            fleidCriteria = new ServerManagerLibrary.Criteria
                            {
                                CriteriaType = ServerManagerLibrary.CriteriaType.Message,
                                Operand = ServerManagerLibrary.BaseCriteria.CONTAINS,
                                Value = eventFailedLogonLegacyFilterCfg.User
                            };
                            eventFailedLogonLogChildGroup.Group.AddChild(fleidCriteria);
                        }

                        if (!string.IsNullOrEmpty(eventFailedLogonLegacyFilterCfg.ClientWorkstation))
                        {
                            fleidCriteria = new ServerManagerLibrary.Criteria
                            {
                                CriteriaType = ServerManagerLibrary.CriteriaType.Message,
                                Operand = ServerManagerLibrary.BaseCriteria.CONTAINS,
                                Value = eventFailedLogonLegacyFilterCfg.ClientWorkstation
                            };
                            eventFailedLogonLogChildGroup.Group.AddChild(fleidCriteria);
                        }

                        if (!string.IsNullOrEmpty(eventFailedLogonLegacyFilterCfg.Failure))
                        {
                            fleidCriteria = new ServerManagerLibrary.Criteria
                            {
                                CriteriaType = ServerManagerLibrary.CriteriaType.Message,
                                Operand = ServerManagerLibrary.BaseCriteria.CONTAINS,
                                Value = eventFailedLogonLegacyFilterCfg.Failure
                            };
                            eventFailedLogonLogChildGroup.Group.AddChild(fleidCriteria);
                        }
                        break;

                    // Successful logon filters use the same layout, each flag adding one event id.
                    case ServerManager.Lib.Filters.FilterTypes.EventLogSuccessLogon:
                        m.Type = ServerManagerLibrary.FilterTypes.EventLog;
                        ServerManagerLibrary.EventLogFilterModel eventSuccessLogonLogFilterModel = (ServerManagerLibrary.EventLogFilterModel)m.TypeModel;
                        eventSuccessLogonLogFilterModel.Type = ServerManagerLibrary.FilterSubTypes.ComplexFilter;
                        ServerManagerLibrary.EventLogComplexFilterModel eventSuccessLogonLogChildGroup = eventSuccessLogonLogFilterModel.TypeModel as ServerManagerLibrary.EventLogComplexFilterModel;
                        if (eventSuccessLogonLogChildGroup == null)
                        {
                            continue;
                        }

                        var eventSuccessLogonLegacyFilterCfg = (SuccessLogonFilterCfg)cfg.BaseCfg;
                        List<int> eventSuccessLogonIds = new List<int>();

                        if ((eventSuccessLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Netlogon) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Netlogon)
                        {
                            eventSuccessLogonIds.Add(528);
                        }
                        if ((eventSuccessLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Ntlma) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Ntlma)
                        {
                            eventSuccessLogonIds.Add(538);
                        }
                        if ((eventSuccessLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.LogonWithExplicitCredentials) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.LogonWithExplicitCredentials)
                        {
                            eventSuccessLogonIds.Add(540);
                        }
                        if ((eventSuccessLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Workstation) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Workstation)
                        {
                            eventSuccessLogonIds.Add(551);
                        }
                        if ((eventSuccessLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.AccountLogon) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.AccountLogon)
                        {
                            eventSuccessLogonIds.Add(4624);
                        }
                        if ((eventSuccessLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.TerminalServiceDisconnected) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.TerminalServiceDisconnected)
                        {
                            eventSuccessLogonIds.Add(4634);
                        }
                        if ((eventSuccessLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.UserInitiatedLoggedOff) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.UserInitiatedLoggedOff)
                        {
                            eventSuccessLogonIds.Add(4647);
                        }
                        // The two Kerberos flags are separate: Kerberos adds 672 and
                        // KerberosPreAuthentication adds 4768.
                        if ((eventSuccessLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Kerberos) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Kerberos)
                        {
                            eventSuccessLogonIds.Add(672);
                        }
                        if ((eventSuccessLogonLegacyFilterCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.KerberosPreAuthentication) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.KerberosPreAuthentication)
                        {
                            eventSuccessLogonIds.Add(4768);
                        }

                        ServerManagerLibrary.Criteria securityLogCriteria = new ServerManagerLibrary.Criteria
                        {
                            CriteriaType = ServerManagerLibrary.CriteriaType.LogName,
                            Operand = "=",
                            IntValue = 16
                        };
                        eventSuccessLogonLogChildGroup.Group.AddChild(securityLogCriteria);

                        securityLogCriteria = new ServerManagerLibrary.Criteria
                        {
                            CriteriaType = ServerManagerLibrary.CriteriaType.EventId,
                            Operand = "=",
                            Value = string.Join(", ", eventSuccessLogonIds)
                        };
                        eventSuccessLogonLogChildGroup.Group.AddChild(securityLogCriteria);

                        if (!string.IsNullOrEmpty(eventSuccessLogonLegacyFilterCfg.User))
                        {
                            securityLogCriteria = new ServerManagerLibrary.Criteria
                            {
                                CriteriaType = ServerManagerLibrary.CriteriaType.Message,
                                Operand = ServerManagerLibrary.BaseCriteria.CONTAINS,
                                Value = eventSuccessLogonLegacyFilterCfg.User
                            };
                            eventSuccessLogonLogChildGroup.Group.AddChild(securityLogCriteria);
                        }

                        if (!string.IsNullOrEmpty(eventSuccessLogonLegacyFilterCfg.ClientWorkstation))
                        {
                            securityLogCriteria = new ServerManagerLibrary.Criteria
                            {
                                CriteriaType = ServerManagerLibrary.CriteriaType.Message,
                                Operand = ServerManagerLibrary.BaseCriteria.CONTAINS,
                                Value = eventSuccessLogonLegacyFilterCfg.ClientWorkstation
                            };
                            eventSuccessLogonLogChildGroup.Group.AddChild(securityLogCriteria);
                        }

                        // A valid logon type adds a nested group holding two event-data criteria
                        // for the logon type, the first scoped to the Logon Information group and
                        // the second, ORed, with no group, followed by a separate end-of-group
                        // marker.
                        if (eventSuccessLogonLegacyFilterCfg.LogonTypeIsValid)
                        {
                            ServerManagerLibrary.CriteriaGroup logonTypeCriteriaGroup = new ServerManagerLibrary.CriteriaGroup();
                            eventSuccessLogonLogChildGroup.Group.AddChild(logonTypeCriteriaGroup);

                            securityLogCriteria = new ServerManagerLibrary.Criteria
                            {
                                Operand = "=",
                                CriteriaType = ServerManagerLibrary.CriteriaType.EventDataValue,
                                UseRegEx = true
                            };
                            securityLogCriteria.GenericPropertyModel.Group = "Logon Information";
                            securityLogCriteria.GenericPropertyModel.Name = "Logon Type";
                            // The enum value is written as its number, so a logon type whose value
                            // is 3 gives "3".
                            securityLogCriteria.GenericPropertyModel.Value = ((int)eventSuccessLogonLegacyFilterCfg.LogonType).ToString();
                            logonTypeCriteriaGroup.AddChild(securityLogCriteria);

                            securityLogCriteria = new ServerManagerLibrary.Criteria
                            {
                                Logical = "OR",
                                Operand = "=",
                                CriteriaType = ServerManagerLibrary.CriteriaType.EventDataValue,
                                UseRegEx = true,
                            };
                            securityLogCriteria.GenericPropertyModel.Group = null;
                            securityLogCriteria.GenericPropertyModel.Name = "Logon Type";
                            securityLogCriteria.GenericPropertyModel.Value = ((int)eventSuccessLogonLegacyFilterCfg.LogonType).ToString();
                            logonTypeCriteriaGroup.AddChild(securityLogCriteria);

                            // end logontypegroup
                            ServerManagerLibrary.CriteriaGroup endLogonGroup = new ServerManagerLibrary.CriteriaGroup();
                            // The closing marker is added as a sibling after the nested group, not
                            // inside it.
                            endLogonGroup.IsEndOfGroup = true;
                            logonTypeCriteriaGroup = endLogonGroup;
                            eventSuccessLogonLogChildGroup.Group.AddChild(logonTypeCriteriaGroup);
                        }
                        break;

                    // Filter types without a case are skipped silently.
                    default:
                        continue;
                }

                // The group goes on before the equivalence test, as with schedules and actions.
                m.GroupAssignmentsModel.AddId(importGroupModel.Id);

                if (ApplyExistingFilter(m, cfg))
                {
                    Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.FILTER, cfg.Name));
                    continue;
                }

                if (FiltersObject.Instance.dat.GetItem(m.Name) != null)
                {
                    m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(FiltersObject.Instance.dat.Items, m.Name);
                }

                if (m.IsNew)
                {
                    FiltersObject.Instance.Create(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.FILTER, m));
                }
                else
                {
                    FiltersObject.Instance.Update(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.FILTER, m));
                }

                // Reached only for filters that were created or updated; reused ones were mapped
                // inside ApplyExistingFilter.
                filterMappings.Add(cfg.Id, m);
            }
        }

        /// <summary>
        /// Scans existing filters for the first one IsEquivalent to the new model; on a hit it maps
        /// the legacy id unless already mapped and returns true.
        /// </summary>
        private bool ApplyExistingFilter(ServerManagerLibrary.FilterModel filterModel, ServerManager.Lib.Filters.FilterCfg filterCfg)
        {
            foreach (var m in FiltersObject.Instance.dat.Items)
            {
                if (m.IsEquivalent(filterModel))
                {
                    if (!filterMappings.ContainsKey(filterCfg.Id))
                    {
                        filterMappings.Add(filterCfg.Id, m);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies a legacy directory-service criteria tree into a current group, depth-first.
        /// Nested groups become new groups attached to their parent with the legacy end-of-group
        /// flag; leaf criteria become generic complex criteria on the named attribute. Children of
        /// any other kind are ignored.
        /// </summary>
        private void RecurseConvertDirectoryServicesFilter(ServerManagerLibrary.CriteriaGroup childGroup, ServerManager.Lib.DirectoryServices.Filters.CriteriaGroup legacyChildGroup)
        {
            // Null or empty logical operators become empty strings; children follow the same rule.
            childGroup.Logical = string.IsNullOrEmpty(legacyChildGroup.Logical) ? string.Empty : legacyChildGroup.Logical;
            childGroup.Not = legacyChildGroup.Not;

            foreach (var legacyChildItem in legacyChildGroup.Children)
            {
                var childItemGroup = legacyChildItem.Value as ServerManager.Lib.DirectoryServices.Filters.CriteriaGroup;
                if (childItemGroup != null)
                {
                    ServerManagerLibrary.CriteriaGroup addGroup = new ServerManagerLibrary.CriteriaGroup(childGroup, childItemGroup.IsEndOfGroup)
                    {
                        Logical = string.IsNullOrEmpty(childItemGroup.Logical) ? string.Empty : childItemGroup.Logical,
                        Not = childItemGroup.Not,
                    };
                    childGroup.AddChild(addGroup);
                    RecurseConvertDirectoryServicesFilter(addGroup, childItemGroup);
                    continue;
                }

                var c = legacyChildItem.Value as ServerManager.Lib.DirectoryServices.Filters.Criteria;
                if (c != null)
                {
                    ServerManagerLibrary.GenericComplexCriteria addCriteria = new ServerManagerLibrary.GenericComplexCriteria();
                    addCriteria.GenericPropertyModel.Name = c.Attribute;
                    addCriteria.GenericPropertyModel.DataType = ServerManagerLibrary.DataTypeExtensions.ToDataTableDataType(c.DataType);
                    addCriteria.Operand = c.Operand;
                    // The value string is normalized by data type: an Int value of "007" is parsed
                    // and written back as "7", and one that is not an integer makes int.Parse
                    // throw FormatException; Bool becomes "True" or "False"; DateTime is read as
                    // ticks and written in the round-trip "o" format. Other data types leave the
                    // value unset.
                    switch (c.DataType)
                    {
                        case ServerManagerLibrary.DataTypes.Int:
                            addCriteria.GenericPropertyModel.Value = int.Parse(c.StringValue).ToString();
                            break;
                        case ServerManagerLibrary.DataTypes.String:
                            addCriteria.GenericPropertyModel.Value = c.StringValue;
                            break;
                        case ServerManagerLibrary.DataTypes.Bool:
                            addCriteria.GenericPropertyModel.Value = c.BoolValue.ToString();
                            break;
                        case ServerManagerLibrary.DataTypes.DateTime:
                            // The DateTime built from ticks has Kind Unspecified, so the "o"
                            // string carries no offset.
                            addCriteria.GenericPropertyModel.Value = new DateTime(c.DateTimeValue).ToString("o");
                            break;
                    }
                    addCriteria.MatchCase = c.MatchCase;
                    addCriteria.UseRegEx = c.UseRegEx;
                    addCriteria.Logical = string.IsNullOrEmpty(c.Logical) ? string.Empty : c.Logical;
                    addCriteria.Not = c.Not;
                    childGroup.AddChild(addCriteria);
                }
            }
        }

        /// <summary>
        /// Same depth-first copy for event log, syslog and text log criteria trees. A group with no
        /// children list keeps only its logical operator and Not flag.
        /// </summary>
        private void RecurseConvertComplexLogFilter(ServerManagerLibrary.CriteriaGroup childGroup, ServerManager.Lib.Logs.Filters.CriteriaGroup legacyChildGroup)
        {
            childGroup.Logical = string.IsNullOrEmpty(legacyChildGroup.Logical) ? string.Empty : legacyChildGroup.Logical;
            childGroup.Not = legacyChildGroup.Not;

            if (legacyChildGroup.Children == null)
            {
                return;
            }

            foreach (var legacyChildItem in legacyChildGroup.Children)
            {
                var childItemGroup = legacyChildItem.Value as ServerManager.Lib.Logs.Filters.CriteriaGroup;
                if (childItemGroup != null)
                {
                    ServerManagerLibrary.CriteriaGroup addGroup = new ServerManagerLibrary.CriteriaGroup(childGroup, childItemGroup.IsEndOfGroup)
                    {
                        Logical = string.IsNullOrEmpty(childItemGroup.Logical) ? string.Empty : childItemGroup.Logical,
                        Not = childItemGroup.Not,
                    };
                    childGroup.AddChild(addGroup);
                    RecurseConvertComplexLogFilter(addGroup, childItemGroup);
                    continue;
                }

                var c = legacyChildItem.Value as ServerManager.Lib.Logs.Filters.Criteria;
                if (c != null)
                {
                    // Leaf criteria are built with the parent group and also added to it; type,
                    // values, operand, case, regex, logical, Not and column all come over.
                    ServerManagerLibrary.Criteria addCriteria = new ServerManagerLibrary.Criteria(childGroup)
                    {
                        CriteriaType = c.CriteriaType,
                        Value = c.Value,
                        IntValue = c.IntValue,
                        ByteValues = c.ByteValues,
                        Operand = c.Operand,
                        MatchCase = c.MatchCase,
                        UseRegEx = c.UseRegEx,
                        Logical = string.IsNullOrEmpty(c.Logical) ? string.Empty : c.Logical,
                        Not = c.Not,
                        Column = c.Column
                    };
                    childGroup.AddChild(addCriteria);
                }
            }
        }

        /// <summary>
        /// Converts legacy data providers by type and role, skipping history and action-output
        /// roles and Oracle providers with a medium-severity log entry. Log repository and archive
        /// providers are merged into the current primary and archive providers; other roles are
        /// matched by name or equivalence before a new provider is created.
        /// </summary>
        private void ImportDataProviders()
        {
            var legacyDat = new ServerManager.Lib.Dat.DataProvidersDat(path);
            foreach (var cfg in legacyDat.Items)
            {
                // The role filter runs first, so skipped roles never reach the type switch.
                switch (cfg.Role)
                {
                    case ServerManager.Lib.Data.DataProviderRoles.History:
                        Log(XPlatformShared.Level.Medium, "Data Provider not imported.  History import not supported.".AppendKvp(Resources.NAME, cfg.Name));
                        continue;

                    case ServerManager.Lib.Data.DataProviderRoles.ActionOutput:
                        Log(XPlatformShared.Level.Medium, "Data Provider not imported.  Action output is no longer supported.".AppendKvp(Resources.NAME, cfg.Name));
                        continue;
                }

                ServerManagerLibrary.DataProviderModel m = new ServerManagerLibrary.DataProviderModel
                {
                    Name = cfg.Name,
                    Description = cfg.Description
                };

                // A type with no case keeps the model's default type and still continues.
                switch (cfg.BaseCfg.Type)
                {
                    case ServerManager.Lib.Data.DataProviderTypes.FileSystem:
                        m.Type = ServerManagerLibrary.DataProviderTypes.FileSystem;
                        break;

                    case ServerManager.Lib.Data.DataProviderTypes.MySQL:
                        m.Type = ServerManagerLibrary.DataProviderTypes.MySql;
                        break;

                    case ServerManager.Lib.Data.DataProviderTypes.SqlServer:
                        m.Type = ServerManagerLibrary.DataProviderTypes.SqlServer;
                        break;

                    case ServerManager.Lib.Data.DataProviderTypes.Oracle:
                        Log(XPlatformShared.Level.Medium, "Data Provider not imported.  Oracle data provider no longer supported.".AppendKvp(Resources.NAME, cfg.Name));
                        continue;
                }

                // Role is written on TypeModel, after Type has been set.
                switch (cfg.Role)
                {
                    case ServerManager.Lib.Data.DataProviderRoles.LogRepository:
                        m.TypeModel.Role = ServerManagerLibrary.DataProviderRoleTypes.LogRepository;
                        break;

                    case ServerManager.Lib.Data.DataProviderRoles.ArchiveLogRepository:
                        m.TypeModel.Role = ServerManagerLibrary.DataProviderRoleTypes.ArchiveLogRepository;
                        break;

                    case ServerManager.Lib.Data.DataProviderRoles.AuxilaryLogRepository:
                        m.TypeModel.Role = ServerManagerLibrary.DataProviderRoleTypes.AuxilaryLogRepository;
                        break;

                    case ServerManager.Lib.Data.DataProviderRoles.Undefined:
                        m.TypeModel.Role = ServerManagerLibrary.DataProviderRoleTypes.Undefined;
                        break;
                }

                // Type-specific connection settings are copied in a second switch on the same
                // legacy type.
                switch (cfg.BaseCfg.Type)
                {
                    case ServerManager.Lib.Data.DataProviderTypes.FileSystem:
                        ServerManagerLibrary.FileSystemDataProviderModel fileSystemModel = (ServerManagerLibrary.FileSystemDataProviderModel)m.TypeModel;
                        var fileSystemLegacyModel = (ServerManager.Lib.Data.FileSystem.FileSystemDataProviderCfg)cfg.BaseCfg;
                        fileSystemModel.Path = fileSystemLegacyModel.Path;
                        fileSystemModel.Unicode = fileSystemLegacyModel.Unicode;
                        break;
                    case ServerManager.Lib.Data.DataProviderTypes.MySQL:
                        ServerManagerLibrary.MySqlDataProviderModel mySqlModel = (ServerManagerLibrary.MySqlDataProviderModel)m.TypeModel;
                        var mySqlLegacyModel = (ServerManager.Lib.Data.MySQL.MySQLDataProviderCfg)cfg.BaseCfg;
                        mySqlModel.Host = mySqlLegacyModel.Host;
                        mySqlModel.Database = mySqlLegacyModel.Database;
                        mySqlModel.UserName = mySqlLegacyModel.User;
                        mySqlModel.Pswd = mySqlLegacyModel.Pswd;
                        mySqlModel.ConnectionTimeout = mySqlLegacyModel.ConnectionTimeout;
                        mySqlModel.CommandTimeout = mySqlLegacyModel.CommandTimeout;
                        break;
                    case ServerManager.Lib.Data.DataProviderTypes.SqlServer:
                        ServerManagerLibrary.SqlServerDataProviderModel sqlServerModel = (ServerManagerLibrary.SqlServerDataProviderModel)m.TypeModel;
                        var sqlServerLegacyModel = (ServerManager.Lib.Data.SqlServer.SqlServerDataProviderCfg)cfg.BaseCfg;
                        sqlServerModel.Host = sqlServerLegacyModel.Host;
                        sqlServerModel.Database = sqlServerLegacyModel.Database;
                        sqlServerModel.IntegratedSecurity = sqlServerLegacyModel.IntegratedSecurity;
                        sqlServerModel.UserName = sqlServerLegacyModel.User;
                        sqlServerModel.Pswd = sqlServerLegacyModel.Pswd;
                        sqlServerModel.ConnectionTimeout = sqlServerLegacyModel.ConnectionTimeout;
                        sqlServerModel.CommandTimeout = sqlServerLegacyModel.CommandTimeout;
                        sqlServerModel.Unicode = sqlServerLegacyModel.Unicode;
                        sqlServerModel.Encrypt = sqlServerLegacyModel.Encrypt;
                        break;
                }

                // Deduplication depends on the mapped role: the primary and archive repositories
                // are single models compared directly, other roles go through name lookup.
                switch (m.TypeModel.Role)
                {
                    case ServerManagerLibrary.DataProviderRoleTypes.LogRepository:
                        var primaryModel = DataProvidersObject.Instance.dat.PrimaryModel;
                        if (primaryModel.IsEquivalent(m))
                        {
                            Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.DATA_PROVIDER, primaryModel));
                            dataProviderMappings.Add(cfg.Id, primaryModel);
                            continue;
                        }
                        else
                        {
                            // A different legacy primary repository replaces the current one's
                            // settings: Copy yields a model with the current primary's Id holding
                            // the legacy values.
                            m = Copy(primaryModel, m);
                        }
                        break;

                    case ServerManagerLibrary.DataProviderRoleTypes.ArchiveLogRepository:
                        var archiveModel = DataProvidersObject.Instance.dat.ArchiveModel;
                        if (archiveModel.IsEquivalent(m))
                        {
                            Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.DATA_PROVIDER, archiveModel));
                            dataProviderMappings.Add(cfg.Id, archiveModel);
                            continue;
                        }
                        else
                        {
                            // Same replacement for the archive repository.
                            m = Copy(archiveModel, m);
                        }
                        break;

                    case ServerManagerLibrary.DataProviderRoleTypes.History:
                        var historyModel = DataProvidersObject.Instance.dat.HistoryModel;
                        if (historyModel.IsEquivalent(m))
                        {
                            Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.DATA_PROVIDER, historyModel));
                            dataProviderMappings.Add(cfg.Id, historyModel);
                            continue;
                        }
                        else
                        {
                            m = Copy(historyModel, m);
                        }
                        break;

                    // Auxiliary and undefined providers: a same-named equivalent is reused, a
                    // same-named different one is renamed, and without a name match any equivalent
                    // provider is reused.
                    default:
                        var dataProviderModelItem = DataProvidersObject.Instance.dat.GetItem(m.Name);
                        if (dataProviderModelItem != null)
                        {
                            if (dataProviderModelItem.IsEquivalent(m))
                            {
                                Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.DATA_PROVIDER, dataProviderModelItem));
                                dataProviderMappings.Add(cfg.Id, dataProviderModelItem);
                                continue;
                            }
                            else
                            {
                                m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(DataProvidersObject.Instance.dat.Items, m.Name);
                            }
                        }
                        else
                        {
                            var model = GetExistingDataProviderModel(m);
                            if (model != null)
                            {
                                Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.DATA_PROVIDER, model));
                                dataProviderMappings.Add(cfg.Id, model);
                                continue;
                            }
                        }
                        break;
                }

                // Saving is guarded so a provider that fails is logged at high severity and the
                // rest continue; the failed one gets no mapping.
                try
                {
                    if (m.IsNew)
                    {
                        DataProvidersObject.Instance.Create(sender, m);
                        Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.DATA_PROVIDER, m));
                    }
                    else
                    {
                        DataProvidersObject.Instance.Update(sender, m);
                        Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.DATA_PROVIDER, m));
                    }

                    dataProviderMappings.Add(cfg.Id, m);
                }
                catch (Exception ex)
                {
                    Log(XPlatformShared.Level.High, ex.Message.AppendKvp(Resources.DATA_PROVIDER, cfg.Name));
                }
            }
        }

        /// <summary>
        /// Gives source the target's Id, then builds a model from target and copies source's values
        /// over it, so the result keeps target's identity with source's settings. Source itself is
        /// changed by the Id assignment.
        /// </summary>
        private ServerManagerLibrary.DataProviderModel Copy(ServerManagerLibrary.DataProviderModel target, ServerManagerLibrary.DataProviderModel source)
        {
            source.Id = target.Id;
            ServerManagerLibrary.DataProviderModel model = new ServerManagerLibrary.DataProviderModel(target);
            model.Copy(source);
            return model;
        }

        /// <summary>
        /// Linear scan of existing providers; the first equivalent one is returned and null means
        /// none.
        /// </summary>
        private ServerManagerLibrary.DataProviderModel GetExistingDataProviderModel(ServerManagerLibrary.DataProviderModel m)
        {
            foreach (var model in DataProvidersObject.Instance.dat.Items)
            {
                if (model.IsEquivalent(m))
                {
                    return model;
                }
            }

            return null;
        }

        /// <summary>
        /// Imports legacy directory services, all named with the same resource string; the first is
        /// stored under that name and each later one that is not equivalent gets the next free
        /// variant. An equivalent existing service is reused and mapped instead.
        /// </summary>
        private void ImportDirectoryServices()
        {
            var legacyDat = new ServerManager.Lib.Dat.DirectoryServicesDat(path);
            foreach (var cfg in legacyDat.Items)
            {
                ServerManagerLibrary.DirectoryServiceModel m = new ServerManagerLibrary.DirectoryServiceModel
                {
                    Name = Resources.DIRECTORY_SERVICE,
                    Authenticate = cfg.Authenticate,
                    Host = cfg.Host,
                    Path = cfg.Path
                };
                m.Authenticate = cfg.Authenticate;
                m.UserName = cfg.User;
                m.Pswd = cfg.Pswd;
                m.Domain = cfg.Domain;

                var model = DirectoryServicesObject.Instance.dat.GetItem(m.Name);
                if (model != null)
                {
                    if (model.IsEquivalent(m))
                    {
                        directoryServiceMappings.Add(cfg.Id, model);
                        continue;
                    }
                    else
                    {
                        m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(DirectoryServicesObject.Instance.dat.Items, m.Name);
                    }
                }
                else
                {
                    // Without a name match, any equivalent service under another name is reused.
                    model = GetExistingDirectoryServiceModel(m);
                    if (model != null)
                    {
                        directoryServiceMappings.Add(cfg.Id, model);
                        continue;
                    }
                }

                if (m.IsNew)
                {
                    DirectoryServicesObject.Instance.Create(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.DIRECTORY_SERVICE, m));
                }
                else
                {
                    DirectoryServicesObject.Instance.Update(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.DIRECTORY_SERVICE, m));
                }

                directoryServiceMappings.Add(cfg.Id, m);
            }
        }

        /// <summary>
        /// Returns an equivalent existing directory service or saves this one under a generated,
        /// unique name; no mapping is recorded.
        /// </summary>
        private ServerManagerLibrary.DirectoryServiceModel CreateNewDirectoryServiceModel(ServerManagerLibrary.DirectoryServiceModel m)
        {
            var existing = GetExistingDirectoryServiceModel(m);
            if (existing != null)
            {
                return existing;
            }

            m.Name = m.GenerateNameFromValues();
            existing = DirectoryServicesObject.Instance.dat.GetItem(m.Name);
            if (existing != null)
            {
                m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(DirectoryServicesObject.Instance.dat.Items, m.Name);
            }

            if (m.IsNew)
            {
                DirectoryServicesObject.Instance.Create(sender, m);
                Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.ACTION, m));
            }
            else
            {
                DirectoryServicesObject.Instance.Update(sender, m);
                Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.ACTION, m));
            }

            return m;
        }

        /// <summary>
        /// Linear scan of existing directory services; the first equivalent one is returned.
        /// </summary>
        private ServerManagerLibrary.DirectoryServiceModel GetExistingDirectoryServiceModel(ServerManagerLibrary.DirectoryServiceModel model)
        {
            foreach (var m in DirectoryServicesObject.Instance.dat.Items)
            {
                if (m.IsEquivalent(model))
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the template conversion over the same legacy file twice, first for consolidation
        /// templates and then for all others.
        /// </summary>
        private void ImportTemplates(ServerManagerLibrary.GroupModel importGroupModel, ServerManagerLibrary.GroupModel actionImportGroupModel, ServerManagerLibrary.GroupModel scheduleImportGroupModel)
        {
            var legacyDat = new ServerManager.Lib.Dat.TemplatesDat(path);

            ImportTemplates(importGroupModel, actionImportGroupModel, scheduleImportGroupModel, legacyDat, true);
            ImportTemplates(importGroupModel, actionImportGroupModel, scheduleImportGroupModel, legacyDat, false);
        }

        /// <summary>
        /// Converts the legacy templates of one pass: the log consolidation templates when
        /// consolidations is set, the others when not. Name, description, enabling, schedules,
        /// day/time exclusions, retention, action ids and rules and groups are taken for every
        /// type, whose value is the same in both editions; an equivalent existing template is
        /// reused, and a template of a kind this edition has no monitor for is logged and skipped.
        /// </summary>
        private void ImportTemplates(ServerManagerLibrary.GroupModel importGroupModel, ServerManagerLibrary.GroupModel actionImportGroupModel, ServerManagerLibrary.GroupModel scheduleImportGroupModel, ServerManager.Lib.Dat.TemplatesDat legacyDat, bool consolidations)
        {
            foreach (var cfg in legacyDat.Items)
            {
                // The pass is chosen by the enum name: a type whose name ends in Consolidation,
                // such as TextLogConsolidation, belongs to the first pass. Templates with no
                // type-specific settings are skipped in both passes.
                if (cfg.BaseCfg == null || cfg.TemplateType.ToString().EndsWith("Consolidation") != consolidations)
                {
                    continue;
                }

                // Unsupported types come back as All, used here as the not-supported marker.
                var type = Convert(cfg.TemplateType);
                if (type == ServerManagerLibrary.TemplateTypes.All)
                {
                    Log(XPlatformShared.Level.Medium, "Template not imported.  Template type no longer supported.".AppendKvp(Resources.NAME, cfg.Name));
                    continue;
                }

                ServerManagerLibrary.TemplateModel m = new ServerManagerLibrary.TemplateModel(type)
                {
                    Name = cfg.Name,
                    Description = cfg.Description
                };
                var typeCfg = cfg.BaseCfg;

                Convert(m.ExecutionEnabledModel, cfg.EnableDisableCfg);
                // A schedule that was not imported leaves the model's schedule id at its default.
                if (scheduleMappings.ContainsKey(typeCfg.SchedulesCfg.ScheduleId))
                {
                    m.SchedulesModel.ScheduleId = scheduleMappings[typeCfg.SchedulesCfg.ScheduleId].Id;
                }
                m.SchedulesModel.ErrorFrequencyEnabled = typeCfg.SchedulesCfg.FailureFrequencyEnabled;
                if (scheduleMappings.ContainsKey(typeCfg.SchedulesCfg.FailureScheduleId))
                {
                    m.SchedulesModel.ErrorScheduleId = scheduleMappings[typeCfg.SchedulesCfg.FailureScheduleId].Id;
                }
                // Retention is the legacy day count when history was kept and 0 otherwise;
                // RetainHistory false with 30 days gives 0.
                m.RetainHistoryDays = typeCfg.RetainHistory ? typeCfg.RetainHistoryDays : (ushort)0;
                m.ActionRulesModel.OnlyFireWhenSiblingsAreOK = typeCfg.OnlyFireWhenSiblingsAreOK;

                // Action lists translate through actionMappings; unmapped ids are dropped.
                Convert(m.OnCompleteActionIdsModel, typeCfg.CompleteActionIdsCfg);
                Convert(m.OnRecoverActionIdsModel, typeCfg.RecoveryActionIdsCfg);
                Convert(m.OnErrorActionIdsModel, typeCfg.ErrorActionsCfg.ActionIdsCfg);
                Convert(m.ActionRulesModel, typeCfg.ErrorActionsCfg.ActionRulesCfg);

                // Error-rate settings exist only on server monitor templates and only when
                // present.
                if (typeCfg is ServerManager.Lib.Templates.ServerMonitors.BaseServerMonitorTemplateCfg serverMonitorCfg && serverMonitorCfg.ErrorRateCfg != null)
                {
                    Convert(m.ErrorRateModel, serverMonitorCfg.ErrorRateCfg);
                }

                // Ping is the only type whose specific settings are converted here; every other
                // type keeps the default type model for its template type.
                if (typeCfg is ServerManager.Lib.Templates.ServerMonitors.Ping.PingTemplateCfg pingCfg)
                {
                    m.TypeModel = new ServerManagerLibrary.PingMonitorModel
                    {
                        Timeout = pingCfg.Timeout,
                        BufferLength = pingCfg.BufferLength
                    };
                }

                // Legacy template groups translate through templateGroupMappings, with 0 going to
                // the Imported template group.
                Convert(m.GroupAssignmentsModel, cfg.GroupAssignmentsCfg, templateGroupMappings);

                // An equivalent template is reused only when it also has the same name; one under
                // another name does not stop a new template from being created.
                var existing = FindEquivalentModel(m);
                if (existing != null && existing.Name == m.Name)
                {
                    templateMappings[cfg.Id] = existing;
                    Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.TEMPLATE, existing));
                    continue;
                }
                // A different template already holding the name gets the new one renamed to the
                // next free name.
                if (TemplatesObject.Instance.dat.GetItem(m.Name) != null)
                {
                    m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(TemplatesObject.Instance.dat.Items, m.Name);
                }

                // Templates are always created here, never updated; the returned model is what
                // gets mapped.
                m = TemplatesObject.Instance.Create(sender, m);
                Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.TEMPLATE, m));
                templateMappings[cfg.Id] = m;
            }
        }

        /// <summary>
        /// The monitor of this edition that does the work of a 2018 template type; All when there
        /// is none (FTP, Oracle, process creation, the event-log and syslog monitors, syslog
        /// consolidation and backup, file size and idle file).
        /// </summary>
        private ServerManagerLibrary.TemplateTypes Convert(ServerManager.Lib.Templates.TemplateTypes legacyType)
        {
            switch (legacyType)
            {
                case ServerManager.Lib.Templates.TemplateTypes.Ping: return ServerManagerLibrary.TemplateTypes.PingMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.ActiveDirectory: return ServerManagerLibrary.TemplateTypes.ADUserMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Dns: return ServerManagerLibrary.TemplateTypes.DNSMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Tcp: return ServerManagerLibrary.TemplateTypes.TCPPortMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Cpu: return ServerManagerLibrary.TemplateTypes.CpuMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Memory: return ServerManagerLibrary.TemplateTypes.MemoryMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Throughput: return ServerManagerLibrary.TemplateTypes.TRMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Http: return ServerManagerLibrary.TemplateTypes.HTTPMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.DomainExpiration: return ServerManagerLibrary.TemplateTypes.DomainExpiration;
                case ServerManager.Lib.Templates.TemplateTypes.SslCertExpiration: return ServerManagerLibrary.TemplateTypes.SSLCertificate;
                case ServerManager.Lib.Templates.TemplateTypes.DigitalSignatureExpiration: return ServerManagerLibrary.TemplateTypes.DigitalSignature;
                case ServerManager.Lib.Templates.TemplateTypes.Smtp: return ServerManagerLibrary.TemplateTypes.SMTPMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Imap: return ServerManagerLibrary.TemplateTypes.IMAPMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Pop3: return ServerManagerLibrary.TemplateTypes.POP3Monitor;
                case ServerManager.Lib.Templates.TemplateTypes.Dnsbl: return ServerManagerLibrary.TemplateTypes.DNSBLMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Email: return ServerManagerLibrary.TemplateTypes.EmailMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.SqlServer: return ServerManagerLibrary.TemplateTypes.SqlServer;
                // MySQL and ODBC templates both become the generic database monitor.
                case ServerManager.Lib.Templates.TemplateTypes.MySql:
                case ServerManager.Lib.Templates.TemplateTypes.Odbc: return ServerManagerLibrary.TemplateTypes.DatabaseMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.TempFiles: return ServerManagerLibrary.TemplateTypes.UnusedTempFiles;
                case ServerManager.Lib.Templates.TemplateTypes.WindowsService: return ServerManagerLibrary.TemplateTypes.ServiceMonitor;
                // Process and process-resource templates share the process monitor.
                case ServerManager.Lib.Templates.TemplateTypes.Process:
                case ServerManager.Lib.Templates.TemplateTypes.ProcessResources: return ServerManagerLibrary.TemplateTypes.ProcessMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Ntp: return ServerManagerLibrary.TemplateTypes.NTPMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.Registry: return ServerManagerLibrary.TemplateTypes.RegistryMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.WindowsSslCertExpiration: return ServerManagerLibrary.TemplateTypes.WindowsSSLCertificate;
                case ServerManager.Lib.Templates.TemplateTypes.AccountLockout: return ServerManagerLibrary.TemplateTypes.AccountLockouts;
                case ServerManager.Lib.Templates.TemplateTypes.PerformanceCounter: return ServerManagerLibrary.TemplateTypes.PerformanceCounterMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.DiskSpace: return ServerManagerLibrary.TemplateTypes.DiskSpace;
                case ServerManager.Lib.Templates.TemplateTypes.Smart: return ServerManagerLibrary.TemplateTypes.Smart;
                case ServerManager.Lib.Templates.TemplateTypes.Defrag: return ServerManagerLibrary.TemplateTypes.DefragAnalysis;
                // Directory size, file count and directory size watcher templates all become
                // directory size monitors.
                case ServerManager.Lib.Templates.TemplateTypes.DirectorySize:
                case ServerManager.Lib.Templates.TemplateTypes.FileCount:
                case ServerManager.Lib.Templates.TemplateTypes.DirectorySizeWatcher: return ServerManagerLibrary.TemplateTypes.DirectorySize;
                case ServerManager.Lib.Templates.TemplateTypes.DirectoryCleaner: return ServerManagerLibrary.TemplateTypes.DirectoryCleaner;
                case ServerManager.Lib.Templates.TemplateTypes.DirectoryWatcher: return ServerManagerLibrary.TemplateTypes.DirectoryWatcher;
                case ServerManager.Lib.Templates.TemplateTypes.SnmpGet: return ServerManagerLibrary.TemplateTypes.SNMPGetMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.SnmpTrap: return ServerManagerLibrary.TemplateTypes.SNMPTrapMonitor;
                case ServerManager.Lib.Templates.TemplateTypes.EventLogConsolidation: return ServerManagerLibrary.TemplateTypes.EventLogConsolidation;
                case ServerManager.Lib.Templates.TemplateTypes.EventLogBackup: return ServerManagerLibrary.TemplateTypes.EventLogBackupItem;
                case ServerManager.Lib.Templates.TemplateTypes.FileConsolidation: return ServerManagerLibrary.TemplateTypes.FileConsolidation;
                case ServerManager.Lib.Templates.TemplateTypes.LogRepositoryRetentionPolicy: return ServerManagerLibrary.TemplateTypes.LogBackup;
                case ServerManager.Lib.Templates.TemplateTypes.TextLogConsolidation: return ServerManagerLibrary.TemplateTypes.TextLogConsolidation;
                case ServerManager.Lib.Templates.TemplateTypes.TextLogMonitor: return ServerManagerLibrary.TemplateTypes.TextLogMonitor;
                // Every other legacy type yields All, which the caller treats as unsupported.
                default: return ServerManagerLibrary.TemplateTypes.All;
            }
        }

        /// <summary>
        /// Adds process resource thresholds to a generic complex filter, ORing each enabled check.
        /// When isCritical is false every threshold is halved, so a maximum thread count of 500
        /// gives 500 for critical and 250 for warning. Returns unchanged when the filter lacks a
        /// generic complex type model.
        /// </summary>
        private void Convert(ServerManagerLibrary.FilterModel triggerFilterModel, ServerManager.Lib.Templates.ServerMonitors.ProcessResources.ProcessResourcesTemplateCfg cfg, bool isCritical)
        {
            var filterModel = triggerFilterModel.TypeModel as ServerManagerLibrary.GenericFilterModel;
            if (filterModel == null)
            {
                return;
            }

            var childGroup = filterModel.TypeModel as ServerManagerLibrary.GenericComplexFilterModel;
            if (childGroup == null)
            {
                return;
            }

            // The CPU criterion carries no logical operator; the later ones carry OR.
            if (cfg.MonitorCpuLoad)
            {
                childGroup.Group.AddChild(new ServerManagerLibrary.GenericComplexCriteria
                {
                    Operand = ">",
                    GenericPropertyModel = new ServerManagerLibrary.GenericPropertyModel("CPUUtilization", XPlatformShared.Data.DataTableDataTypes.Int)
                    {
                        Value = ((isCritical) ? cfg.MaxCpuLoad : cfg.MaxCpuLoad / 2).ToString()
                    }
                });
            }

            if (cfg.MonitorThreadCount)
            {
                childGroup.Group.AddChild(new ServerManagerLibrary.GenericComplexCriteria
                {
                    Logical = "OR",
                    Operand = ">",
                    GenericPropertyModel = new ServerManagerLibrary.GenericPropertyModel("ThreadCount", XPlatformShared.Data.DataTableDataTypes.UInt)
                    {
                        Value = ((isCritical) ? cfg.MaxThreadCount : cfg.MaxThreadCount / 2).ToString()
                    }
                });
            }

            if (cfg.MonitorHandleCount)
            {
                childGroup.Group.AddChild(new ServerManagerLibrary.GenericComplexCriteria
                {
                    Logical = "OR",
                    Operand = ">",
                    GenericPropertyModel = new ServerManagerLibrary.GenericPropertyModel("HandleCount", XPlatformShared.Data.DataTableDataTypes.UInt)
                    {
                        Value = ((isCritical) ? cfg.MaxHandleCount : cfg.MaxHandleCount / 2).ToString()
                    }
                });
            }

            if (cfg.MonitorMemory)
            {
                // Memory is normalized to bytes from the legacy units and then to megabytes; if
                // that gives 2048, critical is 2048 and warning 1024. The uint cast drops any
                // fraction.
                var bytes = XPlatformShared.Formatting.BinarySize.ConvertToBytes(cfg.MaxMemory, cfg.MaxMemoryUnits.ToString());
                var converted = XPlatformShared.Formatting.BinarySize.ConvertToUnits(bytes, ServerManagerLibrary.SizeThresholdUnitTypes.MB.ToString());

                childGroup.Group.AddChild(new ServerManagerLibrary.GenericComplexCriteria
                {
                    Logical = "OR",
                    Operand = ">",
                    GenericPropertyModel = new ServerManagerLibrary.GenericPropertyModel("PeakWorkingSetSize", XPlatformShared.Data.DataTableDataTypes.UInt)
                    {
                        Value = ((isCritical) ? (uint)converted : ((uint)converted / 2)).ToString()
                    }
                });
            }
        }

        /// <summary>
        /// Copies the legacy error-rate switch, period and threshold, converting the period units.
        /// </summary>
        private void Convert(ServerManagerLibrary.ErrorRateModel errorRateModel, ServerManager.Lib.Templates.ServerMonitors.ErrorRateCfg errorRateCfg)
        {
            errorRateModel.Enabled = errorRateCfg.ErrorRateEnabled;
            errorRateModel.Units = ServerManagerLibrary.ThrottlePeriodHelper.Convert(errorRateCfg.ErrorRateUnits);
            errorRateModel.PeriodValue = errorRateCfg.ErrorRatePeriodValue;
            errorRateModel.ThresholdValue = errorRateCfg.ErrorRateThresholdValue;
        }

        /// <summary>
        /// Maps legacy read methods by name; an unknown value defaults to BOF.
        /// </summary>
        private ServerManagerLibrary.ReadMethodTypes Convert(ServerManager.Lib.Templates.LogMonitors.TextLog.ReadMethods readMethods)
        {
            switch (readMethods)
            {
                case ServerManager.Lib.Templates.LogMonitors.TextLog.ReadMethods.BOF:
                    return ServerManagerLibrary.ReadMethodTypes.BOF;
                case ServerManager.Lib.Templates.LogMonitors.TextLog.ReadMethods.EOF:
                    return ServerManagerLibrary.ReadMethodTypes.EOF;
                case ServerManager.Lib.Templates.LogMonitors.TextLog.ReadMethods.READALL:
                    return ServerManagerLibrary.ReadMethodTypes.ReadAll;
                default:
                    return ServerManagerLibrary.ReadMethodTypes.BOF;

            }
        }

        /// <summary>
        /// Adds one directory entry for a file consolidation template and copies its filters and
        /// output settings, then turns service and process control into start and stop actions.
        /// Each controlled service is stopped by an action on the template's start list and started
        /// again by one on its complete list.
        /// </summary>
        private void AddFileConsolidationItem(ServerManagerLibrary.TemplateModel t, ServerManagerLibrary.FileConsolidationModel model, string directory, ServerManager.Lib.Templates.LogMonitors.FileConsolidation.FileConsolidationTemplateCfg cfg, ServerManagerLibrary.GroupModel importGroupModel)
        {
            // IsUnix on the directory string chooses the path style passed with the item.
            var directoryModel = model.AddItemModelEx(directory, directory.IsUnix());
            directoryModel.MonitorSubDirectories = cfg.DirectoriesCfg.MonitorSubDirectories;
            directoryModel.Recurse = cfg.Recurse;
            foreach (var subdirectoryItem in cfg.DirectoriesCfg.Exclusions)
            {
                directoryModel.ExcludeSubDirectories.Add(subdirectoryItem, true);
            }
            foreach (var maskItem in cfg.Masks)
            {
                directoryModel.IncludeFiles.Add(maskItem, true);
            }
            foreach (var exclmaskItem in cfg.ExclusionMasks)
            {
                directoryModel.ExcludeFiles.Add(exclmaskItem, true);
            }

            directoryModel.DirectoryName = cfg.OutputDirectory;
            directoryModel.FileName = cfg.FileNameTag;
            directoryModel.Move = cfg.Move;
            directoryModel.Compress = cfg.Compress;
            directoryModel.Encrypt = cfg.Encrypt;
            directoryModel.EncryptKey = cfg.EncryptKey;
            directoryModel.Sign = cfg.Sign;
            directoryModel.SignCertificate = cfg.SignCertificate;
            directoryModel.SignCertificatePassword = cfg.SignCertificatePassword;
            directoryModel.SingleZipFile = cfg.SingleZipFile;
            directoryModel.SourceDeleteFiles = cfg.SourceDeleteFiles;
            directoryModel.SourceMaxDays = cfg.SourceMaxDays;
            directoryModel.TargetDeleteFiles = cfg.TargetDeleteFiles;
            directoryModel.TargetMaxDays = cfg.TargetMaxDays;

            // Actions are found or created through CreateNewActionModel, so equivalent actions are
            // shared between templates instead of duplicated.
            if (cfg.ControlService)
            {
                foreach (var serviceItem in cfg.ServiceItems)
                {
                    ServerManagerLibrary.ActionModel completeActionModel = new ServerManagerLibrary.ActionModel(ServerManagerLibrary.ActionTypes.Service);
                    ServerManagerLibrary.ServiceActionModel completeActionServiceModel = completeActionModel.TypeModel as ServerManagerLibrary.ServiceActionModel;
                    if (completeActionServiceModel != null)
                    {
                        completeActionServiceModel.Key = serviceItem.Key;
                        completeActionServiceModel.Name = serviceItem.Name;
                        completeActionServiceModel.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Start;
                        completeActionModel = CreateNewActionModel(completeActionModel, importGroupModel);
                        t.OnCompleteActionIdsModel.AddId(completeActionModel.Id);
                    }

                    // The variable named for the start list holds the Stop action, because it runs
                    // when the template starts.
                    ServerManagerLibrary.ActionModel startActionModel = new ServerManagerLibrary.ActionModel(ServerManagerLibrary.ActionTypes.Service);
                    ServerManagerLibrary.ServiceActionModel startActionServiceModel = startActionModel.TypeModel as ServerManagerLibrary.ServiceActionModel;
                    if (startActionServiceModel != null)
                    {
                        startActionServiceModel.Key = serviceItem.Key;
                        startActionServiceModel.Name = serviceItem.Name;
                        startActionServiceModel.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Stop;
                        startActionModel = CreateNewActionModel(startActionModel, importGroupModel);
                        t.OnStartActionIdsModel.AddId(startActionModel.Id);
                    }
                }
            }

            // Controlled processes get the same pairing: started with their arguments and without
            // waiting on completion, stopped and waited for at start.
            if (cfg.ControlProcess)
            {
                foreach (var processItem in cfg.ProcessItems)
                {
                    ServerManagerLibrary.ActionModel completeActionModel = new ServerManagerLibrary.ActionModel(ServerManagerLibrary.ActionTypes.ExecuteProcess);
                    ServerManagerLibrary.ExecutableActionModel completeActionExecutableModel = completeActionModel.TypeModel as ServerManagerLibrary.ExecutableActionModel;
                    if (completeActionExecutableModel != null)
                    {
                        completeActionExecutableModel.FileName = processItem.FullPath;
                        completeActionExecutableModel.Arguments = processItem.Args;
                        completeActionExecutableModel.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Start;
                        completeActionExecutableModel.Wait = false;
                        completeActionModel = CreateNewActionModel(completeActionModel, importGroupModel);
                        t.OnCompleteActionIdsModel.AddId(completeActionModel.Id);
                    }

                    ServerManagerLibrary.ActionModel startActionModel = new ServerManagerLibrary.ActionModel(ServerManagerLibrary.ActionTypes.ExecuteProcess);
                    ServerManagerLibrary.ExecutableActionModel startActionExecutableModel = startActionModel.TypeModel as ServerManagerLibrary.ExecutableActionModel;
                    if (startActionExecutableModel != null)
                    {
                        startActionExecutableModel.FileName = processItem.FullPath;
                        startActionExecutableModel.Wait = true;
                        startActionExecutableModel.ExecutableActionType = ServerManagerLibrary.ExecutableActionTypes.Stop;
                        startActionModel = CreateNewActionModel(startActionModel, importGroupModel);
                        t.OnStartActionIdsModel.AddId(startActionModel.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the common filter-action assignment, then adds the text-log context settings for
        /// preceding and following entries.
        /// </summary>
        private ServerManagerLibrary.FilterActionModel CreateTextLogMonitor(ServerManager.Lib.Templates.LogMonitors.TextLog.TextLogFilterActionAssignmentCfg logMonitor)
        {
            ServerManagerLibrary.FilterActionModel filterActionModel = CreateFilterActionModel(logMonitor);

            filterActionModel.IncludePreviousEntries = logMonitor.IncludePreviousEntries;
            filterActionModel.PreviousEntryCount = logMonitor.PreviousEntryCount;
            filterActionModel.IncludeFollowingEntries = logMonitor.IncludeFollowingEntries;
            filterActionModel.FollowingEntryCount = logMonitor.FollowingEntryCount;

            return filterActionModel;
        }

        /// <summary>
        /// Converts a legacy filter-action assignment: the filter and its actions are translated
        /// through the mappings, dropping any that were not imported, and the frequency and
        /// suppression thresholds are copied with their units converted.
        /// </summary>
        private ServerManagerLibrary.FilterActionModel CreateFilterActionModel(ServerManager.Lib.Templates.LogMonitors.BaseFilterActionAssignmentCfg logMonitor)
        {
            ServerManagerLibrary.FilterActionModel filterActionModel = new ServerManagerLibrary.FilterActionModel();
            // Legacy filter id 0 or an unmapped id gives 0.
            filterActionModel.FilterId = (logMonitor.FilterId > 0 && filterMappings.ContainsKey(logMonitor.FilterId)) ? filterMappings[logMonitor.FilterId].Id : 0;

            foreach (var actionId in logMonitor.ActionIdsCfg.Ids)
            {
                if (actionMappings.ContainsKey(actionId))
                {
                    filterActionModel.ActionIdsModel.AddId(actionMappings[actionId].Id);
                }
            }

            filterActionModel.SortValue = logMonitor.SortValue;
            filterActionModel.FrequencyThresholdModel.Enabled = logMonitor.FrequencyEnabled;
            // The frequency operand is converted from the legacy value, while suppression is fixed
            // to Equal.
            filterActionModel.FrequencyThresholdModel.OperandType = ServerManagerLibrary.OperandHelper.Import(logMonitor.FrequencyOperand);
            // Frequency and suppression counts and periods are cast to int.
            filterActionModel.FrequencyThresholdModel.FrequencyValue = (int)logMonitor.FrequencyValue;
            filterActionModel.FrequencyThresholdModel.Value = (int)logMonitor.FrequencyPeriod;
            filterActionModel.FrequencyThresholdModel.Units = ServerManagerLibrary.ThrottlePeriodHelper.Convert(logMonitor.FrequencyPeriodUnits);
            filterActionModel.SuppressionThresholdModel.Enabled = logMonitor.SuppressionEnabled;
            filterActionModel.SuppressionThresholdModel.OperandType = ServerManagerLibrary.OperandTypes.Equal;
            filterActionModel.SuppressionThresholdModel.FrequencyValue = (int)logMonitor.SuppressionValue;
            filterActionModel.SuppressionThresholdModel.Value = (int)logMonitor.SuppressionPeriod;
            filterActionModel.SuppressionThresholdModel.Units = ServerManagerLibrary.ThrottlePeriodHelper.Convert(logMonitor.SuppressionPeriodUnits);

            // A trigger level is set only when the legacy assignment changes monitor state;
            // otherwise the model default stays.
            if (logMonitor.SetMonitorState)
            {
                filterActionModel.TriggerLevel = Import(logMonitor.MonitorState);
            }

            return filterActionModel;
        }

        /// <summary>
        /// Maps legacy monitor state to trigger level; any unlisted state falls back to Critical.
        /// </summary>
        private static ServerManagerLibrary.TriggerLevelTypes Import(ServerManager.Lib.Monitors.MonitorStates type)
        {
            switch (type)
            {
                case ServerManager.Lib.Monitors.MonitorStates.Critical:
                    return ServerManagerLibrary.TriggerLevelTypes.Critical;

                case ServerManager.Lib.Monitors.MonitorStates.Warning:
                    return ServerManagerLibrary.TriggerLevelTypes.Warning;

                case ServerManager.Lib.Monitors.MonitorStates.OK:
                    return ServerManagerLibrary.TriggerLevelTypes.OK;
            }

            return ServerManagerLibrary.TriggerLevelTypes.Critical;
        }

        /// <summary>
        /// Adds one disk to a disk space monitor, with warning and critical thresholds compared by
        /// greater-than-or-equal. An empty legacy disk name is replaced, in the legacy cfg itself,
        /// by the all-disks resource string before use.
        /// </summary>
        private void AddDiskSpaceMontiorItem(ServerManagerLibrary.DiskSpaceMonitorModel model, ServerManager.Lib.Templates.DiskMonitors.DiskSpace.NetNameCfg itemCfg)
        {
            if (string.IsNullOrEmpty(itemCfg.NetName))
            {
                itemCfg.NetName = Resources.PARENTHESIS_ALL;
            }
            var itemModel = model.AddDiskEx(itemCfg.NetName);
            Convert(itemModel.WarningSizeModel, itemCfg.WarningSizeCfg, ServerManagerLibrary.OperandTypes.GreaterThanOrEqual);
            Convert(itemModel.CriticalSizeModel, itemCfg.CriticalSizeCfg, ServerManagerLibrary.OperandTypes.GreaterThanOrEqual);
        }

        /// <summary>
        /// Adds a watched directory: subdirectory exclusions and include and exclude masks are
        /// copied, and the item is set to change state to Critical on a change.
        /// </summary>
        private void AddDirectoryWatcherMMontiorItem(ServerManagerLibrary.DirectoryWatcherMonitorModel model, string directory, ServerManager.Lib.Templates.DiskMonitors.DirectoryWatcher.DirectoryWatcherTemplateCfg cfg)
        {
            var itemModel = model.AddItemModelEx(directory, directory.IsUnix());
            itemModel.MonitorSubDirectories = cfg.DirectoriesCfg.MonitorSubDirectories;
            // Recursion comes from the legacy IncludeSubDirectories flag here, while the size
            // monitors below always recurse.
            itemModel.Recurse = cfg.IncludeSubDirectories;
            foreach (var subdirectoryItem in cfg.DirectoriesCfg.Exclusions)
            {
                itemModel.ExcludeSubDirectories.Add(subdirectoryItem, true);
            }
            foreach (var maskItem in cfg.Masks)
            {
                itemModel.IncludeFiles.Add(maskItem, true);
            }
            foreach (var exclmaskItem in cfg.ExclusionMasks)
            {
                itemModel.ExcludeFiles.Add(exclmaskItem, true);
            }

            itemModel.WatcherChangeTypes = cfg.WatcherChangeTypes;
            itemModel.SetState = true;
            itemModel.TriggerLevelType = ServerManagerLibrary.TriggerLevelTypes.Critical;
        }

        /// <summary>
        /// Directory size item without file masks; both thresholds use the Equal operand.
        /// </summary>
        private void AddDirectorySizeMMontiorItem(ServerManagerLibrary.DirectorySizeMonitorModel model, string directory, ServerManager.Lib.Templates.DiskMonitors.DirectorySize.DirectorySizeTemplateCfg cfg)
        {
            var itemModel = model.AddItemModelEx(directory, directory.IsUnix());
            itemModel.MonitorSubDirectories = cfg.DirectoriesCfg.MonitorSubDirectories;
            itemModel.Recurse = true;
            foreach (var subdirectoryItem in cfg.DirectoriesCfg.Exclusions)
            {
                itemModel.ExcludeSubDirectories.Add(subdirectoryItem, true);
            }

            Convert(itemModel.WarningSizeModel, cfg.WarningSizeCfg, ServerManagerLibrary.OperandTypes.Equal);
            Convert(itemModel.CriticalSizeModel, cfg.CriticalSizeCfg, ServerManagerLibrary.OperandTypes.Equal);
        }

        /// <summary>
        /// Directory size watcher variant, which also carries include and exclude masks.
        /// </summary>
        private void AddDirectorySizeMMontiorItem(ServerManagerLibrary.DirectorySizeMonitorModel model, string directory, ServerManager.Lib.Templates.DiskMonitors.DirectorySizeWatcher.DirectorySizeWatcherTemplateCfg cfg)
        {
            var itemModel = model.AddItemModelEx(directory, directory.IsUnix());
            itemModel.MonitorSubDirectories = cfg.DirectoriesCfg.MonitorSubDirectories;
            itemModel.Recurse = true;
            foreach (var subdirectoryItem in cfg.DirectoriesCfg.Exclusions)
            {
                itemModel.ExcludeSubDirectories.Add(subdirectoryItem, true);
            }
            foreach (var maskItem in cfg.Masks)
            {
                itemModel.IncludeFiles.Add(maskItem, true);
            }
            foreach (var exclmaskItem in cfg.ExclusionMasks)
            {
                itemModel.ExcludeFiles.Add(exclmaskItem, true);
            }

            Convert(itemModel.WarningSizeModel, cfg.WarningSizeCfg, ServerManagerLibrary.OperandTypes.Equal);
            Convert(itemModel.CriticalSizeModel, cfg.CriticalSizeCfg, ServerManagerLibrary.OperandTypes.Equal);
        }

        /// <summary>
        /// Copies delta and maximum thresholds; the operand comes from the caller, and the link
        /// between the two maximum checks is fixed to Or.
        /// </summary>
        private void Convert(ServerManagerLibrary.DiskMonitorSizeModel sizeModel, ServerManager.Lib.Templates.DiskMonitors.SizeCfg sizeCfg, ServerManagerLibrary.OperandTypes operand)
        {
            sizeModel.DeltaEnabled = sizeCfg.DeltaEnabled;
            sizeModel.DeltaThreshold = sizeCfg.DeltaThreshold;
            sizeModel.DeltaUnits = sizeCfg.DeltaUnits;
            sizeModel.MaxEnabled = sizeCfg.MaxEnabled;
            sizeModel.MaxOperandType = operand;
            sizeModel.MaxThreshold = sizeCfg.MaxThreshold;
            sizeModel.MaxUnits = sizeCfg.MaxUnits;
            sizeModel.MaxOrEnabled = sizeCfg.MaxOrEnabled;
            sizeModel.MaxLogicalType = ServerManagerLibrary.LogicalTypes.Or;
            sizeModel.MaxOrThreshold = sizeCfg.MaxOrThreshold;
            sizeModel.MaxOrUnits = sizeCfg.MaxOrUnits;
        }

        /// <summary>
        /// File count templates reuse the directory size monitor, with their counts going into the
        /// size threshold slots.
        /// </summary>
        private void AddDirectorySizeMontiorItem(ServerManagerLibrary.DirectorySizeMonitorModel model, string directory, ServerManager.Lib.Templates.DiskMonitors.FileCount.FileCountTemplateCfg cfg)
        {
            var itemModel = model.AddItemModelEx(directory, directory.IsUnix());
            itemModel.MonitorSubDirectories = cfg.DirectoriesCfg.MonitorSubDirectories;
            itemModel.Recurse = true;
            foreach (var subdirectoryItem in cfg.DirectoriesCfg.Exclusions)
            {
                itemModel.ExcludeSubDirectories.Add(subdirectoryItem, true);
            }

            Convert(itemModel.WarningSizeModel, cfg.WarningCountCfg, ServerManagerLibrary.OperandTypes.Equal);
            Convert(itemModel.CriticalSizeModel, cfg.CriticalCountCfg, ServerManagerLibrary.OperandTypes.Equal);
        }

        /// <summary>
        /// Counts have no delta, so delta is switched off and only the maximum enabled flag,
        /// operand and threshold are set; units and the second maximum stay as they were.
        /// </summary>
        private void Convert(ServerManagerLibrary.DiskMonitorSizeModel sizeModel, ServerManager.Lib.Templates.DiskMonitors.FileCount.CountCfg sizeCfg, ServerManagerLibrary.OperandTypes operand)
        {
            sizeModel.DeltaEnabled = false;
            sizeModel.MaxEnabled = sizeCfg.Enabled;
            sizeModel.MaxOperandType = operand;
            sizeModel.MaxThreshold = sizeCfg.Count;
        }

        /// <summary>
        /// Linear scan of existing templates; the first IsEquivalent match is returned.
        /// </summary>
        private ServerManagerLibrary.TemplateModel FindEquivalentModel(ServerManagerLibrary.TemplateModel newModel)
        {
            foreach (var m in TemplatesObject.Instance.dat.Items)
            {
                if (m.IsEquivalent(newModel))
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills critical and warning action lists from the legacy ones, then picks one rule set.
        /// When error actions exist the current rules are kept; otherwise the critical list's rules
        /// win if it has ids, else the warning list's. With no error ids, critical ids [5] and
        /// warning ids [7], the critical rules are used.
        /// </summary>
        private void ConvertActionRules(ServerManagerLibrary.TemplateModel m, ServerManager.Lib.Actions.ActionsCfg errorActionsCfg, ServerManager.Lib.Actions.ActionsCfg criticalActionsCfg, ServerManager.Lib.Actions.ActionsCfg warningActionsCfg)
        {
            if (criticalActionsCfg != null && criticalActionsCfg.ActionIdsCfg.Ids.Count > 0)
            {
                foreach (var id in criticalActionsCfg.ActionIdsCfg.Ids)
                {
                    // Unmapped action ids are dropped.
                    if (actionMappings.ContainsKey(id))
                    {
                        m.OnCriticalActionIdsModel.AddId(actionMappings[id].Id);
                    }
                }
            }
            if (warningActionsCfg != null && warningActionsCfg.ActionIdsCfg.Ids.Count > 0)
            {
                foreach (var id in warningActionsCfg.ActionIdsCfg.Ids)
                {
                    if (actionMappings.ContainsKey(id))
                    {
                        // Warning actions go on the trigger list.
                        m.OnTriggerActionIdsModel.AddId(actionMappings[id].Id);
                    }
                }
            }

            if (errorActionsCfg != null && errorActionsCfg.ActionIdsCfg.Ids.Count > 0)
            {
                return;
            }

            if (criticalActionsCfg != null && criticalActionsCfg.ActionIdsCfg.Ids.Count > 0)
            {
                m.ActionRulesModel.AutoClear = criticalActionsCfg.ActionRulesCfg.AutoClear;
                m.ActionRulesModel.FrequencyValue = criticalActionsCfg.ActionRulesCfg.Frequency;
                m.ActionRulesModel.SuppressDuplicateTriggers = criticalActionsCfg.ActionRulesCfg.SuppressActions;
                m.ActionRulesModel.Units = criticalActionsCfg.ActionRulesCfg.Units;
                return;
            }

            if (warningActionsCfg != null && warningActionsCfg.ActionIdsCfg.Ids.Count > 0)
            {
                m.ActionRulesModel.AutoClear = warningActionsCfg.ActionRulesCfg.AutoClear;
                m.ActionRulesModel.FrequencyValue = warningActionsCfg.ActionRulesCfg.Frequency;
                m.ActionRulesModel.SuppressDuplicateTriggers = warningActionsCfg.ActionRulesCfg.SuppressActions;
                m.ActionRulesModel.Units = warningActionsCfg.ActionRulesCfg.Units;
                return;
            }
        }

        /// <summary>
        /// Assigns host groups to template groups for every legacy link whose ends were both
        /// mapped; a link with either end missing is skipped without logging.
        /// </summary>
        private void ImportHostGroupTemplateGroupLinks()
        {
            var dat = new ServerManager.Lib.Dat.HostGroupTemplateGroupLinksDat(path);
            foreach (KeyValuePair<uint, List<uint>> link in dat.Items)
            {
                foreach (var i in link.Value)
                {
                    if (hostGroupMappings.ContainsKey(link.Key) && templateGroupMappings.ContainsKey(i))
                    {
                        var hostGroup = hostGroupMappings[link.Key];
                        var templateGroup = templateGroupMappings[i];
                        GroupsObject.Instance.AssignHostGroupToTargetGroup(sender, new ServerManagerLibrary.NodeModel(hostGroup), new ServerManagerLibrary.NodeModel(templateGroup));
                    }
                }
            }
        }

        /// <summary>
        /// Assigns each mapped template to each mapped host group, one group per call.
        /// </summary>
        private void ImportHostGroupTemplateLinks()
        {
            var dat = new ServerManager.Lib.Dat.HostGroupTemplateLinksDat(path);
            foreach (KeyValuePair<uint, List<uint>> link in dat.Items)
            {
                foreach (var i in link.Value)
                {
                    if (hostGroupMappings.ContainsKey(link.Key) && templateMappings.ContainsKey(i))
                    {
                        var group = hostGroupMappings[link.Key];
                        var template = templateMappings[i];
                        TemplatesObject.Instance.AssignHostGroupsToTemplate(sender, template.Id, new[] { group.Id }, true);
                    }
                }
            }
        }

        /// <summary>
        /// Assigns each mapped host to each mapped template group.
        /// </summary>
        private void ImportHostTemplateGroupLinks()
        {
            var dat = new ServerManager.Lib.Dat.HostTemplateGroupLinksDat(path);
            foreach (KeyValuePair<uint, List<uint>> link in dat.Items)
            {
                foreach (var i in link.Value)
                {
                    if (hostMappings.ContainsKey(link.Key) && templateGroupMappings.ContainsKey(i))
                    {
                        var host = hostMappings[link.Key];
                        var templateGroup = templateGroupMappings[i];
                        HostsObject.Instance.AssignHostToTemplateGroup(sender, templateGroup.Id, host.Id, true);
                    }
                }
            }
        }

        /// <summary>
        /// Assigns each mapped template directly to each mapped host.
        /// </summary>
        private void ImportHostTemplateLinks()
        {
            var dat = new ServerManager.Lib.Dat.HostTemplateLinksDat(path);
            foreach (KeyValuePair<uint, List<uint>> link in dat.Items)
            {
                foreach (var i in link.Value)
                {
                    if (hostMappings.ContainsKey(link.Key) && templateMappings.ContainsKey(i))
                    {
                        var host = hostMappings[link.Key];
                        var template = templateMappings[i];
                        HostsObject.Instance.AssignTemplateToHost(sender, host.Id, template.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Adds per-host template exclusions from the legacy table and saves each mapped host once,
        /// after all its exclusions are added.
        /// </summary>
        private void ImportHostTemplateExclusionLinks()
        {
            var dat = new ServerManager.Lib.Dat.HostTemplateExclusionLinksDat(path);
            foreach (KeyValuePair<uint, List<uint>> link in dat.Items)
            {
                // Hosts that were not imported are skipped as a whole.
                if (!hostMappings.ContainsKey(link.Key))
                {
                    continue;
                }

                var host = hostMappings[link.Key];
                foreach (var i in link.Value)
                {
                    if (hostMappings.ContainsKey(link.Key) && templateMappings.ContainsKey(i) && templateMappings.ContainsKey(i))
                    {
                        host.TemplateExculsions.AddId(templateMappings[i].Id);
                    }
                }

                // The save happens even when none of the host's excluded templates were mapped.
                HostsObject.Instance.Update(sender, host);
            }
        }

        /// <summary>
        /// Converts each legacy report by its settings type into the matching current report, after
        /// copying the shared schedule, retention, action and group settings. A report is reused
        /// when an equivalent exists under its name, or under another name when its name is taken;
        /// otherwise it is created, renamed if needed. Every reused or created report goes into
        /// reportMappings.
        /// </summary>
        private void ImportReports(ServerManagerLibrary.GroupModel importGroupModel)
        {
            var legacyReports = new ServerManager.Lib.Dat.ReportsDat(path);
            foreach (var legacyReport in legacyReports.Items)
            {
                ServerManagerLibrary.ReportModel m = new ServerManagerLibrary.ReportModel
                {
                    Name = legacyReport.Name,
                    Description = legacyReport.Description
                };

                Convert(m.ExecutionEnabledModel, legacyReport.EnableDisableCfg);

                if (scheduleMappings.ContainsKey(legacyReport.ScheduleId))
                {
                    m.SchedulesModel.ScheduleId = scheduleMappings[legacyReport.ScheduleId].Id;
                }

                // Unlike templates, reports copy retention days with no keep-history switch.
                m.RetainHistoryDays = legacyReport.RetainHistoryDays;

                Convert(m.OnCompleteActionIdsModel, legacyReport.CompleteActionIdsCfg);
                Convert(m.OnErrorActionIdsModel, legacyReport.ErrorActionsCfg.ActionIdsCfg);
                Convert(m.ActionRulesModel, legacyReport.ErrorActionsCfg.ActionRulesCfg);

                // The type tests form one else-if chain; a settings type with no branch keeps the
                // default report type and only the shared settings.
                if (legacyReport.BaseCfg is AccountLockoutReportCfg accountLockoutReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.AccountLockout;
                    ServerManagerLibrary.EventLogAccountLockoutReportModel reportModel = m.TypeModel as ServerManagerLibrary.EventLogAccountLockoutReportModel;
                    if (reportModel != null)
                    {
                        // User include, exclude and AD validation settings first, then date range,
                        // day/time windows and repository logs.
                        Convert(reportModel.UserFiltersModel, accountLockoutReportCfg);
                        Convert(reportModel, accountLockoutReportCfg);
                        reportModel.ShowAll = accountLockoutReportCfg.ShowAll;
                    }
                }
                else if (legacyReport.BaseCfg is ADAccountLockoutReportCfg adAccountLockoutReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.AdAccountLockout;
                    ServerManagerLibrary.AccountLockoutReportModel accountLockoutReportModel = m.TypeModel as ServerManagerLibrary.AccountLockoutReportModel;
                    if (accountLockoutReportModel != null)
                    {
                        // Host scanning is always on; only the directory scan follows the legacy
                        // flag.
                        accountLockoutReportModel.ScanHosts = true;
                        accountLockoutReportModel.ScanActiveDirectory = adAccountLockoutReportCfg.AdEnabled;
                        accountLockoutReportModel.HideErrors = adAccountLockoutReportCfg.HideErrorItems;
                        if (directoryServiceMappings.ContainsKey(adAccountLockoutReportCfg.DirectoryServiceCfgId))
                        {
                            accountLockoutReportModel.DirectoryServiceId = directoryServiceMappings[adAccountLockoutReportCfg.DirectoryServiceCfgId].Id;
                        }

                        // Legacy product only supported include all users or differentiated.  All reports were previously set to validate ad users.
                        accountLockoutReportModel.UserFiltersModel.ExcludeUsers.Clear();
                    }
                }
                else if (legacyReport.BaseCfg is AccessPermissionsReportCfg accessPermissionsReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.AccessPermissions;
                    if (m.TypeModel is ServerManagerLibrary.PermissionFilesReportModel accessPermissionsModel)
                    {
                        accessPermissionsModel.IncludeFiles = accessPermissionsReportCfg.OptionsCfg.IncludeFiles;
                        accessPermissionsModel.DetailSubDirsAndFiles = accessPermissionsReportCfg.OptionsCfg.DetailSubDirsAndFiles;
                        // Column positions 3, 4 and 5 take the legacy access mask, access type and
                        // access flags options, so the current model's column order is fixed by
                        // these indexes.
                        accessPermissionsModel.ColumnsModel.Columns.Items[3].Enabled = accessPermissionsReportCfg.OptionsCfg.AccessMask;
                        accessPermissionsModel.ColumnsModel.Columns.Items[4].Enabled = accessPermissionsReportCfg.OptionsCfg.AccessType;
                        accessPermissionsModel.ColumnsModel.Columns.Items[5].Enabled = accessPermissionsReportCfg.OptionsCfg.AccessFlags;
                        accessPermissionsModel.IncludeOwner = accessPermissionsReportCfg.OptionsCfg.IncludeOwner;
                        accessPermissionsModel.HideBuiltInAccounts = accessPermissionsReportCfg.OptionsCfg.HideBuiltInAccounts;
                        accessPermissionsModel.IgnoreFileSystemNotFoundErrors = accessPermissionsReportCfg.DirectoriesCfg.IgnoreDirectoryNotFoundErrors;

                        // aceMask
                        accessPermissionsModel.AccessMaskEnabled = accessPermissionsReportCfg.OptionsCfg.AceMaskFilter != ACEMask.None;
                        // The mask filter is enabled whenever the legacy mask is anything other
                        // than None.
                        accessPermissionsModel.AccessMaskFilter = accessPermissionsReportCfg.OptionsCfg.AceMaskFilter;

                        // With subdirectory monitoring, the single parent directory becomes one
                        // item that monitors its subdirectories; otherwise each listed directory
                        // becomes its own item without that flag.
                        if (accessPermissionsReportCfg.DirectoriesCfg.MonitorSubDirectories)
                        {
                            var item = accessPermissionsModel.AddItemModelEx(accessPermissionsReportCfg.DirectoriesCfg.ParentDirectory, false);
                            item.MonitorSubDirectories = true;
                            item.Recurse = accessPermissionsReportCfg.OptionsCfg.IncludeSubDirs;
                        }
                        else
                        {
                            foreach (var directory in accessPermissionsReportCfg.DirectoriesCfg.Directories)
                            {
                                var item = accessPermissionsModel.AddItemModelEx(directory, false);
                                item.MonitorSubDirectories = false;
                                item.Recurse = accessPermissionsReportCfg.OptionsCfg.IncludeSubDirs;
                            }
                        }
                    }
                }
                else if (legacyReport.BaseCfg is ServerManager.Lib.Reports.DiskMonitors.DuplicateFiles.DuplicateFilesReportCfg dudplicateFilesReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.DuplicateFiles;
                    if (m.TypeModel is ServerManagerLibrary.DuplicateFilesReportModel duplicateFileModel)
                    {
                        duplicateFileModel.IgnoreFileSystemNotFoundErrors = dudplicateFilesReportCfg.DirectoriesCfg.IgnoreDirectoryNotFoundErrors;
                        duplicateFileModel.MatchName = dudplicateFilesReportCfg.MatchName;
                        duplicateFileModel.MatchSize = dudplicateFilesReportCfg.MatchSize;
                        duplicateFileModel.MatchModifiedDate = dudplicateFilesReportCfg.MatchModifiedDate;
                        if (dudplicateFilesReportCfg.DirectoriesCfg.MonitorSubDirectories)
                        {
                            var item = duplicateFileModel.AddItemModelEx(dudplicateFilesReportCfg.DirectoriesCfg.ParentDirectory, false);
                            item.MonitorSubDirectories = true;
                        }
                        else
                        {
                            foreach (var directory in dudplicateFilesReportCfg.DirectoriesCfg.Directories)
                            {
                                var item = duplicateFileModel.AddItemModelEx(directory, false);
                                item.MonitorSubDirectories = false;
                            }
                        }
                    }
                }
                else if (legacyReport.BaseCfg is ServerManager.Lib.Reports.DiskMonitors.FileExtension.FileExtensionReportCfg fileExtensionReportCfg)
                {
                    // Four legacy file listing reports become the file list report and differ only
                    // in sort: extension ascending here, size descending for largest files, access
                    // time ascending for least accessed and descending for recently accessed.
                    m.Type = ServerManagerLibrary.ReportTypes.FileList;
                    if (m.TypeModel is ServerManagerLibrary.SortedFilesReportModel sortFilesModel)
                    {
                        sortFilesModel.IgnoreFileSystemNotFoundErrors = fileExtensionReportCfg.DirectoriesCfg.IgnoreDirectoryNotFoundErrors;
                        sortFilesModel.ColumnsModel.SortByColumn = "EXTENTION";
                        sortFilesModel.ColumnsModel.SortDirection = System.ComponentModel.ListSortDirection.Ascending;

                        if (fileExtensionReportCfg.DirectoriesCfg.MonitorSubDirectories)
                        {
                            var item = sortFilesModel.AddItemModelEx(fileExtensionReportCfg.DirectoriesCfg.ParentDirectory, false);
                            item.MonitorSubDirectories = true;
                        }
                        else
                        {
                            foreach (var directory in fileExtensionReportCfg.DirectoriesCfg.Directories)
                            {
                                var item = sortFilesModel.AddItemModelEx(directory, false);
                                item.MonitorSubDirectories = false;
                            }
                        }
                    }
                }
                else if (legacyReport.BaseCfg is ServerManager.Lib.Reports.DiskMonitors.LargestFiles.LargestFilesReportCfg largestFilesReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.FileList;
                    if (m.TypeModel is ServerManagerLibrary.SortedFilesReportModel sortFilesModel)
                    {
                        sortFilesModel.IgnoreFileSystemNotFoundErrors = largestFilesReportCfg.DirectoriesCfg.IgnoreDirectoryNotFoundErrors;
                        sortFilesModel.ColumnsModel.SortByColumn = "SIZE";
                        sortFilesModel.ColumnsModel.SortDirection = System.ComponentModel.ListSortDirection.Descending;

                        if (largestFilesReportCfg.DirectoriesCfg.MonitorSubDirectories)
                        {
                            var item = sortFilesModel.AddItemModelEx(largestFilesReportCfg.DirectoriesCfg.ParentDirectory, false);
                            item.MonitorSubDirectories = true;
                        }
                        else
                        {
                            foreach (var directory in largestFilesReportCfg.DirectoriesCfg.Directories)
                            {
                                var item = sortFilesModel.AddItemModelEx(directory, false);
                                item.MonitorSubDirectories = false;
                            }
                        }
                    }
                }
                else if (legacyReport.BaseCfg is ServerManager.Lib.Reports.DiskMonitors.LeastAccessedFiles.LeastAccessedFilesReportCfg leastAccessedFilesReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.FileList;
                    if (m.TypeModel is ServerManagerLibrary.SortedFilesReportModel sortFilesModel)
                    {
                        sortFilesModel.IgnoreFileSystemNotFoundErrors = leastAccessedFilesReportCfg.DirectoriesCfg.IgnoreDirectoryNotFoundErrors;
                        sortFilesModel.ColumnsModel.SortByColumn = "FILE_SYSTEM_ACCESSED";
                        sortFilesModel.ColumnsModel.SortDirection = System.ComponentModel.ListSortDirection.Ascending;

                        if (leastAccessedFilesReportCfg.DirectoriesCfg.MonitorSubDirectories)
                        {
                            var item = sortFilesModel.AddItemModelEx(leastAccessedFilesReportCfg.DirectoriesCfg.ParentDirectory, false);
                            item.MonitorSubDirectories = true;
                        }
                        else
                        {
                            foreach (var directory in leastAccessedFilesReportCfg.DirectoriesCfg.Directories)
                            {
                                var item = sortFilesModel.AddItemModelEx(directory, false);
                                item.MonitorSubDirectories = false;
                            }
                        }
                    }
                }
                else if (legacyReport.BaseCfg is ServerManager.Lib.Reports.DiskMonitors.RecentlyAccessedFiles.RecentlyAccessedFilesReportCfg recentlyAccessedFilesReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.FileList;
                    if (m.TypeModel is ServerManagerLibrary.SortedFilesReportModel sortFilesModel)
                    {
                        sortFilesModel.IgnoreFileSystemNotFoundErrors = recentlyAccessedFilesReportCfg.DirectoriesCfg.IgnoreDirectoryNotFoundErrors;
                        sortFilesModel.ColumnsModel.SortByColumn = "FILE_SYSTEM_ACCESSED";
                        sortFilesModel.ColumnsModel.SortDirection = System.ComponentModel.ListSortDirection.Descending;

                        if (recentlyAccessedFilesReportCfg.DirectoriesCfg.MonitorSubDirectories)
                        {
                            var item = sortFilesModel.AddItemModelEx(recentlyAccessedFilesReportCfg.DirectoriesCfg.ParentDirectory, false);
                            item.MonitorSubDirectories = true;
                        }
                        else
                        {
                            foreach (var directory in recentlyAccessedFilesReportCfg.DirectoriesCfg.Directories)
                            {
                                var item = sortFilesModel.AddItemModelEx(directory, false);
                                item.MonitorSubDirectories = false;
                            }
                        }
                    }
                }
                else if (legacyReport.BaseCfg is AccountManagementReportCfg accountManagementReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.AccountManagement;
                    ServerManagerLibrary.AccountManagementReportModel reportModel = m.TypeModel as ServerManagerLibrary.AccountManagementReportModel;
                    if (reportModel != null)
                    {
                        Convert(reportModel.UserFiltersModel, accountManagementReportCfg);
                        Convert(reportModel, accountManagementReportCfg);
                    }
                }
                else if (legacyReport.BaseCfg is NewAccountsReportCfg newAccountsReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.NewAccounts;
                    ServerManagerLibrary.NewAccountsReportModel reportModel = m.TypeModel as ServerManagerLibrary.NewAccountsReportModel;
                    if (reportModel != null)
                    {
                        Convert(reportModel.UserFiltersModel, newAccountsReportCfg);
                        Convert(reportModel, newAccountsReportCfg);
                    }
                }
                else if (legacyReport.BaseCfg is ObjectAccessReportCfg objectAccessReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.ObjectAccessFailures;
                    ServerManagerLibrary.ObjectAccessReportModel reportModel = m.TypeModel as ServerManagerLibrary.ObjectAccessReportModel;
                    if (reportModel != null)
                    {
                        Convert(reportModel.UserFiltersModel, objectAccessReportCfg);
                        Convert(reportModel, objectAccessReportCfg);
                        reportModel.ShowCount = objectAccessReportCfg.ShowCount;
                        // Group-by values map to fixed column names; any other value keeps the
                        // default grouping.
                        switch (objectAccessReportCfg.GroupBy)
                        {
                            case ServerManagerLibrary.ObjectAccessReportModel.GroupBy.Accessmask:
                                reportModel.ColumnsModel.GroupByColumn = "ACCESS_MASK";
                                break;
                            case ServerManagerLibrary.ObjectAccessReportModel.GroupBy.Handle:
                                reportModel.ColumnsModel.GroupByColumn = "OBJECT";
                                break;
                            case ServerManagerLibrary.ObjectAccessReportModel.GroupBy.Process:
                                reportModel.ColumnsModel.GroupByColumn = "PROCESS";
                                break;
                            case ServerManagerLibrary.ObjectAccessReportModel.GroupBy.User:
                                reportModel.ColumnsModel.GroupByColumn = "USERNAME";
                                break;
                        }

                        // The single legacy filter, when mapped, becomes the report's filter id.
                        if (filterMappings.ContainsKey(objectAccessReportCfg.FilterId))
                        {
                            reportModel.FilterIds.AddId(filterMappings[objectAccessReportCfg.FilterId].Id);
                        }
                    }
                }
                else if (legacyReport.BaseCfg is SecurityGroupManagementReportCfg securityGroupManagementReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.SecurityGroupManagement;
                    ServerManagerLibrary.SecurityGroupManagementReportModel reportModel = m.TypeModel as ServerManagerLibrary.SecurityGroupManagementReportModel;
                    if (reportModel != null)
                    {
                        Convert(reportModel.UserFiltersModel, securityGroupManagementReportCfg);
                        Convert(reportModel, securityGroupManagementReportCfg);
                    }
                }
                else if (legacyReport.BaseCfg is SuccessLogonsReportCfg successLogonsReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.SuccessLogons;
                    ServerManagerLibrary.SuccessLogonsReportModel reportModel = m.TypeModel as ServerManagerLibrary.SuccessLogonsReportModel;
                    if (reportModel != null)
                    {
                        Convert(reportModel.UserFiltersModel, successLogonsReportCfg);
                        Convert(reportModel, successLogonsReportCfg);
                        // All logon types are selected first, then the legacy flags turn on the
                        // summary and individual event switches.
                        reportModel.LogonTypesModel.SelectAll();
                        reportModel.ShowCount = successLogonsReportCfg.ShowCount;
                        if ((successLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Summary) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.Summary)
                        {
                            reportModel.Summary = true;
                        }
                        if ((successLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.AccountLogon) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.AccountLogon)
                        {
                            reportModel.Logon4624 = true;
                        }
                        if ((successLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.TerminalServiceDisconnected) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.TerminalServiceDisconnected)
                        {
                            reportModel.Logon4634 = true;
                        }
                        if ((successLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.UserInitiatedLoggedOff) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.UserInitiatedLoggedOff)
                        {
                            reportModel.Logon4647 = true;
                        }
                        if ((successLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.KerberosAuthenticationTicket) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.KerberosAuthenticationTicket)
                        {
                            reportModel.Logon4768 = true;
                        }
                        // KerberosAuthenticationTicket and KerberosPreAuthentication both set
                        // Logon4768.
                        if ((successLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.KerberosPreAuthentication) == ServerManager.Lib.Logs.EventLogs.Filters.SuccessLogonTypes.KerberosPreAuthentication)
                        {
                            reportModel.Logon4768 = true;
                        }
                    }
                }
                else if (legacyReport.BaseCfg is FailedLogonsReportCfg failedLogonsReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.FailedLogons;
                    ServerManagerLibrary.FailedLogonsReportModel reportModel = m.TypeModel as ServerManagerLibrary.FailedLogonsReportModel;
                    if (reportModel != null)
                    {
                        Convert(reportModel.UserFiltersModel, failedLogonsReportCfg);
                        Convert(reportModel, failedLogonsReportCfg);
                        reportModel.LogonTypesModel.SelectAll();
                        reportModel.ShowCount = failedLogonsReportCfg.ShowCount;
                        // The Workstation flag turns on the summary.
                        if ((failedLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.Workstation) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.Workstation)
                        {
                            reportModel.Summary = true;
                        }
                        if ((failedLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.FailLogon) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.FailLogon)
                        {
                            reportModel.Logon4625 = true;
                        }
                        // AccountLogon turns on 4768, 4771 and 4776 together; the narrower flags
                        // below each set one of them.
                        if ((failedLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.AccountLogon) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.AccountLogon)
                        {
                            reportModel.Logon4768 = true;
                            reportModel.Logon4771 = true;
                            reportModel.Logon4776 = true;
                        }
                        if ((failedLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.Kerberos) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.Kerberos)
                        {
                            reportModel.Logon4768 = true;
                        }
                        if ((failedLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.KerberosPreAuthentication) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.KerberosPreAuthentication)
                        {
                            reportModel.Logon4771 = true;
                        }
                        if ((failedLogonsReportCfg.Types & ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.NTLMAuthentication) == ServerManager.Lib.Logs.EventLogs.Filters.FailedLogonTypes.NTLMAuthentication)
                        {
                            reportModel.Logon4776 = true;
                        }
                    }
                }
                else if (legacyReport.BaseCfg is LogonSessionsReportCfg logonSessionsReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.LogonSessions;
                    ServerManagerLibrary.LogonSessionsReportModel reportModel = m.TypeModel as ServerManagerLibrary.LogonSessionsReportModel;
                    if (reportModel != null)
                    {
                        Convert(reportModel.UserFiltersModel, logonSessionsReportCfg);
                        Convert(reportModel, logonSessionsReportCfg);
                        reportModel.OnlyShowLatest = logonSessionsReportCfg.OnlyShowLatest;
                        reportModel.LogonTypesModel.Interactive = logonSessionsReportCfg.Interactive;
                        reportModel.LogonTypesModel.Network = logonSessionsReportCfg.Network;
                        reportModel.LogonTypesModel.Batch = logonSessionsReportCfg.Batch;
                        reportModel.LogonTypesModel.Service = logonSessionsReportCfg.Service;
                        reportModel.LogonTypesModel.Unlock = logonSessionsReportCfg.Unlock;
                        reportModel.LogonTypesModel.NetworkClearText = logonSessionsReportCfg.NetworkClearText;
                        reportModel.LogonTypesModel.NewCredentials = logonSessionsReportCfg.NewCredentials;
                        reportModel.LogonTypesModel.RemoteInteractive = logonSessionsReportCfg.RemoteInteractive;
                        reportModel.LogonTypesModel.CachedInteractive = logonSessionsReportCfg.CachedInteractive;
                        reportModel.DurationFilterEnabled = logonSessionsReportCfg.DurationFilterEnabled;
                        reportModel.DurationFilterPeriod = logonSessionsReportCfg.DurationFilterPeriod;
                        reportModel.DurationFilterPeriodUnits = logonSessionsReportCfg.DurationFilterPeriodUnits;
                    }
                }
                else if (legacyReport.BaseCfg is EventLogReportCfg eventLogReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.EventLogStandard;
                    ServerManagerLibrary.EventLogReportModel reportModel = m.TypeModel as ServerManagerLibrary.EventLogReportModel;
                    if (reportModel != null)
                    {
                        reportModel.HideDuplicates = eventLogReportCfg.HideDuplicates;
                        reportModel.CollapseOrder = eventLogReportCfg.CollapseOrder;
                        reportModel.FilterOption = eventLogReportCfg.FilterOption;

                        Convert(reportModel, eventLogReportCfg);

                        foreach (var log in eventLogReportCfg.Logs)
                        {
                            // Each legacy log name is added to the report's event log list.
                            reportModel.EventLogItemsReportModel.AddLog(log, false);
                        }

                        // Filters and their frequency rules come last, after date criteria and
                        // logs.
                        Convert(reportModel, eventLogReportCfg.FilterItemCfgs);
                    }
                }
                else if (legacyReport.BaseCfg is SyslogReportCfg syslogReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.SyslogStandard;
                    ServerManagerLibrary.SyslogReportModel reportModel = m.TypeModel as ServerManagerLibrary.SyslogReportModel;
                    if (reportModel != null)
                    {
                        reportModel.FilterOption = syslogReportCfg.FilterOption;

                        Convert(reportModel, syslogReportCfg);
                        Convert(reportModel, syslogReportCfg.FilterItemCfgs);
                    }
                }
                else if (legacyReport.BaseCfg is LogReportCfg logReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.TextLogStandard;
                    ServerManagerLibrary.TextLogReportModel reportModel = m.TypeModel as ServerManagerLibrary.TextLogReportModel;
                    if (reportModel != null)
                    {
                        reportModel.FilterOption = logReportCfg.FilterOption;
                        Convert(reportModel, logReportCfg);
                        Convert(reportModel, logReportCfg.FilterItemCfgs);
                    }
                }
                else if (legacyReport.BaseCfg is ErrorReportCfg)
                {
                    // Error reports become summary reports with default summary settings.
                    m.Type = ServerManagerLibrary.ReportTypes.Summary;
                }
                else if (legacyReport.BaseCfg is SummaryReportCfg summaryReportCfg)
                {
                    m.Type = ServerManagerLibrary.ReportTypes.Summary;
                    ServerManagerLibrary.SummaryReportModel reportModel = m.TypeModel as ServerManagerLibrary.SummaryReportModel;
                    if (reportModel != null)
                    {
                        reportModel.Execute = summaryReportCfg.Execute;
                        // Template groups and templates translate through their mappings, which is
                        // why reports run after templates.
                        Convert(reportModel.TemplateGroupsModel, summaryReportCfg.TemplateGroupsCfg, templateGroupMappings);
                        Convert(reportModel.TemplatesModel, summaryReportCfg.TemplatesCfg, templateMappings);
                        reportModel.GroupBy = summaryReportCfg.GroupBy;
                        reportModel.HideInfoResults = summaryReportCfg.HideInformationItems;
                        reportModel.HideErrorResults = summaryReportCfg.HideErrorItems;
                    }
                }

                // Group ids translate through reportGroupMappings; 0 goes to the Imported report
                // group.
                Convert(m.GroupAssignmentsModel, legacyReport.GroupAssignmentsCfg, reportGroupMappings);

                // Name lookup comes first: a same-named equivalent is reused; when a same-named
                // report differs, any equivalent report elsewhere is reused, or else this report
                // is renamed.
                var reportModelItem = ReportsObject.Instance.dat.GetItem(m.Name);
                if (reportModelItem != null)
                {
                    if (reportModelItem.IsEquivalent(m))
                    {
                        reportMappings.Add(legacyReport.Id, reportModelItem);
                        Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.REPORT, reportModelItem));
                        continue;
                    }
                    else
                    {
                        reportModelItem = FindEquivalentModel(m);
                        if (reportModelItem != null)
                        {
                            reportMappings.Add(legacyReport.Id, reportModelItem);
                            Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.REPORT, reportModelItem));
                            continue;
                        }
                        else
                        {
                            m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(ReportsObject.Instance.dat.Items, m.Name);
                        }
                    }
                }
                else
                {
                    reportModelItem = FindEquivalentModel(m);
                    if (reportModelItem != null && reportModelItem.Name == m.Name)
                    {
                        reportMappings.Add(legacyReport.Id, reportModelItem);
                        Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.REPORT, reportModelItem));
                        continue;
                    }
                }

                if (m.IsNew)
                {
                    ReportsObject.Instance.Create(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.REPORT, m));
                }
                else
                {
                    ReportsObject.Instance.Update(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.REPORT, m));
                }

                // Reuse branches above have already mapped the id; this adds the created or
                // updated report.
                if (!reportMappings.ContainsKey(legacyReport.Id))
                {
                    reportMappings.Add(legacyReport.Id, m);
                }
            }
        }

        /// <summary>
        /// Adds each mapped legacy filter to the report with a frequency rule; the legacy rule's
        /// Value becomes Count and its Period becomes Value, with collapse order fixed to
        /// FirstEvent. Unmapped filters are dropped with their rules.
        /// </summary>
        private void Convert(ServerManagerLibrary.BaseStandardLogReportModel tm, List<ServerManager.Lib.Reports.LogMonitors.ReportFilterItemCfg> filterItemCfgs)
        {
            foreach (var filterItemCfg in filterItemCfgs)
            {
                if (filterMappings.ContainsKey(filterItemCfg.FilterCfgId))
                {
                    uint id = filterMappings[filterItemCfg.FilterCfgId].Id;
                    tm.FilterIds.AddId(id);
                    tm.FrequencyRulesModel.Add(new ServerManagerLibrary.FrequencyRuleModel
                    {
                        FilterId = id,
                        Enabled = filterItemCfg.FrequencyRuleCfg.Enabled,
                        Count = (int)filterItemCfg.FrequencyRuleCfg.Value,
                        Value = (int)filterItemCfg.FrequencyRuleCfg.Period,
                        Units = ServerManagerLibrary.ThrottlePeriodHelper.Convert(filterItemCfg.FrequencyRuleCfg.PeriodUnits),
                        CollapseOrder = ServerManagerLibrary.CollapseOrderTypes.FirstEvent
                    }, true);
                }
            }
        }

        /// <summary>
        /// Adds repository text logs by host and log name, skipping entries whose data provider was
        /// not imported.
        /// </summary>
        private void Convert(ServerManagerLibrary.ListModel<ServerManagerLibrary.LogRepositoryLogModel> models, List<ServerManager.Lib.LogRepository.RepositoryTextLogId> repLogIds)
        {
            foreach (var m in repLogIds)
            {
                if (dataProviderMappings.ContainsKey(m.DataProviderCfgId))
                {
                    models.Add(new ServerManagerLibrary.LogRepositoryLogModel(dataProviderMappings[m.DataProviderCfgId].Id, ServerManagerLibrary.LogTypes.Text, m.Host, m.Log), true);
                }
            }
        }

        /// <summary>
        /// Syslog repository entries use the fixed log name Syslog.
        /// </summary>
        private void Convert(ServerManagerLibrary.ListModel<ServerManagerLibrary.LogRepositoryLogModel> models, List<ServerManager.Lib.LogRepository.RepositorySyslogId> repLogIds)
        {
            foreach (var m in repLogIds)
            {
                if (dataProviderMappings.ContainsKey(m.DataProviderCfgId))
                {
                    models.Add(new ServerManagerLibrary.LogRepositoryLogModel(dataProviderMappings[m.DataProviderCfgId].Id, ServerManagerLibrary.LogTypes.Syslog, m.Host, "Syslog"), true);
                }
            }
        }

        /// <summary>
        /// Event log repository entries keep their host and log name, skipping unmapped providers.
        /// </summary>
        private void Convert(ServerManagerLibrary.ListModel<ServerManagerLibrary.LogRepositoryLogModel> models, List<ServerManager.Lib.LogRepository.RepositoryEventLogId> repLogIds)
        {
            foreach (var m in repLogIds)
            {
                if (dataProviderMappings.ContainsKey(m.DataProviderCfgId))
                {
                    models.Add(new ServerManagerLibrary.LogRepositoryLogModel(dataProviderMappings[m.DataProviderCfgId].Id, ServerManagerLibrary.LogTypes.EventLog, m.Host, m.Log), true);
                }
            }
        }

        /// <summary>
        /// Copies date criteria, day/time exclusions and explicit repository logs for text log
        /// reports; the two overloads below do the same for syslog and event log reports.
        /// </summary>
        private void Convert(ServerManagerLibrary.ILogReportModel model, ServerManager.Lib.Reports.LogMonitors.TextLogs.BaseTextLogReportCfg cfg)
        {
            Convert(model.DateCriteriaModel, cfg.DateCriteriaCfg);
            Convert(model.DayTimeXModel, cfg.DayTimeXCfg);
            Convert(model.ExplicitModels, cfg.RepLogIds);
        }

        private void Convert(ServerManagerLibrary.ILogReportModel model, ServerManager.Lib.Reports.LogMonitors.Syslogs.BaseSyslogReportCfg cfg)
        {
            Convert(model.DateCriteriaModel, cfg.DateCriteriaCfg);
            Convert(model.DayTimeXModel, cfg.DayTimeXCfg);
            Convert(model.ExplicitModels, cfg.RepLogIds);
        }

        private void Convert(ServerManagerLibrary.ILogReportModel model, BaseEventLogReportCfg cfg)
        {
            Convert(model.DateCriteriaModel, cfg.DateCriteriaCfg);
            Convert(model.DayTimeXModel, cfg.DayTimeXCfg);
            Convert(model.ExplicitModels, cfg.RepLogIds);
        }

        /// <summary>
        /// Sets the AD validation flag and replaces the include and exclude user lists with the
        /// legacy ones.
        /// </summary>
        private void Convert(ServerManagerLibrary.UserFiltersModel model, BaseSecurityEventLogReportCfg cfg)
        {
            model.ValidateADUsers = cfg.OnlyShowADUsers;
            model.IncludeUsers.ReplaceRange(cfg.IncludeUsers);
            model.ExcludeUsers.ReplaceRange(cfg.ExcludeUsers);
        }

        /// <summary>
        /// Copies the date window fields and maps the range choice.
        /// </summary>
        private void Convert(ServerManagerLibrary.DateCriteriaModel model, ServerManager.Lib.Logs.Filters.DateCriteriaCfg cfg)
        {
            model.After = cfg.After;
            model.Before = cfg.Before;
            model.LastXHours = cfg.LastXHours;
            model.UseAfter = cfg.UseAfter;
            model.UseBefore = cfg.UseBefore;
            model.Value = Convert(cfg.Value);
        }

        /// <summary>
        /// Range names map one to one; an unknown value falls back to the last seven days.
        /// </summary>
        private ServerManagerLibrary.DateRangeTypes Convert(ServerManager.Lib.Logs.Filters.DateTimeRanges cfg)
        {
            switch (cfg)
            {
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.IGNORE:
                    return ServerManagerLibrary.DateRangeTypes.Ignore;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.LAST_7_DAYS:
                    return ServerManagerLibrary.DateRangeTypes.Last7Days;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.LAST_30_DAYS:
                    return ServerManagerLibrary.DateRangeTypes.Last30days;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.LAST_90_DAYS:
                    return ServerManagerLibrary.DateRangeTypes.Last90Days;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.TODAY:
                    return ServerManagerLibrary.DateRangeTypes.Today;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.YESTERDAY:
                    return ServerManagerLibrary.DateRangeTypes.Yesterday;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.THIS_WEEK:
                    return ServerManagerLibrary.DateRangeTypes.ThisWeek;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.LAST_WEEK:
                    return ServerManagerLibrary.DateRangeTypes.LastWeek;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.THIS_MONTH:
                    return ServerManagerLibrary.DateRangeTypes.ThisMonth;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.LAST_MONTH:
                    return ServerManagerLibrary.DateRangeTypes.LastMonth;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.THIS_YEAR:
                    return ServerManagerLibrary.DateRangeTypes.ThisYear;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.LAST_YEAR:
                    return ServerManagerLibrary.DateRangeTypes.LastYear;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.LAST_X_HOURS:
                    return ServerManagerLibrary.DateRangeTypes.LastXHours;
                case ServerManager.Lib.Logs.Filters.DateTimeRanges.CUSTOM:
                    return ServerManagerLibrary.DateRangeTypes.Custom;
            }

            return ServerManagerLibrary.DateRangeTypes.Last7Days;
        }

        /// <summary>
        /// Linear scan of existing reports; the first IsEquivalent match is returned.
        /// </summary>
        private ServerManagerLibrary.ReportModel FindEquivalentModel(ServerManagerLibrary.ReportModel newModel)
        {
            foreach (var m in ReportsObject.Instance.dat.Items)
            {
                if (m.IsEquivalent(newModel))
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Assigns host groups to report groups for every legacy link whose ends were both mapped.
        /// </summary>
        private void ImportHostGroupReportGroupLinks()
        {
            var hostDat = new ServerManager.Lib.Dat.HostGroupReportGroupLinksDat(path);
            foreach (KeyValuePair<uint, List<uint>> link in hostDat.Items)
            {
                foreach (var i in link.Value)
                {
                    if (hostGroupMappings.ContainsKey(link.Key) && reportGroupMappings.ContainsKey(i))
                    {
                        var hostGroup = hostGroupMappings[link.Key];
                        var reportGroup = reportGroupMappings[i];
                        GroupsObject.Instance.AssignHostGroupToTargetGroup(sender, new ServerManagerLibrary.NodeModel(hostGroup), new ServerManagerLibrary.NodeModel(reportGroup));
                    }
                }
            }
        }

        /// <summary>
        /// Assigns each mapped report to each mapped host group, one group per call.
        /// </summary>
        private void ImportHostGroupReportLinks()
        {
            var reportDat = new ServerManager.Lib.Dat.HostGroupReportLinksDat(path);
            foreach (KeyValuePair<uint, List<uint>> link in reportDat.Items)
            {
                foreach (var i in link.Value)
                {
                    if (hostGroupMappings.ContainsKey(link.Key) && reportMappings.ContainsKey(i))
                    {
                        var group = hostGroupMappings[link.Key];
                        var report = reportMappings[i];
                        ReportsObject.Instance.AssignHostGroupsToReport(sender, report.Id, new[] { group.Id }, true);
                    }
                }
            }
        }

        /// <summary>
        /// Assigns each mapped host to each mapped report group.
        /// </summary>
        private void ImportHostReportGroupLinks()
        {
            var dat = new ServerManager.Lib.Dat.HostReportGroupLinksDat(path);
            foreach (KeyValuePair<uint, List<uint>> link in dat.Items)
            {
                foreach (var i in link.Value)
                {
                    if (hostMappings.ContainsKey(link.Key) && reportGroupMappings.ContainsKey(i))
                    {
                        var host = hostMappings[link.Key];
                        var reportGroup = reportGroupMappings[i];
                        HostsObject.Instance.AssignHostToReportGroup(sender, reportGroup.Id, host.Id, true);
                    }
                }
            }
        }

        /// <summary>
        /// Assigns each mapped report directly to each mapped host.
        /// </summary>
        private void ImportHostReportLinks()
        {
            var dat = new ServerManager.Lib.Dat.HostReportLinksDat(path);
            foreach (KeyValuePair<uint, List<uint>> link in dat.Items)
            {
                foreach (var i in link.Value)
                {
                    if (hostMappings.ContainsKey(link.Key) && reportMappings.ContainsKey(i))
                    {
                        var host = hostMappings[link.Key];
                        var report = reportMappings[i];
                        HostsObject.Instance.AssignReportToHost(sender, host.Id, report.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Converts each legacy auto-config, translating its schedule, actions, directory service,
        /// filter and host assignment lists through the mappings filled earlier, then reuses or
        /// creates it under the same name rules as reports.
        /// </summary>
        private void ImportAutoConfigs(ServerManagerLibrary.GroupModel importAutoConfigGroupModel)
        {
            var legacyAutoConfigs = new ServerManager.Lib.Dat.AutoConfigsDat(path);
            foreach (var legacyAutoConfig in legacyAutoConfigs.Items)
            {
                ServerManagerLibrary.AutoConfigModel m = new ServerManagerLibrary.AutoConfigModel();

                Convert(m.ExecutionEnabledModel, legacyAutoConfig.EnableDisableCfg);

                if (scheduleMappings.ContainsKey(legacyAutoConfig.ScheduleId))
                {
                    m.SchedulesModel.ScheduleId = scheduleMappings[legacyAutoConfig.ScheduleId].Id;
                }

                m.RetainHistoryDays = legacyAutoConfig.RetainHistoryDays;

                // Action ids resolve only for actions that GetReferencedActionIds collected from
                // templates and reports.
                Convert(m.OnCompleteActionIdsModel, legacyAutoConfig.CompleteActionIdsCfg);
                Convert(m.OnErrorActionIdsModel, legacyAutoConfig.ErrorActionsCfg.ActionIdsCfg);
                Convert(m.ActionRulesModel, legacyAutoConfig.ErrorActionsCfg.ActionRulesCfg);

                if (directoryServiceMappings.ContainsKey(legacyAutoConfig.DirectoryServiceId))
                {
                    m.DirectoryServiceId = directoryServiceMappings[legacyAutoConfig.DirectoryServiceId].Id;
                }

                m.Name = legacyAutoConfig.Name;
                m.Path = legacyAutoConfig.Path;
                m.Recurse = legacyAutoConfig.Recurse;
                m.Domain = legacyAutoConfig.DomainName;
                m.RemoveHosts = legacyAutoConfig.RemoveHostsNotFound;
                m.HostAssignmentsModel.SynchronizeHostGroups = legacyAutoConfig.SynchronizeHostGroups;

                // Filter id 0 means none; an unmapped id also leaves the model's filter unset.
                if (legacyAutoConfig.FilterId > 0)
                {
                    if (filterMappings.ContainsKey(legacyAutoConfig.FilterId))
                    {
                        m.FilterId = filterMappings[legacyAutoConfig.FilterId].Id;
                    }
                }

                m.HostAssignmentsModel.Exclusions.AddRange(legacyAutoConfig.Exclusions);

                // Each assignment list drops ids whose target was not imported.
                Convert(m.HostAssignmentsModel.HostGroupsModel, legacyAutoConfig.HostGroupsCfg, hostGroupMappings);
                Convert(m.HostAssignmentsModel.TemplateGroupsModel, legacyAutoConfig.TemplateGroupsCfg, templateGroupMappings);
                Convert(m.HostAssignmentsModel.TemplatesModel, legacyAutoConfig.TemplatesCfg, templateMappings);
                Convert(m.HostAssignmentsModel.ReportGroupsModel, legacyAutoConfig.ReportGroupsCfg, reportGroupMappings);
                Convert(m.HostAssignmentsModel.ReportsModel, legacyAutoConfig.ReportsCfg, reportMappings);

                // autoConfigGroupMappings holds only the Imported root, so only legacy group id 0
                // survives here.
                Convert(m.GroupAssignmentsModel, legacyAutoConfig.GroupAssignmentsCfg, autoConfigGroupMappings);

                // Name lookup follows the same reuse-or-rename rules as reports.
                var model = AutoConfigsObject.Instance.dat.GetItem(m.Name);
                if (model != null)
                {
                    if (model.IsEquivalent(m))
                    {
                        autoConfigMappings.Add(legacyAutoConfig.Id, model);
                        Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.AUTO_CONFIG_EX, model));
                        continue;
                    }
                    else
                    {
                        model = FindEquivalentModel(m);
                        if (model != null)
                        {
                            autoConfigMappings.Add(legacyAutoConfig.Id, model);
                            Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.AUTO_CONFIG_EX, model));
                            continue;
                        }
                        else
                        {
                            m.Name = ServerManagerLibrary.BasePkNameModel.GetNextAvailableName(AutoConfigsObject.Instance.dat.Items, m.Name);
                        }
                    }
                }
                else
                {
                    model = FindEquivalentModel(m);
                    if (model != null && model.Name == m.Name)
                    {
                        autoConfigMappings.Add(legacyAutoConfig.Id, model);
                        Log(XPlatformShared.Level.VeryLow, "Already exists".AppendKvp(Resources.AUTO_CONFIG_EX, model));
                        continue;
                    }
                }

                if (m.IsNew)
                {
                    AutoConfigsObject.Instance.Create(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.CREATED.AppendKvp(Resources.AUTO_CONFIG_EX, m));
                }
                else
                {
                    AutoConfigsObject.Instance.Update(sender, m);
                    Log(XPlatformShared.Level.Low, Resources.UPDATED.AppendKvp(Resources.AUTO_CONFIG_EX, m));
                }

                if (!autoConfigMappings.ContainsKey(legacyAutoConfig.Id))
                {
                    autoConfigMappings.Add(legacyAutoConfig.Id, m);
                }
            }
        }

        /// <summary>
        /// Linear scan of existing auto-configs; the first IsEquivalent match is returned.
        /// </summary>
        private ServerManagerLibrary.AutoConfigModel FindEquivalentModel(ServerManagerLibrary.AutoConfigModel newModel)
        {
            foreach (var m in AutoConfigsObject.Instance.dat.Items)
            {
                if (m.IsEquivalent(newModel))
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds monitor hierarchy placements: each legacy entry maps a monitor group to a list
        /// of host and template pairs, and each pair whose group, host and template were all
        /// imported is assigned.
        /// </summary>
        private void ImportMonitorHierarchy()
        {
            var dat = new ServerManager.Lib.Dat.MonitorHierarchyLinksDat(path);
            foreach (KeyValuePair<ulong, List<ulong>> link in dat.Items)
            {
                // Keys are stored as ulong and narrowed to uint, keeping only the low 32 bits.
                var monitorGroupId = (uint)link.Key;

                if (!monitorGroupMappings.ContainsKey(monitorGroupId))
                {
                    continue;
                }

                var monitorGroupModelId = monitorGroupMappings[monitorGroupId].Id;

                foreach (var i in link.Value)
                {
                    // Each value packs the host id in the high 32 bits and the template id in the
                    // low 32 bits; for 0x0000000500000009 the host is 5 and the template 9.
                    var hostId = (uint)(i >> 32);
                    var templateId = (uint)i;

                    // Pairs with an unmapped host or template are skipped.
                    if (!hostMappings.ContainsKey(hostId) || !templateMappings.ContainsKey(templateId))
                    {
                        continue;
                    }

                    var hostModelId = hostMappings[hostId].Id;
                    var templateModelId = templateMappings[templateId].Id;

                    MonitorHierarchysObject.Instance.Assign(sender, hostModelId, templateModelId, monitorGroupModelId);
                }
            }
        }

        /// <summary>
        /// Copies enabled, auto re-enable and its frequency, narrowed to ushort, with the units
        /// converted.
        /// </summary>
        private void Convert(ServerManagerLibrary.ExecutionEnabledModel m, ServerManager.Lib.Schedules.EnableDisableCfg cfg)
        {
            m.Enabled = cfg.Enabled;
            m.AutoReEnable = cfg.AutoReEnable;
            m.AutoReEnableFrequency = (ushort)cfg.AutoReEnableFrequency;
            m.AutoReEnableUnits = ServerManagerLibrary.ThrottlePeriodHelper.Convert(cfg.AutoReEnableUnits);
        }

        /// <summary>
        /// Translates a list of legacy action ids only, through actionMappings; any other kind of
        /// id list goes through the generic overload.
        /// </summary>
        private void Convert(ServerManagerLibrary.FkIdsModel m, ServerManager.Lib.Cfgs.FkIdsCfg cfg)
        {
            foreach (var legacyActionId in cfg.Ids)
            {
                if (actionMappings.ContainsKey(legacyActionId))
                {
                    m.AddId(actionMappings[legacyActionId].Id);
                }
            }
        }

        /// <summary>
        /// Copies the rules: auto-clear, frequency, duplicate suppression and units.
        /// </summary>
        private void Convert(ServerManagerLibrary.ActionRulesModel m, ServerManager.Lib.Actions.ActionRulesCfg cfg)
        {
            m.AutoClear = cfg.AutoClear;
            m.FrequencyValue = cfg.Frequency;
            m.SuppressDuplicateTriggers = cfg.SuppressActions;
            m.Units = cfg.Units;
        }

        /// <summary>
        /// Translates legacy ids through the given mapping and adds the new Ids; unmapped ids are
        /// dropped.
        /// </summary>
        private void Convert<T>(ServerManagerLibrary.FkIdsModel model, ServerManager.Lib.Cfgs.FkIdsCfg cfg, Dictionary<uint, T> mappings)
            where T : ServerManagerLibrary.BasePkIdModel
        {
            foreach (var i in cfg.Ids)
            {
                if (mappings.ContainsKey(i))
                {
                    model.AddId(mappings[i].Id);
                }
            }
        }

        /// <summary>
        /// Same translation for group assignments; since each group mapping holds key 0 for the
        /// Imported root, legacy id 0 places the item in that root.
        /// </summary>
        private void Convert(ServerManagerLibrary.GroupAssignmentsModel model, ServerManager.Lib.Groups.GroupAssignmentsCfg cfg, Dictionary<uint, ServerManagerLibrary.GroupModel> mappings)
        {
            foreach (var i in cfg.Ids)
            {
                if (mappings.ContainsKey(i))
                {
                    model.AddId(mappings[i].Id);
                }
            }
        }
        #endregion
    }
}
