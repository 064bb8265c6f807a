/*
 * Manages stored action definitions through the BaseNameDatObject base and its ActionsDat store,
 * and keeps a separate HtmlTemplatesDat for the HTML template paths used by actions. The
 * constructor publishes the static Instance, which AddAction and RemoveReferences rely on. It also
 * fills in or resets the template paths before calling Update. Delete looks for references from
 * templates, reports and auto-configs before deleting. Test runs an action once through
 * ActionServiceFactory. CreateDefaultObjects ensures a localhost host exists, creates the action
 * groups, and seeds the default actions through AddAction, which creates or updates each action by
 * name.
 */
using EvriVio;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;
using ObjectInterface = XPlatformShared.Protocols.ObjectInterfaceAttribute;

namespace ServerManagerService
{
  /// <summary>
  /// Action CRUD object keyed by id and by name through the base class; IReferencesObject lets
  /// group handling strip group ids from actions.
  /// </summary>
  public class ActionsObject : BaseNameDatObject<ActionModel, ActionsDat>, IActionsObject, IReferencesObject<ActionModel>
  {
    /// <summary>
    /// Name and description strings passed to the base constructor along with the fixed identifier
    /// string and a new ActionsDat.
    /// </summary>
    private const string OBJECT_NAME = "Actions Object";
    private const string OBJECT_DESC = "Implements action CRUD.";
    /// <summary>
    /// Set by every constructor call, so the most recently constructed instance wins; AddAction
    /// reads Instance.dat and calls Instance.Update rather than this.
    /// </summary>
    public static ActionsObject Instance;
    /// <summary>
    /// Holds the HTML template path settings, created in the constructor and shared by
    /// GetHtmlTemplates and SetHtmlTemplates.
    /// </summary>
    public HtmlTemplatesDat HtmlTemplatesDat { get; private set; }

    public ActionsObject()
      : base("5EA4F3EEFB7C47CFB807AB65FBF65149", OBJECT_NAME, OBJECT_DESC, new ActionsDat())
    {
      // Assigned first so Instance is available as soon as construction begins.
      Instance = this;
      HtmlTemplatesDat = new HtmlTemplatesDat();

      // An empty setting falls back to the default file under CBPath.HtmlTemplatePath, joined with
      // a backslash: an empty MetaDataTemplate becomes HtmlTemplatePath + "\" +
      // DEFAULT_META_DATA_TEMPLATE.
      if (String.IsNullOrEmpty(HtmlTemplatesDat.Model.MetaDataTemplate))
        HtmlTemplatesDat.Model.MetaDataTemplate = CBPath.HtmlTemplatePath + "\\" + HtmlTemplatesModel.DEFAULT_META_DATA_TEMPLATE;

      if (String.IsNullOrEmpty(HtmlTemplatesDat.Model.DataTableTemplate))
        HtmlTemplatesDat.Model.DataTableTemplate = CBPath.HtmlTemplatePath + "\\" + HtmlTemplatesModel.DEFAULT_DATA_TABLE_TEMPLATE;

      // If either configured file is missing, both paths are reset to the defaults. A custom meta
      // data template is therefore dropped whenever the data table template file is absent.
      if (!File.Exists(HtmlTemplatesDat.Model.MetaDataTemplate) || !File.Exists(HtmlTemplatesDat.Model.DataTableTemplate))
      {
        HtmlTemplatesDat.Model.MetaDataTemplate = CBPath.HtmlTemplatePath + "\\" + HtmlTemplatesModel.DEFAULT_META_DATA_TEMPLATE;
        HtmlTemplatesDat.Model.DataTableTemplate = CBPath.HtmlTemplatePath + "\\" + HtmlTemplatesModel.DEFAULT_DATA_TABLE_TEMPLATE;
      }

      // Hands the possibly adjusted model back to HtmlTemplatesDat.Update on every construction,
      // even when no path changed.
      HtmlTemplatesDat.Update(HtmlTemplatesDat.Model);
    }

