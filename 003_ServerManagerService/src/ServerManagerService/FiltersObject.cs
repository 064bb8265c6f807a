/*
 * Manages stored filter definitions: it reads and deletes filters held in a FiltersDat store,
 * refuses deletion while templates, reports or auto-configurations still reference a filter, and
 * can strip those references instead. CreateDefaultObjects seeds a tree of monitor groups and
 * built-in filters for Active Directory, event logs, syslog, text logs and Graph audit logs. Each
 * seeded filter starts as a FilterModel whose TypeModel is switched to a simple or complex
 * sub-type, filled with criteria, then passed to AddFilter. AddFilter looks filters up by name, so
 * seeding can be repeated: missing filters are created, changed ones updated in place and
 * equivalent ones left alone. Other service objects are reached through their static Instance
 * fields, so those objects must exist before these methods run.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Protocols;


namespace ServerManagerService {
  /// <summary>
  /// dat is the FiltersDat handed to the base constructor; it serves both id lookups (GetFilter,
  /// Delete, RemoveReferences) and name lookups (AddFilter), while Create, Update and the base
  /// Delete come from BaseNameDatObject.
  /// </summary>
  public class FiltersObject : BaseNameDatObject<FilterModel, FiltersDat>, IFiltersObject, IReferencesObject<FilterModel> {
    private const string OBJECT_NAME = "Filters Object";
    private const string OBJECT_DESC = "Implements filter CRUD.";

    /// <summary>
    /// Assigned by the constructor, so it stays null until an instance is built and then points at
    /// the most recently constructed one, the same way this class reaches TemplatesObject,
    /// ReportsObject, AutoConfigsObject and GroupsObject.
    /// </summary>
    public static FiltersObject Instance = null;

    /// <summary>
    /// The identifier string, name, description and a new FiltersDat go to the base class; Instance
    /// is assigned only after base construction has returned without throwing.
    /// </summary>
    public FiltersObject() : base("830F946ACE34415780100A5DE63D2F4D", OBJECT_NAME, OBJECT_DESC, new FiltersDat()) {
      Instance = this;
    }


    #region Database
    [ObjectInterface]
    public FilterModel GetFilter(object sender, uint id) {
      // The String.Format call runs only when debug logging is enabled, so ordinary lookups do no
      // formatting work.
      if (Logger.Instance._LogDebug) Log(sender, Level.DEBUG, String.Format("{0}: {1}", nameof(GetFilter), id));
      return dat.GetItem(id); // allow for null pass through.
    }


    [ObjectInterface]
    public override void Delete(object sender, uint id) {
      // An unknown id makes Delete a silent no-op rather than an error, consistent with GetFilter
      // returning null for the same id.
      FilterModel filterModel = dat.GetItem(id);
      if (filterModel == null) return;
      //throw exception if referenced
      List<BasePkNameModel> referencingModels = TemplatesObject.Instance.GetReferencingModels(filterModel);
      // A null list from GetReferencingModels means that owner has no references; any non-null
      // list is passed to ThrowReferenceException before the next owner is checked or base.Delete
      // runs.
      if (referencingModels != null) filterModel.ThrowReferenceException(referencingModels);

      referencingModels = ReportsObject.Instance.GetReferencingModels(filterModel);
      if (referencingModels != null) filterModel.ThrowReferenceException(referencingModels);

      referencingModels = AutoConfigsObject.Instance.GetReferencingModels(filterModel);
      if (referencingModels != null) filterModel.ThrowReferenceException(referencingModels);

      // Runs after all three owners (templates, reports, auto-configs) have been checked, so
      // removal from the store is the last step.
      base.Delete(sender, id);
    }


    /// <summary>
    /// Unlike Delete, this neither refuses nor removes the filter: it asks each of the three owners
    /// to drop its references to the filter and leaves the filter itself in dat. An unknown id does
    /// nothing.
    /// </summary>
    public void RemoveReferences(uint id) {
      FilterModel filterModel = dat.GetItem(id);
      if (filterModel == null) return;
      TemplatesObject.Instance.RemoveReferencingModels(filterModel);
      ReportsObject.Instance.RemoveReferencingModels(filterModel);
      AutoConfigsObject.Instance.RemoveReferencingModels(filterModel);
    }
    #endregion


    /// <summary>
    /// Builds the default group tree and filters. Groups come from GroupsObject.CreateGroupModel,
    /// called either with an ExplorerObjectTypes value or with a parent group; each filter is then
    /// placed in one of them via CreateFilter, the generic CreateFilter or AddFilter. Because
    /// AddFilter matches by name, calling this again updates or skips existing defaults instead of
    /// adding duplicates.
    /// </summary>
    public void CreateDefaultObjects(object sender) {
      GroupModel adGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.GROUP_MONITOR, Resources.FILTER_GROUP_ACTIVE_DIRECTORY);
      // Active Directory filters hold one GenericComplexCriteria on the operatingSystem property;
      // the CONTAINS and DOES_NOT_CONTAIN pair on the same value "Server" yields two complementary
      // filters.
      FilterModel filterModel = new FilterModel(FilterTypes.ACTIVE_DIRECTORY);
      GenericComplexCriteria textLogCriteria = new GenericComplexCriteria() { Operand = BaseCriteria.CONTAINS };
      textLogCriteria.GenericPropertyModel.Value = "Server";
      textLogCriteria.GenericPropertyModel.Name = "operatingSystem";
      textLogCriteria.GenericPropertyModel.DataType = DataTableDataTypes.STRING;
      CreateFilter(sender, adGroup, filterModel, textLogCriteria, Resources.FILTER_NAME_ACTIVE_DIRECTORY_SERVERS);

      // A fresh FilterModel and criteria object are made for every filter, since CreateFilter
      // attaches the criteria to that model's group and AddFilter may store the model object
      // itself.
      filterModel = new FilterModel(FilterTypes.ACTIVE_DIRECTORY);
      textLogCriteria = new GenericComplexCriteria() { Operand = BaseCriteria.DOES_NOT_CONTAIN };
      textLogCriteria.GenericPropertyModel.Value = "Server";
      textLogCriteria.GenericPropertyModel.Name = "operatingSystem";
      textLogCriteria.GenericPropertyModel.DataType = DataTableDataTypes.STRING;
      CreateFilter(sender, adGroup, filterModel, textLogCriteria, Resources.FILTER_NAME_ACTIVE_DIRECTORY_WORKSTATIONS);

      // The event log groups form a tree: eventLogGroup on top; Security, USB, Print and Windows
      // Installer beneath it; success and failed logon groups beneath Security. All must exist
      // before the filters below are placed into them.
      GroupModel eventLogGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.GROUP_MONITOR, Resources.FILTER_GROUP_EVENT_LOGS);
      GroupModel SecurityGroup = GroupsObject.Instance.CreateGroupModel(sender, Resources.FILTER_GROUP_EVENT_LOGS_SECURITY, eventLogGroup);
      GroupModel successLogonGroup = GroupsObject.Instance.CreateGroupModel(sender, Resources.SUCCESS_LOGONS, SecurityGroup);
      GroupModel failedLogonGroup = GroupsObject.Instance.CreateGroupModel(sender, Resources.FAILED_LOGONS, SecurityGroup);
      GroupModel usbGroup = GroupsObject.Instance.CreateGroupModel(sender, Resources.FILTER_GROUP_EVENT_LOGS_USB, eventLogGroup);
      GroupModel printGroup = GroupsObject.Instance.CreateGroupModel(sender, Resources.FILTER_GROUP_EVENT_LOGS_PRINT, eventLogGroup);
      GroupModel windowsInstallerGroup = GroupsObject.Instance.CreateGroupModel(sender, Resources.WINDOWS_INSTALLER, eventLogGroup);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      // The severity is stored as level flags (Error 1, Warning 2, Information 4), so the
      // warning-plus filter (3) matches errors and warnings.
      Criteria criteria = new Criteria() { CriteriaType = CriteriaType.EVENT_LOG_SEVERITY, Operand = "=", IntValue = 4 };
      // The three severity filters sit directly in eventLogGroup rather than in a subgroup.
      CreateFilter(sender, eventLogGroup, filterModel, criteria, Resources.FILTER_NAME_EVENT_LOG_INFO);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteria = new Criteria() { CriteriaType = CriteriaType.EVENT_LOG_SEVERITY, Operand = "=", IntValue = 3 };
      CreateFilter(sender, eventLogGroup, filterModel, criteria, Resources.FILTER_NAME_EVENT_LOG_WARNING_PLUS);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteria = new Criteria() { CriteriaType = CriteriaType.EVENT_LOG_SEVERITY, Operand = "=", IntValue = 1 };
      CreateFilter(sender, eventLogGroup, filterModel, criteria, Resources.FILTER_NAME_EVENT_LOG_ERROR);

      // create security events
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      // Simple event log filters carry an EventLogFilterCriteriaModel whose Events string is a
      // comma-separated id list; here only SuccessAudit is set among the level flags, and the
      // generic CreateFilter switches the model to the SIMPLE sub-type.
      EventLogFilterCriteriaModel criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "4727,4728,4729,4730,4731,4732,4733,4734,4735,4737,4754,4755,4756,4757,4758,4764", SuccessAudit = true
      };
      // The type arguments name EventLogSimpleFilterModel as the simple model TypeModel must turn
      // into and EventLogFilterCriteriaModel as the criteria it holds.
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, SecurityGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_SECURITY_GROUP_MGMT);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "4720,4722,4723,4724,4725,4726,4738,4740,4765,4766,4767,4780,4781,4794,5376,5377", SuccessAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, SecurityGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_ACCOUNT_MGMT);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "4720", SuccessAudit = true
      };
      // The single id 4720 is also in the account management list above, so a matching event
      // satisfies both filters.
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, SecurityGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_NEW_ACCOUNT_CREATED);

      // Exclude System Logon Logoff... FilterTypes.EVENT_LOG, FilterSubTypes.COMPLEX EventLogComplexFilterModel
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      // The pattern checks guard the casts: if TypeModel is not an event log model, or the COMPLEX
      // sub-type does not yield a complex model, this filter is silently not created.
      if (filterModel.TypeModel is EventLogFilterModel eventLogFilterModel) {
        eventLogFilterModel.Type = FilterSubTypes.COMPLEX;
        if (eventLogFilterModel.TypeModel is EventLogComplexFilterModel eventLogComplexFilterModel) {

          // not (
          CriteriaGroup criteriaGroup1 = new CriteriaGroup() {
            Not = true
          };
          // The complex filter's Group is a sequence in which a CriteriaGroup with Not opens a
          // negated group whose own children hold the criteria, and a separate CriteriaGroup with
          // IsEndOfGroup, appended afterwards as its sibling, closes it. Traced through, the
          // result is not (id 4624 and New Logon/Account Name = SYSTEM) and not (id 4634 and
          // Subject/Account Name = SYSTEM).
          eventLogComplexFilterModel.Group.AddChild(criteriaGroup1);

          // 4624 AND Subject Account Name = "SYSTEM"
          criteria = new Criteria() {
            CriteriaType = CriteriaType.EVENT_LOG_EVENT_ID, Operand = "=", Value = "4624"
          };
          criteriaGroup1.AddChild(criteria);
          criteria = new Criteria() {
            Logical = "AND", Operand = "=",
            CriteriaType = CriteriaType.EVENT_LOG_MESSAGE_TOKEN
          };
          // A message-token criterion is identified by its Group and Name strings and compared
          // with Value; the logon half uses Group "New Logon" while the logoff half below uses
          // "Subject" for the same Name.
          criteria.GenericPropertyModel.Group = "New Logon";
          criteria.GenericPropertyModel.Name = "Account Name";
          criteria.GenericPropertyModel.Value = "SYSTEM";
          criteriaGroup1.AddChild(criteria);
          // )
          criteriaGroup1 = new CriteriaGroup() {
            IsEndOfGroup = true
          };
          // End marker for the first negated group; without it the second group would not be
          // separated from the first.
          eventLogComplexFilterModel.Group.AddChild(criteriaGroup1);

          // and not (
          criteriaGroup1 = new CriteriaGroup() {
            Logical = "AND", Not = true
          };
          // Logical = "AND" joins this second negated group to the first; the first group leaves
          // Logical unset because nothing precedes it.
          eventLogComplexFilterModel.Group.AddChild(criteriaGroup1);

          // 4634 AND Subject Account Name = "SYSTEM"
          criteria = new Criteria() {
            CriteriaType = CriteriaType.EVENT_LOG_EVENT_ID, Operand = "=", Value = "4634"
          };
          criteriaGroup1.AddChild(criteria);
          criteria = new Criteria() {
            Logical = "AND", Operand = "=",
            CriteriaType = CriteriaType.EVENT_LOG_MESSAGE_TOKEN
          };
          criteria.GenericPropertyModel.Group = "Subject";
          criteria.GenericPropertyModel.Name = "Account Name";
          criteria.GenericPropertyModel.Value = "SYSTEM";
          criteriaGroup1.AddChild(criteria);
          // )
          criteriaGroup1 = new CriteriaGroup() {
            IsEndOfGroup = true
          };
          eventLogComplexFilterModel.Group.AddChild(criteriaGroup1);

          // Hand-built complex filters go straight to AddFilter rather than CreateFilter, because
          // their criteria already sit in the group.
          AddFilter(sender, SecurityGroup, filterModel, Resources.FILTER_NAME_EXCLUDE_SYSTEM_LOGON_LOGOFF);
        }
      }

      // Security Success Logons
      // Logon Type = 2 or 10
      AddSuccessLogon(sender, I18NTypes.US_ENGLISH, successLogonGroup);
      // Logon filters are created for US English and again for the running locale when it differs.
      // Names pass through GenerateName with the locale, and since AddFilter matches on name, the
      // two sets stay separate only if those generated names differ.
      I18NTypes i18N = I18NTypesExtensions.GetCurrentType();
      if (i18N != I18NTypes.US_ENGLISH) AddSuccessLogon(sender, i18N, successLogonGroup);

      // Security Faled Logons
      // Logon Type = 2 or 10
      AddFailedLogon(sender, I18NTypes.US_ENGLISH, failedLogonGroup);
      // Failed logons follow the same rule, reusing the i18N value read above.
      if (i18N != I18NTypes.US_ENGLISH) AddFailedLogon(sender, i18N, failedLogonGroup);

      // Account Lockout
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "4740", SuccessAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, SecurityGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_ACCOUNT_LOCKED);

      // Account unlocked
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "4767", SuccessAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, SecurityGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_ACCOUNT_UNLOCKED);

      // Account Lockout
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "4740,4767", SuccessAudit = true
      };
      // This filter combines the ids of the lockout and unlocked filters above, so an event with
      // either id matches it and one of those two.
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, SecurityGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_ACCOUNT_LOCKOUT);

      // Each following call creates one child group under advancedAuditingGroup that holds an
      // "all" filter plus one filter per audit policy of that category.
      GroupModel advancedAuditingGroup = GroupsObject.Instance.CreateGroupModel(sender, Resources.FITLER_GROUP_ADVANCED_AUDIT, eventLogGroup);
      CreateAdvancedAuditPolicy(sender, advancedAuditingGroup, Resources.FITLER_GROUP_ACCOUNT_LOGON, new AuditPolicies().AccountLogon);
      CreateAdvancedAuditPolicy(sender, advancedAuditingGroup, Resources.FITLER_GROUP_ACCOUNT_MANAGEMENT, new AuditPolicies().AccountManagement);
      CreateAdvancedAuditPolicy(sender, advancedAuditingGroup, Resources.FITLER_GROUP_DETAILED_TRACKING, new AuditPolicies().DetailedTracking);
      CreateAdvancedAuditPolicy(sender, advancedAuditingGroup, Resources.FITLER_GROUP_DS_ACCESS, new AuditPolicies().DSAccess);
      CreateAdvancedAuditPolicy(sender, advancedAuditingGroup, Resources.FITLER_GROUP_LOGON_LOGOFF, new AuditPolicies().LogonLogoff);
      // Only the Object Access call keeps its returned group, because the file system access group
      // is nested beneath it and its filters are added further down.
      GroupModel objectAccessGroup = CreateAdvancedAuditPolicy(sender, advancedAuditingGroup, Resources.OBJECT_ACCESS, new AuditPolicies().ObjectAccess);
      GroupModel fileSystemAccessGroup = GroupsObject.Instance.CreateGroupModel(sender, Resources.FILTER_GROUP_EVENT_LOG_AUDIT_FILE_SYSTEM, objectAccessGroup);
      CreateAdvancedAuditPolicy(sender, advancedAuditingGroup, Resources.FITLER_GROUP_POLICY_CHANGE, new AuditPolicies().PolicyChange);
      CreateAdvancedAuditPolicy(sender, advancedAuditingGroup, Resources.FITLER_GROUP_PRIVILEGE_USE, new AuditPolicies().PrivilegeUse);
      CreateAdvancedAuditPolicy(sender, advancedAuditingGroup, Resources.FITLER_GROUP_SYSTEM, new AuditPolicies().System);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      // Unlike the security filters, which set only SuccessAudit, this one turns on all five level
      // flags; the USB and print filters below use the same full set.
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "41,1074,6006,6008", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, eventLogGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_SYSTEM_REBOOT);

      // Kernel-ShimEngine 10000
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "10000", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      // The USB filters take their names from EvtxResources rather than Resources.
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_SYSTEM_DRIVERFRAMEWORK);

      // Microsoft-Windows-UserPnp 20001
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "20001", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_SYSTEM_USERPNP);

      // Microsoft-Windows-Kernel-WDI 24576
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "24576", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_SYSTEM_WPD);

      // Kernel-PnP 400,410,430
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "400,410,430", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_KERNEL_PNP);

      // Partition-Diagnostics  1006
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "1006", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_PARTITION_DIAGNOSTICS);

      // Microsoft-Windows-Ntfs/Operational  142
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "142", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_NTFS);

      // Microsoft-Windows-StorageSpaces-Driver/Diagnostic  1001
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "1001", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_STORSVC_DIAGNOSTIC);

      // Microsoft-Windows-DeviceSetupManager/Admin  112
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "112", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_DEVICESETUPMANAGER_ADMIN_FIRST_CONNECTION);

      // driverframeworks-usbcore  1003,1004,2000,2001,2003,2004,2005,2006,2010,2100,2101,2105,2016
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "1003,1004,2000,2001,2003,2004,2005,2006,2010,2100,2101,2105,2016", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      // The connected-all and disconnected-all lists share 2100, 2101 and 2105, so one such event
      // matches both filters.
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_DRIVERFRAMEWORKS_USB_CONNECTED_ALL);

      // driverframeworks-usbcore  1006,1008,2100,2101,2102,2105,2106,2900,2901
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "1006,1008,2100,2101,2102,2105,2106,2900,2901", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_DRIVERFRAMEWORKS_USB_DISCONNECTED_ALL);

      // driverframeworks-usbcore 2003
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "2003", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      // The single-id filters are narrower companions of the two list filters: 2003 is in the
      // connected list and 2901 in the disconnected list.
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_DRIVERFRAMEWORKS_USB_CONNECTED);

      // driverframeworks-usbcore 2901
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "2901", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_DRIVERFRAMEWORKS_USB_DISCONNECTED);

      // security 6416
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "6416", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      // This Security-log filter still goes into usbGroup, alongside the device filters.
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, usbGroup, filterModel, criteriaModel, EvtxResources.FILTER_NAME_EVENT_LOG_SECURITY_6416);

      // printing 307
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "307", Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, printGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_PRINT_SERVICE_307);

      // all except NT AUTHORITY\SYSTEM
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      // Visibility is EXCLUDE and every level flag is on, with Users naming the account; the
      // doubled backslash is C# escaping for a single backslash in NT AUTHORITY\SYSTEM.
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Visibility = FilterVisibiliyTypes.EXCLUDE, Info = true, Warning = true, Error = true, SuccessAudit = true, FailureAudit = true, Users = "NT AUTHORITY\\SYSTEM"
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, eventLogGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_EXCLUDE_USER_NT_AUTHORITY_SYSTEM);

      // installer
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Sources= "MsiInstaller", Info = true, Warning = true, Error = true, SuccessAudit = false, FailureAudit = false
      };
      // The installer filters all use Sources = "MsiInstaller" with both audit flags off; this
      // broad one keeps Info, Warning and Error, and the later ones narrow to one event id or to
      // Warning and Error, or Error alone.
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, windowsInstallerGroup, filterModel, criteriaModel, Resources.WINDOWS_INSTALLER);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "11728", Sources = "MsiInstaller", Info = true, Warning = false, Error = false, SuccessAudit = false, FailureAudit = false
      };
      // Adding Events narrows the source match to the single id 11728, with Info as the only level
      // flag.
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, windowsInstallerGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_INSTALLER_11728);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "11708", Sources = "MsiInstaller", Info = false, Warning = false, Error = true, SuccessAudit = false, FailureAudit = false
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, windowsInstallerGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_INSTALLER_11708);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Sources = "MsiInstaller", Info = false, Warning = true, Error = true, SuccessAudit = false, FailureAudit = false
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, windowsInstallerGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_INSTALLER_WARNING);

      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Sources = "MsiInstaller", Info = false, Warning = false, Error = true, SuccessAudit = false, FailureAudit = false
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, windowsInstallerGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_INSTALLER_ERROR);

      // Each access mask is added for US English and again for the current locale when it differs;
      // the mask string goes unchanged into the Value of the access-mask token criterion.
      CreateFileAuditFilter(sender, I18NTypes.US_ENGLISH, fileSystemAccessGroup, Resources.FILTER_NAME_EVENT_LOG_AUDIT_FILE_SYSTEM_CREATE, "0x2");
      if (i18N != I18NTypes.US_ENGLISH) CreateFileAuditFilter(sender, i18N, fileSystemAccessGroup, Resources.FILTER_NAME_EVENT_LOG_AUDIT_FILE_SYSTEM_CREATE, "0x2");
      CreateFileAuditFilter(sender, I18NTypes.US_ENGLISH, fileSystemAccessGroup, Resources.FILTER_NAME_EVENT_LOG_AUDIT_FILE_SYSTEM_READ, "0x80");
      if (i18N != I18NTypes.US_ENGLISH) CreateFileAuditFilter(sender, i18N, fileSystemAccessGroup, Resources.FILTER_NAME_EVENT_LOG_AUDIT_FILE_SYSTEM_READ, "0x80");
      CreateFileAuditFilter(sender, I18NTypes.US_ENGLISH, fileSystemAccessGroup, Resources.FILTER_NAME_EVENT_LOG_AUDIT_FILE_SYSTEM_WRITE, "0x6");
      if (i18N != I18NTypes.US_ENGLISH) CreateFileAuditFilter(sender, i18N, fileSystemAccessGroup, Resources.FILTER_NAME_EVENT_LOG_AUDIT_FILE_SYSTEM_WRITE, "0x6");
      CreateFileAuditFilter(sender, I18NTypes.US_ENGLISH, fileSystemAccessGroup, Resources.FILTER_NAME_EVENT_LOG_AUDIT_FILE_SYSTEM_DELETE, "0x10000");
      if (i18N != I18NTypes.US_ENGLISH) CreateFileAuditFilter(sender, i18N, fileSystemAccessGroup, Resources.FILTER_NAME_EVENT_LOG_AUDIT_FILE_SYSTEM_DELETE, "0x10000");

      // Unlike the file audit filters, this one matches id 4663 with no access-mask condition and
      // sits directly in objectAccessGroup.
      filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      criteriaModel = new EventLogFilterCriteriaModel(true) {
        Events = "4663", Info = false, Warning = false, Error = false, SuccessAudit = true, FailureAudit = false
      };
      CreateFilter<EventLogSimpleFilterModel, EventLogFilterCriteriaModel>(sender, objectAccessGroup, filterModel, criteriaModel, Resources.FILTER_NAME_EVENT_LOG_4663);

      // SYSLOG
      GroupModel syslogGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.GROUP_MONITOR, Resources.FILTER_GROUP_SYSLOGS);

      // Syslog severity criteria list every accepted severity in ByteValues with Operand "=", so
      // each plus filter spells out its full range; the three lists hold 6, 5 and 4 levels,
      // dropping one from the low end each time.
      filterModel = new FilterModel(FilterTypes.SYSLOG);
      criteria = new Criteria() {
        CriteriaType = CriteriaType.SYSLOG_SEVERITY, Operand = "=",
        ByteValues = new List<byte>(new byte[] {(byte)SyslogSeverity.NOTICE, (byte)SyslogSeverity.WARNING, (byte)SyslogSeverity.ERROR, (byte)SyslogSeverity.CRITICAL, (byte)SyslogSeverity.ALERT, (byte)SyslogSeverity.EMERGENCY})
      };
      CreateFilter(sender, syslogGroup, filterModel, criteria, Resources.SYSLOG_NOTICE_PLUS);

      filterModel = new FilterModel(FilterTypes.SYSLOG);
      criteria = new Criteria() {
        CriteriaType = CriteriaType.SYSLOG_SEVERITY, Operand = "=",
        ByteValues = new List<byte>(new byte[] { (byte)SyslogSeverity.WARNING, (byte)SyslogSeverity.ERROR, (byte)SyslogSeverity.CRITICAL, (byte)SyslogSeverity.ALERT, (byte)SyslogSeverity.EMERGENCY })
      };
      CreateFilter(sender, syslogGroup, filterModel, criteria, Resources.SYSLOG_WARNING_PLUS);

      filterModel = new FilterModel(FilterTypes.SYSLOG);
      criteria = new Criteria() {
        CriteriaType = CriteriaType.SYSLOG_SEVERITY, Operand = "=",
        ByteValues = new List<byte>(new byte[] { (byte)SyslogSeverity.ERROR, (byte)SyslogSeverity.CRITICAL, (byte)SyslogSeverity.ALERT, (byte)SyslogSeverity.EMERGENCY })
      };
      CreateFilter(sender, syslogGroup, filterModel, criteria, Resources.SYSLOG_ERROR_PLUS);

      filterModel = new FilterModel(FilterTypes.SYSLOG);
      // Null criteria produce a complex syslog filter with an empty group; CreateFilter skips
      // adding a criterion but still stores the filter.
      CreateFilter(sender, syslogGroup, filterModel, null, Resources.SYSLOG_RELAY);

      // TEXT LOGS
      GroupModel textLogGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.GROUP_MONITOR, Resources.FILTER_GROUP_TEXT_LOGS);

      filterModel = new FilterModel(FilterTypes.TEXT_LOG);
      // UseRegEx with MatchCase false means a line containing any of the six words in any letter
      // case, for example "Disk ERROR", satisfies the CONTAINS test.
      criteria = new Criteria() {
        CriteriaType = CriteriaType.TEXT_LOG_PATTERN, Operand = BaseCriteria.CONTAINS, Value = "(notice|warning|error|critical|alert|emergency)", MatchCase = false, UseRegEx = true
      };
      CreateFilter(sender, textLogGroup, filterModel, criteria, Resources.FILTER_NAME_TEXT_LOG_ERROR);

      // GRAPH AUDITS LOGS
      GroupModel groupModel = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.GROUP_MONITOR, Resources.FILTER_GROUP_GRAPH_AUDIT_LOGS);

      // Graph audit filters compare the log result with the literal strings "Success" and
      // "Failure".
      filterModel = new FilterModel(FilterTypes.GRAPH_AUDIT_LOGS);
      criteria = new Criteria() {
        CriteriaType = CriteriaType.GRAPH_AUDIT_LOG_LOG_RESULT, Operand = "=", Value = "Success"
      };
      CreateFilter(sender, groupModel, filterModel, criteria, Resources.FILTER_NAME_GRAPH_AUDIT_LOG_SUCCESS);

      filterModel = new FilterModel(FilterTypes.GRAPH_AUDIT_LOGS);
      criteria = new Criteria() {
        CriteriaType = CriteriaType.GRAPH_AUDIT_LOG_LOG_RESULT, Operand = "=", Value = "Failure"
      };
      CreateFilter(sender, groupModel, filterModel, criteria, Resources.FILTER_NAME_GRAPH_AUDIT_LOG_FAILURE);
    }


    #region File Audits
    /// <summary>
    /// Builds a complex filter of two criteria in the root group: event id 4663 and an access-mask
    /// message token equal to value. The token's Group and Name labels are picked by locale, and
    /// the filter name is localized through GenerateName before AddFilter stores it, so per-locale
    /// copies coexist only if those names differ.
    /// </summary>
    private void CreateFileAuditFilter(object sender, I18NTypes locale, GroupModel groupModel, string name, string value) {
      FilterModel filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      if (filterModel.TypeModel is EventLogFilterModel eventLogFilterModel) {
        eventLogFilterModel.Type = FilterSubTypes.COMPLEX;
        if (eventLogFilterModel.TypeModel is EventLogComplexFilterModel eventLogComplexFilterModel) {
          Criteria eventId = new Criteria() {
            CriteriaType = CriteriaType.EVENT_LOG_EVENT_ID, Operand = "=", Value = "4663"
          };
          eventLogComplexFilterModel.Group.AddChild(eventId);

          Criteria criteria = new Criteria() {
            Operand = "=",
            CriteriaType = CriteriaType.EVENT_LOG_MESSAGE_TOKEN
          };
          // Locales without a case here, US English included, fall to the default English labels.
          switch (locale) {
            case I18NTypes.GERMAN:
              criteria.GenericPropertyModel.Group = "Zugriffsanforderungsinformationen";
              criteria.GenericPropertyModel.Name = "Zugriffsmaske";
              criteria.GenericPropertyModel.Value = value;
              break;
            case I18NTypes.FRENCH:
              criteria.GenericPropertyModel.Group = "Informations sur la demande d’accès";
              criteria.GenericPropertyModel.Name = "Masque d’accès";
              criteria.GenericPropertyModel.Value = value;
              break;
            case I18NTypes.SPANISH:
              criteria.GenericPropertyModel.Group = "Obtener acceso a la información de solicitud";
              criteria.GenericPropertyModel.Name = "Máscara de acceso";
              criteria.GenericPropertyModel.Value = value;
              break;
            case I18NTypes.ITALIAN:
              criteria.GenericPropertyModel.Group = "Informazioni richiesta di accesso";
              criteria.GenericPropertyModel.Name = "Maschera di accesso";
              criteria.GenericPropertyModel.Value = value;
              break;
            default:
              criteria.GenericPropertyModel.Group = "Access Request Information";
              criteria.GenericPropertyModel.Name = "Access Mask";
              criteria.GenericPropertyModel.Value = value;
              break;
          }
          eventLogComplexFilterModel.Group.AddChild(criteria);

          name = I18NTypesExtensions.GenerateName(locale, name);
          AddFilter(sender, groupModel, filterModel, name);
        }
      }
    }
    #endregion


    #region Logons
    /// <summary>
    /// Builds a complex filter of nested groups: an outer group holding the 4624 id criterion and
    /// an inner group of two Logon Type token criteria joined by OR. Each group is closed by a
    /// separate IsEndOfGroup CriteriaGroup added to the same parent right after it, inner marker
    /// inside the outer group, outer marker in the root group.
    /// </summary>
    private void AddSuccessLogon(object sender, I18NTypes locale, GroupModel securityGroup) {
      FilterModel filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      if (filterModel.TypeModel is EventLogFilterModel eventLogFilterModel) {
        eventLogFilterModel.Type = FilterSubTypes.COMPLEX;
        if (eventLogFilterModel.TypeModel is EventLogComplexFilterModel eventLogComplexFilterModel) {
          CriteriaGroup criteriaGroup = new CriteriaGroup();
          eventLogComplexFilterModel.Group.AddChild(criteriaGroup);

          Criteria criteria = new Criteria() {
            CriteriaType = CriteriaType.EVENT_LOG_EVENT_ID, Operand = "=", Value = "4624"
          };
          criteriaGroup.AddChild(criteria);
          CriteriaGroup criteriaGroup1 = new CriteriaGroup();
          criteriaGroup.AddChild(criteriaGroup1);
          criteria = new Criteria() {
            Operand = "=",
            CriteriaType = CriteriaType.EVENT_LOG_MESSAGE_TOKEN, UseRegEx = true
          };
          switch (locale) {
            case I18NTypes.SPANISH:
              criteria.GenericPropertyModel.Group = "Información de inicio";
              criteria.GenericPropertyModel.Name = "Tipo de inicio";
              break;
            case I18NTypes.FRENCH:
              criteria.GenericPropertyModel.Group = "Informations d’logo";
              criteria.GenericPropertyModel.Name = "Type d’logon";
              break;
            case I18NTypes.GERMAN:
              criteria.GenericPropertyModel.Group = "Anmeldeinformationen";
              criteria.GenericPropertyModel.Name = "Anmeldetyp";
              break;
            case I18NTypes.ITALIAN:
              criteria.GenericPropertyModel.Group = "Informazioni di accesso";
              criteria.GenericPropertyModel.Name = "Tipo di";
              break;
            default:
              criteria.GenericPropertyModel.Group = "Logon Information";
              criteria.GenericPropertyModel.Name = "Logon Type";
              break;
          }
          // With UseRegEx set, "(2|10)" is an alternation, so a token value of 2 or of 10
          // satisfies the criterion.
          criteria.GenericPropertyModel.Value = "(2|10)";
          criteriaGroup1.AddChild(criteria);
          // The second token criterion sets only Name and leaves Group at its default, so it names
          // the field without the Group the first criterion uses.
          criteria = new Criteria() {
            Logical = "OR", Operand = "=",
            CriteriaType = CriteriaType.EVENT_LOG_MESSAGE_TOKEN, UseRegEx = true
          };
          switch (locale) {
            case I18NTypes.SPANISH:
              criteria.GenericPropertyModel.Name = "Tipo de inicio";
              break;
            case I18NTypes.FRENCH:
              criteria.GenericPropertyModel.Name = "Type d’logon";
              break;
            case I18NTypes.GERMAN:
              criteria.GenericPropertyModel.Name = "Anmeldetyp";
              break;
            case I18NTypes.ITALIAN:
              criteria.GenericPropertyModel.Name = "Tipo di";
              break;
            default:
              criteria.GenericPropertyModel.Name = "Logon Type";
              break;
          }
          criteria.GenericPropertyModel.Value = "(2|10)";
          criteriaGroup1.AddChild(criteria);
          criteriaGroup1 = new CriteriaGroup() {
            IsEndOfGroup = true
          };
          criteriaGroup.AddChild(criteriaGroup1);

          criteriaGroup = new CriteriaGroup() {
            IsEndOfGroup = true
          };
          eventLogComplexFilterModel.Group.AddChild(criteriaGroup);

          string name = I18NTypesExtensions.GenerateName(locale, Resources.FILTER_NAME_SUCCESS_LOGONS);
          AddFilter(sender, securityGroup, filterModel, name);
        }
      }
    }

    /// <summary>
    /// A flat variant: the 4625 id criterion and an AND-joined Logon Type token criterion sit
    /// directly in the root group with no nested CriteriaGroup or end marker.
    /// </summary>
    private void AddFailedLogon(object sender, I18NTypes locale, GroupModel securityGroup) {
      FilterModel filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      if (filterModel.TypeModel is EventLogFilterModel eventLogFilterModel) {
        eventLogFilterModel.Type = FilterSubTypes.COMPLEX;
        if (eventLogFilterModel.TypeModel is EventLogComplexFilterModel eventLogComplexFilterModel) {
          Criteria criteria = new Criteria() {
            CriteriaType = CriteriaType.EVENT_LOG_EVENT_ID, Operand = "=", Value = "4625"
          };
          eventLogComplexFilterModel.Group.AddChild(criteria);

          criteria = new Criteria() {
            Logical = "AND", Operand = "=",
            CriteriaType = CriteriaType.EVENT_LOG_MESSAGE_TOKEN, UseRegEx = true
          };
          // The token's Group is set to Resources.NONE rather than a localized label; only Name
          // varies by locale.
          criteria.GenericPropertyModel.Group = Resources.NONE;
          switch (locale) {
            case I18NTypes.SPANISH:
              criteria.GenericPropertyModel.Name = "Tipo de inicio";
              break;
            case I18NTypes.FRENCH:
              criteria.GenericPropertyModel.Name = "Type d’logon";
              break;
            case I18NTypes.GERMAN:
              criteria.GenericPropertyModel.Name = "Anmeldetyp";
              break;
            case I18NTypes.ITALIAN:
              criteria.GenericPropertyModel.Name = "Tipo di";
              break;
            default:
              criteria.GenericPropertyModel.Name = "Logon Type";
              break;
          }
          criteria.GenericPropertyModel.Value = "(2|10)";
          eventLogComplexFilterModel.Group.AddChild(criteria);

          string name = I18NTypesExtensions.GenerateName(locale, Resources.FILTER_NAME_FAILED_LOGONS);
          AddFilter(sender, securityGroup, filterModel, name);
        }
      }
    }
    #endregion


    #region Advanced Audit Policies
    /// <summary>
    /// Creates a child group named name under group, then one filter matching every event id of all
    /// given policies, then one filter per policy in that same child group. The group is returned
    /// so a caller can nest further groups beneath it.
    /// </summary>
    private GroupModel CreateAdvancedAuditPolicy(object sender, GroupModel group, string name, AuditPolicy[] auditPolicies) {
      GroupModel groupModel = GroupsObject.Instance.CreateGroupModel(sender, name, group);
      // Collects the union of ids across all policies; for key sets {7, 3} and {3, 9} the set
      // holds 7, 3 and 9 once each.
      HashSet<int> eventIds = new HashSet<int>();
      foreach (AuditPolicy auditPolicy in auditPolicies) {
        foreach (int key in auditPolicy.Descriptions.Keys) {
          if (!eventIds.Contains(key)) eventIds.Add(key);
        }
      }
      // Sorting makes the combined regex stable; the example set becomes 3, 7, 9.
      List<int> keys = eventIds.OrderBy(i => i).ToList<int>();
      FilterModel filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      // The ids are joined into a regex alternation, so the example gives "(3|7|9)" and UseRegEx
      // makes any one of them match.
      Criteria criteria = new Criteria() {
        CriteriaType = CriteriaType.EVENT_LOG_EVENT_ID, Operand = "=", UseRegEx = true, Value = "(" + String.Join("|", keys) + ")"
      };
      // The combined filter is named Resources.ALL, a space, then the group name.
      CreateFilter(sender, groupModel, filterModel, criteria, Resources.ALL + " " + name);

      foreach (AuditPolicy auditPolicy in auditPolicies) {
        CreateAdvancedAuditPolicy(sender, groupModel, auditPolicy);
      }

      return groupModel;
    }

    /// <summary>
    /// Per-policy filter named by the policy's Name; its regex joins that policy's own Descriptions
    /// keys in their enumeration order, without the sorting the combined filter gets.
    /// </summary>
    private void CreateAdvancedAuditPolicy(object sender, GroupModel group, AuditPolicy auditPolicy) {
      FilterModel filterModel = new FilterModel(FilterTypes.EVENT_LOG);
      Criteria criteria = new Criteria() {
        CriteriaType = CriteriaType.EVENT_LOG_EVENT_ID, Operand = "=", UseRegEx = true, Value = "(" + String.Join("|", auditPolicy.Descriptions.Keys) + ")"
      };
      CreateFilter(sender, group, filterModel, criteria, auditPolicy.Name);
    }
    #endregion

    #region New Filter etc
    /// <summary>
    /// Switches the filter to the COMPLEX sub-type and, when criteria is not null, adds it to the
    /// root group. If TypeModel is not a sub-type model or does not yield a complex model, nothing
    /// is stored and no error is raised.
    /// </summary>
    private void CreateFilter(object sender, GroupModel group, FilterModel filter, BaseCriteria criteria, string name) {
      if (filter.TypeModel is BaseSubTypeFilterModel baseSubTypeFilterModel) {
        baseSubTypeFilterModel.Type = FilterSubTypes.COMPLEX;
        if (baseSubTypeFilterModel.TypeModel is BaseComplexFilterModel baseComplexFilterModel) {
          if (criteria != null) {
            // Parent is set to the same group the criterion is then added to, so the criterion and
            // its container refer to each other.
            criteria.Parent = baseComplexFilterModel.Group;
            baseComplexFilterModel.Group.AddChild(criteria);
          }
          AddFilter(sender, group, filter, name);
        }
      }
    }

    /// <summary>
    /// Generic form for simple filters: A is the type TypeModel must have after switching to SIMPLE
    /// and B the criteria model it holds. If the model is not an A, the filter is skipped silently.
    /// </summary>
    private void CreateFilter<A, B>(object sender, GroupModel group, FilterModel filter, B criteria, string name) where A : BaseSimpleFilterModel<B> where B : BaseFilterCriteriaModel {
      if (filter.TypeModel is BaseSubTypeFilterModel baseSubTypeFilterModel) {
        baseSubTypeFilterModel.Type = FilterSubTypes.SIMPLE;
        if (baseSubTypeFilterModel.TypeModel is A simpleFilterModel) {
          simpleFilterModel.CriteriaModels.Add(criteria, true);
          AddFilter(sender, group, filter, name);
        }
      }
    }

    /// <summary>
    /// Stores a filter by name. No filter with that name in dat: the model is assigned to
    /// groupModel and created. A non-equivalent one exists: the stored entry is updated from the
    /// new model and also assigned to groupModel. An equivalent one exists: nothing changes, not
    /// even group assignments.
    /// </summary>
    private void AddFilter(object sender, GroupModel groupModel, FilterModel model, string name = null) {
      // Any exception from naming, lookup, Create or Update is caught and dropped, so a failure
      // leaves that one filter unstored while CreateDefaultObjects goes on with the next.
      try {
        // A null or empty name falls back to GenerateNameFromValues, which then also serves as the
        // lookup key below.
        model.Name = String.IsNullOrEmpty(name) ? model.GenerateNameFromValues() : name;

        FilterModel existingModel = dat.GetItem(model.Name);
        if (existingModel == null) {
          // The group assignment is added before Create so the filter is stored already inside its
          // group.
          model.GroupAssignmentsModel.AddId(groupModel.Id);
          Create(sender, model);
        } else if (!existingModel.IsEquivalent(model)) {
          // The stored filter's Id is set on the new model before Copy, so whatever Copy takes
          // from the model carries that Id rather than the model's own.
          model.Id = existingModel.Id;
          existingModel.Copy(model);
          existingModel.GroupAssignmentsModel.AddId(groupModel.Id);
          Update(sender, existingModel);
        }
      } catch (Exception) {
      }
    }
    #endregion
  }
}
