/*
 * Holds the server's email settings and sends email for tests, reports and data tables. Initialize
 * creates the options data object, and every accessor reads from or writes through it, so nothing
 * here works before Initialize runs. Update and UpdateBackup apply a model and then notify both
 * local event handlers and named subscriptions. UpdateEx sets the backup flag and both models,
 * then saves, without raising either event. The report and table senders wrap their input as
 * action data and hand it to the private Email overload, which runs a type-selected action service
 * and rethrows any failure it recorded.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ServiceProcess;

using XPlatformShared;
using XPlatformShared.Data;
using XPlatformShared.Protocols;
using XPlatformShared.Protocols.Roap;


using ServerManagerLibrary;
using ServerManagerService;
using ServerManagerService.Email;



public class EmailObject : XPlatformServer.ObjectImplementationBase, IEmailObject{

    private const string OBJECT_NAME = "Email Object";
    private const string OBJECT_DESC = "Configures email options.";

    /// <summary>
    /// Assigned in the constructor, so it refers to the most recently constructed EmailObject.
    /// </summary>
    public static EmailObject Instance;  // singleton instance

    /// <summary>
    /// Null until Initialize runs; the properties, reads and updates all dereference it.
    /// </summary>
    public ServerManagerService.EmailOptionsDat dat;

    ///////////////////////////////////////////////////////
    // Constructor
    ///////////////////////////////////////////////////////
    public EmailObject() : base("28958E4471EC469FBCF55932F279FAD4", OBJECT_NAME, OBJECT_DESC) {
        Instance = this;       
    }

    // required method override Initialize
    public override void Initialize(Logger logger) {
        base.Initialize (logger);

        dat = new ServerManagerService.EmailOptionsDat(); 
    }

    // required method override Close
    public override void Close() {
        base.Close ();   
    }

    /// <summary>
    /// Taken from the primary model, not the backup model.
    /// </summary>
    public string AdminEmail {
        get { return dat.Model.AdminEmail; }
    }

    
    [ObjectInterfaceAttribute]
    public EmailOptionsModel Read(object sender) {
        return dat.Model;
    }

    [ObjectInterfaceAttribute]
    public EmailOptionsExModel ReadEx(object sender) {
        // Packs the primary model, the backup flag and the backup model into one object, the same
        // shape that UpdateEx unpacks.
        return new EmailOptionsExModel(dat.Model, dat.BackupEnabled, dat.BackupModel);
    }

    
    [ObjectInterfaceAttribute]
    public EmailOptionsModel ReadBackup(object sender) {
        return dat.BackupModel;
    }
    

    
    [ObjectInterfaceAttribute]
    public void Update(object sender, EmailOptionsModel model) {
        // The data is changed first, then logged, then announced, so handlers reading Read or
        // AdminEmail see the new values.
        dat.Update(model);
        Log(sender, Level.INFO, Resources.EMAIL_OPTIONS_UPDATED);
        Updated(sender, model);
    }

    
    [ObjectInterfaceAttribute]
    public void UpdateBackup(object sender, EmailOptionsModel model) {
        // Unlike Update, this writes no log entry before notifying.
        dat.UpdateBackup(model);
        BackupUpdated(sender, model);
    }
    

    
    [ObjectInterfaceAttribute]
    public void UpdateEx(object sender, EmailOptionsExModel model) {
        // The flag and both models are applied first, and Save runs once after all three. No
        // change events are fired here.
        dat.BackupEnabled = model.IsBackupEnabled;
        dat.Update(model.PrimaryModel);
        dat.UpdateBackup(model.BackupModel);
        dat.Save();
        Log(sender, Level.INFO, Resources.EMAIL_OPTIONS_UPDATED);
    }

    ///////////////////////////////////////////////////////
    // test the email options
    ///////////////////////////////////////////////////////
    [ObjectInterfaceAttribute]
    public async Task Test (object sender, EmailOptionsModel model, bool verbose) {
        // The cast gives null when sender is not a Sender. The later progress calls either check
        // for null or go through the verbose-gated callback.
        Sender s = sender as Sender;
        // The local function captures verbose and s, so SmtpMail can report progress freely while
        // only verbose tests forward it.
        void SendProgress (Level level, string message) {
            if (verbose) {
                FireCommandProgress(s, level, message);
            }
        }

        try {
            SmtpMail mail = new SmtpMail (s, this, new Action<Level, string> (SendProgress));
            mail.To = model.TestEmail;
            mail.Subject =  AboutViewModel.ProductName + " - " + Resources.EMAIL_TEST_SUBJECT;
            mail.Message = AboutViewModel.ProductName + " - " + Resources.EMAIL_TEST_MESSAGE_EX;
            // Sends using the settings in the supplied model rather than the stored ones, so
            // options can be tried before they are saved.
            await mail.SendAsync (model, cts.Token);
        }
        catch (Exception e) {
            // Merges the inner message into a new exception. For example, outer text "Send failed"
            // with inner text "Timeout" becomes the two lines "Send failed" and "Timeout".
            if (e.InnerException != null) {
                e = new Exception (e.Message + "\r\n" + e.InnerException.Message);
            }
            if ((s != null) && verbose) {
                FireCommandProgress(s, Level.EXCEPTION, e.Message);
            }
            // Throws the new plain Exception, so callers see the combined text rather than the
            // original exception type.
            throw e;
        }
    }



    ////////////////////////////////
    // UPDATE EVENT stuff
    ////////////////////////////////
    [ObjectInterfaceAttribute]
    public event EmailOptionsUpdatedEventDelegate UpdatedEvent;
    private void Updated(object sender, EmailOptionsModel model) {
        // Local handlers run first, then subscriptions keyed by the string "UpdatedEvent", which
        // must match the event's name.
        if (UpdatedEvent != null) { UpdatedEvent(model); }
        FireEventSubscriptions("UpdatedEvent", new object[]{ model });
    }



    ////////////////////////////////
    // BACKUP UPDATE EVENT stuff
    ////////////////////////////////
    [ObjectInterfaceAttribute]
    public event EmailOptionsUpdatedEventDelegate BackupUpdatedEvent;
    private void BackupUpdated(object sender, EmailOptionsModel model) {
        if (BackupUpdatedEvent != null) { BackupUpdatedEvent(model); }
        // The string must match the BackupUpdatedEvent name for subscribers to receive it.
        FireEventSubscriptions("BackupUpdatedEvent", new object[]{ model });
    }


    
    public bool BackupEnabled {
        get {
            return dat.BackupEnabled;
        }
    }
    

    ////////////////////////////////////////////////////////////
    // The actual email code (uses the other functions)
    ////////////////////////////////////////////////////////////
    [ObjectInterfaceAttribute]
    public Task EmailReportContentModel (object sender, ReportModel reportModel, TableReportContentModel contentModel, ActionModel actionModel) {
        // Both public report methods forward to the same private overload, which accepts either
        // content model as a BaseModel.
        return Email (sender, reportModel, contentModel, actionModel);
    }

    [ObjectInterfaceAttribute]
    public Task EmailSummaryReportContentModel (object sender, ReportModel reportModel, SummaryReportContentModel contentModel, ActionModel actionModel) {
        return Email (sender, reportModel, contentModel, actionModel);
    }

    private async Task Email (object sender, ReportModel reportModel, BaseModel baseContentModel, ActionModel actionModel) {
        var s = sender as Sender;
        if (s != null) {
            FireCommandProgress (s, Level.INFO, Resources.EMAILING.AppendKvps (new Dictionary<string, object> () { { Resources.REPORT, reportModel.Name } }));
        }
        // ReportsObject's singleton turns the report and its content into the action data that the
        // service sends.
        var ad = ReportsObject.Instance.GetActionData (reportModel, baseContentModel);
        try {
            // Failures surface here either as thrown exceptions or through LastException in the
            // overload below.
            await Email (sender, actionModel, ad);
            if (s != null) {
                FireCommandProgress (s, Level.INFO, Resources.EMAIL.AppendKvps (new Dictionary<string, object> () { { Resources.REPORT, reportModel.Name },
                                                                                                                      { Resources.RESULTS,   Resources.SUCCESS }
                }));
            }
        }
        catch (Exception e) {
            if (s != null) {
                FireCommandProgress (s, Level.EXCEPTION, Resources.EMAIL.AppendKvps (new Dictionary<string, object> () { { Resources.REPORT, reportModel.Name },
                                                                                                                           { Resources.ERROR,  e.Message } }));
            }
            // The bare throw keeps the original stack after the failure has been reported to the
            // caller's progress.
            throw;
        }
    }


    ////////////////////////////////////////////////////////////
    // The actual email code (uses the other functions)
    ////////////////////////////////////////////////////////////
    [ObjectInterfaceAttribute]
    public async Task EmailDataTablePageCollection (object sender, DataTableEx dt, PageCollectionModel pcm, ActionModel actionModel) {
        var s = sender as Sender;
        if (s != null) {
            FireCommandProgress (s, Level.INFO, Resources.EMAILING.AppendKvps (new Dictionary<string, object> () { { Resources.TABLE, dt.TableName } }));
        }
        // Wraps the table and its page collection in the same ActionData form that the report path
        // produces.
        var ad = new DataTablePageCollectionActionData (dt, pcm);
        try {
            await Email (sender as Sender, actionModel, ad);
            if (s != null) {
                FireCommandProgress (s, Level.INFO, Resources.EMAIL.AppendKvps (new Dictionary<string, object> () { { Resources.TABLE, dt.TableName }, { Resources.RESULTS,   Resources.SUCCESS } }));
            }
        }
        catch (Exception e) {
            if (s != null) {
                FireCommandProgress (s, Level.EXCEPTION, Resources.EMAIL.AppendKvps (new Dictionary<string, object> () { { Resources.TABLE, dt.TableName }, { Resources.ERROR,  e.Message } }));
            }
            throw;
        }
    }




    private async Task Email (object sender, ActionModel actionModel, ActionData ad) {
        // The factory picks the service from actionModel.Type and is given this object, along with
        // the sender, which may be null.
        var service = ActionServiceFactory.Create(sender as Sender, actionModel.Type, this);
        await service.ExecuteAsync (actionModel, ad);
        // The service records errors in LastException instead of throwing them. Rethrowing here
        // lets the callers' catch blocks report and propagate the failure.
        if (service.LastException != null)
        {
            throw service.LastException;
        }
    }


}    // public class EmailObject