    [ObjectInterface]
    public override void Delete(object sender, uint id)
    {
      // An unknown id returns quietly without an error.
      var actionModel = Get(id);
      if (actionModel == null)
        return;

      // Checked in order: templates, reports, then auto-configs. The first non-null list of
      // referencing models goes to ThrowReferenceException, and base.Delete is reached only when
      // all three lookups return null.
      var referencingModels = TemplatesObject.Instance.GetReferencingModels(actionModel);
      if (referencingModels != null) actionModel.ThrowReferenceException(referencingModels);

      referencingModels = ReportsObject.Instance.GetReferencingModels(actionModel);
      if (referencingModels != null) actionModel.ThrowReferenceException(referencingModels);

      referencingModels = AutoConfigsObject.Instance.GetReferencingModels(actionModel);
      if (referencingModels != null) actionModel.ThrowReferenceException(referencingModels);

      base.Delete(sender, id);
    }

    [ObjectInterface]
    public async Task Test(object sender, ActionModel model, bool verbose)
    {
      // The attempt is logged before the sender cast, so it is recorded even when the cast fails.
      Log(sender, Level.Info, Resources.ACTION_TESTING, Resources.NAME, model.Name);
      // The cast sits outside the try block, so a sender that is not a Sender throws
      // InvalidCastException without the error log below.
      var s = (Sender)sender;

      try
      {
        // Local function capturing verbose and s. Service messages become command progress at 0
        // only in verbose mode; otherwise they are dropped.
        void actionLogger(Level l, string m)
        {
          if (verbose) FireCommandProgress(s, l, m, 0);
        }

        // Picks the service implementation by model.Type; the last argument is passed as null.
        var service = ActionServiceFactory.Create(s, model.Type, actionLogger, null);
        await service.TestAsync(model);

        // Builds the success text by appending the action name as a key/value pair, so the same
        // string can go to the log and to progress.
        var successMessage = Resources.ACTION_TEST_SUCCESS.AppendKvp(Resources.NAME, model.Name);
        Log(sender, Level.Info, successMessage);
        // Progress 100 marks completion for verbose callers.
        if (verbose) FireCommandProgress(s, Level.Info, successMessage, 100);
      }
      catch (Exception e)
      {
        // The error is always logged with name, type and exception message, whatever the verbose
        // setting.
        Log(sender, Level.Error, Resources.ACTION_ERROR,
          new Dictionary<string, object>
          {
            { Resources.NAME, model.Name },
            { Resources.TYPE, model.Type },
            { Resources.ERROR , e.Message }
          }
        );

        // In verbose mode the failure is reported as a Warning progress message at 100 and not
        // rethrown. Otherwise the bare throw rethrows it with its original stack trace.
        if (verbose) FireCommandProgress(s, Level.Warning, e.Message, 100);
        else throw;
      }
    }

    [ObjectInterface]
    public HtmlTemplatesModel GetHtmlTemplates(object sender)
    {
      // Returns the model object held by HtmlTemplatesDat itself, so a caller changing it changes
      // the shared settings.
      return HtmlTemplatesDat.Model;
    }

    [ObjectInterface]
    public void SetHtmlTemplates(object sender, HtmlTemplatesModel model)
    {
      // Copies the incoming values into the existing model. Save and the log entry happen only
      // when the copy leaves it dirty, so resubmitting identical values writes nothing. Unlike the
      // constructor, no file-existence check is made here.
      HtmlTemplatesDat.Model.Copy(model);
      if (HtmlTemplatesDat.Model.IsDirty)
      {
        HtmlTemplatesDat.Save();
        Log(sender, Level.Info, Resources.OPTIONS_UPDATED);
      }
    }

    public void RemoveReferences(uint id)
    {
      // Looks up the action directly in the store; an unknown id does nothing.
      var actionModel = dat.GetItem(id);
      if (actionModel == null)
        return;

      // Asks each of the three dependent objects to remove its references to this action, in the
      // same order that Delete checks them.
      TemplatesObject.Instance.RemoveReferencingModels(actionModel);
      ReportsObject.Instance.RemoveReferencingModels(actionModel);
      AutoConfigsObject.Instance.RemoveReferencingModels(actionModel);
    }

    public void RemoveReferences(object sender, ActionModel model, GroupModel groupModel)
    {
      // Drops the group id from the action's assignments and calls Update only when that changed
      // the model.
      model.GroupAssignmentsModel.RemoveId(groupModel.Id);
      if (model.IsDirty) Update(sender, model);
    }

    public void CreateDefaultObjects(object sender)
    {
      // Reuses the host named by NetworkUtil.LocalHostName if one exists. Otherwise it creates
      // that host, passing this rather than sender as the sender. The result feeds the Host field
      // of the syslog and event log actions below.
      var localhostModel = HostsObject.Instance.dat.GetItem(NetworkUtil.LocalHostName);
      if (localhostModel == null)
      {
        localhostModel = new HostModel(NetworkUtil.LocalHostName);
        localhostModel = HostsObject.Instance.Create(this, localhostModel);
      }

      var emailGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.Actions, Resources.ACTION_GROUP_EMAIL);
      // This overload takes emailGroup as a parent, placing the security event log group under the
      // email group.
      var securityEmailGroup = GroupsObject.Instance.CreateGroupModel(sender, Resources.ACTION_GROUP_EMAIL_SECURITY_EVENT_LOG, emailGroup);
      var fileGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.Actions, Resources.ACTION_GROUP_FILE);
      var desktopGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.Actions, Resources.ACTION_GROUP_DESKTOP);
      var logGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.Actions, Resources.ACTION_GROUP_LOG);
      var snmpTrapGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.Actions, Resources.ACTION_GROUP_SNMP_TRAPS);
      var scriptsGroup = GroupsObject.Instance.CreateGroupModel(sender, ExplorerObjectTypes.Actions, Resources.ACTION_GROUP_SCRIPTS);

      // First email action with default values; with no name given, AddAction names it by
      // GenerateNameFromValues.
      AddAction(sender, emailGroup, ActionTypes.Email);

      var actionModel = new ActionModel(ActionTypes.Email);
      // Each pattern match applies type-specific settings only when TypeModel has the expected
      // type; otherwise the action is added with its defaults.
      if (actionModel.TypeModel is EmailActionModel emailActionModel)
      {
        emailActionModel.FileType = FileTypes.Html;
        emailActionModel.IsHtmlTemplateEnabled = true;
        emailActionModel.HtmlTemplate = Path.Combine(CBPath.HtmlTemplatePath, "data-rows-template.html");
      }

      AddAction(sender, emailGroup, actionModel, Resources.ACTION_EMAIL_NAME_DATA_ROWS);

      actionModel = new ActionModel(ActionTypes.Email);
      if (actionModel.TypeModel is EmailActionModel emailActionModel1)
      {
        emailActionModel1.FileType = FileTypes.Html;
        emailActionModel1.IsHtmlTemplateEnabled = true;
        emailActionModel1.HtmlTemplate = Path.Combine(CBPath.HtmlTemplatePath, "data-tables-template.html");
      }

      AddAction(sender, emailGroup, actionModel, Resources.ACTION_EMAIL_NAME_DATA_TABLES);

      actionModel = new ActionModel(ActionTypes.Email);
      if (actionModel.TypeModel is EmailActionModel emailActionModel2)
      {
        emailActionModel2.EmailType = EmailTypes.ContentAttachment;
        emailActionModel2.FileType = FileTypes.PdfAttachment;
      }

      // No name is given, so its name comes from its values. If a generated name matches an
      // existing action, AddAction updates that action instead of creating a new one.
      AddAction(sender, emailGroup, actionModel);

      actionModel = new ActionModel(ActionTypes.Email);
      // Appends a placeholder to the default subject instead of replacing it.
      if (actionModel.TypeModel is EmailActionModel emailActionModel5)
        emailActionModel5.Subject += " - {MONITOR_RULE_NAME}";

      AddAction(sender, emailGroup, actionModel, Resources.EMAIL_NAME_LOG_MONITOR);

      actionModel = new ActionModel(ActionTypes.Email);
      // The group id is added here, and AddAction adds emailGroup.Id again on both its create and
      // update paths.
      actionModel.GroupAssignmentsModel.AddId(emailGroup.Id);
      if (actionModel.TypeModel is EmailActionModel emailActionModel6)
      {
        emailActionModel6.EmailType = EmailTypes.Text;
        emailActionModel6.TextMessage = Resources.EMAIL_TEXT_BODY;
      }

      AddAction(sender, emailGroup, actionModel, Resources.EMAIL_NAME_TEXT_MESSAGE_DATA_TABLE);

      actionModel = new ActionModel(ActionTypes.Email);
      actionModel.GroupAssignmentsModel.AddId(emailGroup.Id);
      if (actionModel.TypeModel is EmailActionModel emailActionMode15)
      {
        emailActionMode15.EmailType = EmailTypes.Text;
        emailActionMode15.TextMessage = Resources.EMAIL_TEXT_BODY_DATA_ROWS;
      }

      AddAction(sender, emailGroup, actionModel, Resources.EMAIL_NAME_TEXT_MESSAGE_DATA_ROWS);

      actionModel = new ActionModel(ActionTypes.Email);
      // The security log actions share the email group defaults and differ in subject: the first
      // three add {USER}, the next two add {TARGET_ACCOUNT_NAME}.
      if (actionModel.TypeModel is EmailActionModel emailActionModel7)
        emailActionModel7.Subject = Resources.EMAIL_SUBJECT_ACCOUNT_LOCKED_OUT + " - {USER}";

      AddAction(sender, securityEmailGroup, actionModel, Resources.EMAIL_NAME_ACCOUNT_LOCKED_OUT);

      actionModel = new ActionModel(ActionTypes.Email);
      if (actionModel.TypeModel is EmailActionModel emailActionModel8)
        emailActionModel8.Subject = Resources.EMAIL_SUBJECT_SUCCESS_LOGON + " - {USER}";

      AddAction(sender, securityEmailGroup, actionModel, Resources.EMAIL_NAME_SUCCESS_LOGON);

      actionModel = new ActionModel(ActionTypes.Email);
      if (actionModel.TypeModel is EmailActionModel emailActionModel9)
        emailActionModel9.Subject = Resources.EMAIL_SUBJECT_FAILED_LOGON + " - {USER}";

      AddAction(sender, securityEmailGroup, actionModel, Resources.EMAIL_NAME_FAILED_LOGON);

      actionModel = new ActionModel(ActionTypes.Email);
      if (actionModel.TypeModel is EmailActionModel emailActionModel3)
        emailActionModel3.Subject = Resources.EMAIL_SUBJECT_SUCCESS_LOGON + " - {TARGET_ACCOUNT_NAME}";

      AddAction(sender, securityEmailGroup, actionModel, Resources.EMAIL_NAME_SUCCESS_LOGON_REGEX);

      actionModel = new ActionModel(ActionTypes.Email);
      if (actionModel.TypeModel is EmailActionModel emailActionModel4)
        emailActionModel4.Subject = Resources.EMAIL_SUBJECT_FAILED_LOGON + " - {TARGET_ACCOUNT_NAME}";

      AddAction(sender, securityEmailGroup, actionModel, Resources.EMAIL_NAME_FAILED_LOGON_REGEX);

      actionModel = new ActionModel(ActionTypes.Email);
      if (actionModel.TypeModel is EmailActionModel emailActionModel10)
        emailActionModel10.Subject = "{NAME} - {TARGET_ACCOUNT_NAME}";

      AddAction(sender, securityEmailGroup, actionModel, Resources.EMAIL_NAME_TARGET_ACCOUNT_NAME);

      // File actions write to CBPath.DefaultExportDirectory, and the file name carries the {NAME}
      // placeholder with an extension choosing the output.
      actionModel = new ActionModel(ActionTypes.File);
      if (actionModel.TypeModel is FileActionModel fileActionModel)
        fileActionModel.FileName = CBPath.DefaultExportDirectory + "\\{NAME}.html";

      AddAction(sender, fileGroup, actionModel);

      actionModel = new ActionModel(ActionTypes.File);
      if (actionModel.TypeModel is FileActionModel fileActionModel1)
      {
        fileActionModel1.FileName = CBPath.DefaultExportDirectory + "\\{NAME}.html";
        fileActionModel1.IsHtmlTemplateEnabled = true;
        fileActionModel1.HtmlTemplate = Path.Combine(CBPath.HtmlTemplatePath, "data-rows-template.html");
      }

      AddAction(sender, fileGroup, actionModel, Resources.ACTION_FILE_NAME_DATA_ROWS);

      actionModel = new ActionModel(ActionTypes.File);
      if (actionModel.TypeModel is FileActionModel fileActionModel2)
      {
        // The three CSV actions differ only in SaveOptions (WriteHeader, None, DoNotAppend), and
        // each is named by GenerateNameFromValues.
        fileActionModel2.SaveOptions = SaveOptions.WriteHeader;
        fileActionModel2.FileName = CBPath.DefaultExportDirectory + "\\{NAME}.csv";
      }

      AddAction(sender, fileGroup, actionModel);

      actionModel = new ActionModel(ActionTypes.File);
      if (actionModel.TypeModel is FileActionModel fileActionModel3)
      {
        fileActionModel3.SaveOptions = SaveOptions.None;
        fileActionModel3.FileName = CBPath.DefaultExportDirectory + "\\{NAME}.csv";
      }

      AddAction(sender, fileGroup, actionModel);

      actionModel = new ActionModel(ActionTypes.File);
      if (actionModel.TypeModel is FileActionModel fileActionModel4)
      {
        fileActionModel4.SaveOptions = SaveOptions.DoNotAppend;
        fileActionModel4.FileName = CBPath.DefaultExportDirectory + "\\{NAME}.csv";
      }

      AddAction(sender, fileGroup, actionModel);

      actionModel = new ActionModel(ActionTypes.File);
      if (actionModel.TypeModel is FileActionModel fileActionModel5)
        fileActionModel5.FileName = CBPath.DefaultExportDirectory + "\\{NAME}.pdf";

      AddAction(sender, fileGroup, actionModel);

      actionModel = new ActionModel(ActionTypes.File);
      if (actionModel.TypeModel is FileActionModel fileActionModel6)
        fileActionModel6.FileName = CBPath.DefaultExportDirectory + "\\{NAME}.txt";

      AddAction(sender, fileGroup, actionModel);
      // Default desktop action with no type-specific settings, followed by one with sound enabled.
      AddAction(sender, desktopGroup, ActionTypes.Desktop);

      actionModel = new ActionModel(ActionTypes.Desktop);
      if (actionModel.TypeModel is DesktopActionModel desktopActionModel)
      {
        desktopActionModel.IsSoundEnabled = true;
        // Fixed path to a sound file in the Windows media folder; it is not checked for existence.
        desktopActionModel.SoundFileName = @"C:\Windows\Media\Windows Background.wav";
      }

      AddAction(sender, desktopGroup, actionModel);

      actionModel = new ActionModel(ActionTypes.Syslog);
      if (actionModel.TypeModel is SyslogActionModel syslogActionModel)
      {
        // Host is filled only when a localhost model is available; otherwise the action keeps its
        // default host.
        if (localhostModel != null) syslogActionModel.Host = localhostModel.Name;
        syslogActionModel.Message = "{MESSAGE}";
      }

      AddAction(sender, logGroup, actionModel, Resources.SYSLOG);

      actionModel = new ActionModel(ActionTypes.Syslog);
      // Unlike the other syslog actions, the relay action never sets Host.
      if (actionModel.TypeModel is SyslogActionModel syslogActionModel1)
        syslogActionModel1.Message = "{RELAY}";

      AddAction(sender, logGroup, actionModel, Resources.SYSLOG_RELAY);

      actionModel = new ActionModel(ActionTypes.Syslog);
      if (actionModel.TypeModel is SyslogActionModel syslogActionModel2)
      {
        if (localhostModel != null) syslogActionModel2.Host = localhostModel.Name;
        syslogActionModel2.Message = "{ENTRY}";
      }

      AddAction(sender, logGroup, actionModel, Resources.ACTION_EVENT_LOG_TO_SYSLOG_NAME);

      actionModel = new ActionModel(ActionTypes.Syslog);
      if (actionModel.TypeModel is SyslogActionModel syslogActionModel3)
      {
        if (localhostModel != null) syslogActionModel3.Host = localhostModel.Name;
        // Message templates use {FIELD} placeholders; the <ITEM> forms quote each field in single
        // quotes.
        syslogActionModel3.Message = "<ITEM>'{HOST}' '{LOG}' '{LEVEL}' '{SOURCE}' '{EVENT}' '{CATEGORY}' '{USER}' '{MESSAGE}' '{DATA}'</ITEM>";
      }

      AddAction(sender, logGroup, actionModel, Resources.ACTION_EVENT_LOG_TO_SYSLOG_EX_NAME);

      actionModel = new ActionModel(ActionTypes.Syslog);
      if (actionModel.TypeModel is SyslogActionModel syslogActionModel4)
      {
        if (localhostModel != null) syslogActionModel4.Host = localhostModel.Name;
        // Only this syslog action overrides Priority.
        syslogActionModel4.Priority = Priority.Information;
        syslogActionModel4.Message = "<ITEM>{MESSAGE}</ITEM>";
      }

      AddAction(sender, logGroup, actionModel, Resources.ACTION_TEXT_LOG_TO_SYSLOG_NAME);

      actionModel = new ActionModel(ActionTypes.Syslog);
      if (actionModel.TypeModel is SyslogActionModel syslogActionModel5)
      {
        if (localhostModel != null) syslogActionModel5.Host = localhostModel.Name;
        syslogActionModel5.Message = "{TEXT_MESSAGE}";
      }

      AddAction(sender, logGroup, actionModel, Resources.ACTION_SYSLOG_TEXT_MESSAGE_NAME);

      actionModel = new ActionModel(ActionTypes.EventLog);
      if (actionModel.TypeModel is EventLogActionModel eventLogActionModel)
      {
        if (localhostModel != null) eventLogActionModel.Host = localhostModel.Name;
        // Event log actions write at Warning level, except the text-log one below, which uses
        // Info.
        eventLogActionModel.Level = Level.Warning;
        eventLogActionModel.Message = "{MESSAGE}";
      }

      AddAction(sender, logGroup, actionModel, Resources.ACTION_EVENT_LOG_NAME);

      actionModel = new ActionModel(ActionTypes.EventLog);
      if (actionModel.TypeModel is EventLogActionModel eventLogActionModel1)
      {
        if (localhostModel != null) eventLogActionModel1.Host = localhostModel.Name;
        eventLogActionModel1.Level = Level.Warning;
        eventLogActionModel1.Message = "{ENTRY}";
      }

      AddAction(sender, logGroup, actionModel, Resources.ACTION_SYSLOG_TO_EVENT_LOG_NAME);

      actionModel = new ActionModel(ActionTypes.EventLog);
      if (actionModel.TypeModel is EventLogActionModel eventLogActionModel2)
      {
        if (localhostModel != null) eventLogActionModel2.Host = localhostModel.Name;
        eventLogActionModel2.Level = Level.Warning;
        eventLogActionModel2.Message = "<ITEM>'{HOST}' '{LOG}' '{PRIORITY}' '{FACILITY}' '{APPLICATION}' '{PROCESS_ID}' '{MESSAGE_ID}' '{DATA}' '{MESSAGE}'</ITEM>";
      }

      AddAction(sender, logGroup, actionModel, Resources.ACTION_SYSLOG_TO_EVENT_LOG_EX_NAME);

      actionModel = new ActionModel(ActionTypes.EventLog);
      if (actionModel.TypeModel is EventLogActionModel eventLogActionModel3)
      {
        if (localhostModel != null) eventLogActionModel3.Host = localhostModel.Name;
        eventLogActionModel3.Level = Level.Info;
        eventLogActionModel3.Message = "<ITEM>{MESSAGE}</ITEM>";
      }

      AddAction(sender, logGroup, actionModel, Resources.ACTION_TEXT_LOG_TO_EVENT_LOG_NAME);

      actionModel = new ActionModel(ActionTypes.SnmpTrap);
      // Single SNMP trap action that forwards {TEXT_MESSAGE}.
      if (actionModel.TypeModel is SnmpTrapActionModel snmpTrapActionModel)
        snmpTrapActionModel.Message = "{TEXT_MESSAGE}";

      AddAction(sender, snmpTrapGroup, actionModel, Resources.SNMP_TRAP);

      actionModel = new ActionModel(ActionTypes.Executable);
      if (actionModel.TypeModel is ExecutableActionModel executableActionModel)
      {
        // PowerShell script from the install directory's Scripts folder. Wait is set to true, and
        // the argument quotes {SOURCE} and passes a fixed target directory.
        executableActionModel.ExecutableActionType = ExecutableActionTypes.PowerShell;
        executableActionModel.Wait = true;
        executableActionModel.FileName = CBPath.InstallDirectory + "\\Scripts\\Copy-Items.ps1";
        executableActionModel.Arguments = "\"{SOURCE}\" z:\\EvtxBackups";
      }

      AddAction(sender, scriptsGroup, actionModel, Resources.ACTION_SCRIPT_COPY_EVTX_BACKUPS);
    }

    private void AddAction(object sender, GroupModel groupModel, ActionTypes type)
    {
      // Convenience overload for an action of the given type with default values and a generated
      // name.
      AddAction(sender, groupModel, new ActionModel(type));
    }

    private void AddAction(object sender, GroupModel groupModel, ActionModel model, string name = null)
    {
      // A null or empty name falls back to GenerateNameFromValues; the name is set before lookup
      // because actions are matched by name.
      model.Name = String.IsNullOrEmpty(name) ? model.GenerateNameFromValues() : name;
      var actionModel = Instance.dat.GetItem(model.Name);
      // A new name gets the group assignment and is created. An existing action is changed only if
      // IsEquivalent reports a difference. An equivalent existing action is left alone and does
      // not receive the group id.
      if (actionModel == null)
      {
        model.GroupAssignmentsModel.AddId(groupModel.Id);
        Create(sender, model);
      }
      else if (!actionModel.IsEquivalent(model))
      {
        // The existing Id is placed on the incoming model before Copy so the stored action keeps
        // its identity. The group is then added to the stored action and the update goes through
        // Instance.
        model.Id = actionModel.Id;
        actionModel.Copy(model);
        actionModel.GroupAssignmentsModel.AddId(groupModel.Id);
        Instance.Update(sender, actionModel);
      }
    }
  }
}
