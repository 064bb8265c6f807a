using System;
using System.IO;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The Security log events of logons and logoffs that the logon monitor reads.
    /// </summary>
    public enum LogonEventIds : uint
    {
        An_account_was_logged_on_4624 = 4624,
        An_account_failed_to_log_on_4625 = 4625,
        An_account_was_logged_off_4634 = 4634,
        User_initiated_logoff_4647 = 4647,
        A_Kerberos_authentication_ticket_TGT_was_requested_4768 = 4768,
        Kerberos_preauthentication_failed_4771 = 4771,
        An_account_failed_to_log_on_4776 = 4776,
    }

    /// <summary>
    /// The successful logon and logoff events the logon monitor takes (null: not chosen).
    /// </summary>
    [Serializable]
    public class SuccessLogonMonitorModel : BaseModel
    {
        public bool? Logon4624 { get; set; } = true;
        public bool? Logon4634 { get; set; } = true;
        public bool? Logon4647 { get; set; } = true;
        public bool? Logon4768 { get; set; } = true;

        public SuccessLogonMonitorModel() { }
        public SuccessLogonMonitorModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Logon4624 = br.ReadBoolean();
            Logon4634 = br.ReadBoolean();
            Logon4647 = br.ReadBoolean();
            Logon4768 = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Logon4624 ?? false);
            bw.Write(Logon4634 ?? false);
            bw.Write(Logon4647 ?? false);
            bw.Write(Logon4768 ?? false);
        }
    }

    /// <summary>
    /// The failed logon events the logon monitor takes (null: not chosen).
    /// </summary>
    [Serializable]
    public class FailedLogonMonitorModel : BaseModel
    {
        public bool? Logon4625 { get; set; } = true;
        public bool? Logon4768 { get; set; } = true;
        public bool? Logon4771 { get; set; } = true;
        public bool? Logon4776 { get; set; } = true;

        public FailedLogonMonitorModel() { }
        public FailedLogonMonitorModel(BinaryReader br) : base(br) { }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            Logon4625 = br.ReadBoolean();
            Logon4768 = br.ReadBoolean();
            Logon4771 = br.ReadBoolean();
            Logon4776 = br.ReadBoolean();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(Logon4625 ?? false);
            bw.Write(Logon4768 ?? false);
            bw.Write(Logon4771 ?? false);
            bw.Write(Logon4776 ?? false);
        }
    }

    /// <summary>
    /// Watches the Security log for logons (successful ones or failed ones, EventIdsModel) of the
    /// logon types chosen, by the users chosen, passing the filters as FilterOption says.
    /// </summary>
    [Serializable]
    public class LogonMonitorModel : BaseTemplateTypeModel
    {
        public BaseModel EventIdsModel { get; set; } = new SuccessLogonMonitorModel();
        public LogonTypesModel LogonTypesModel { get; set; } = new LogonTypesModel();
        public UserFiltersModel UserFiltersModel { get; set; } = new UserFiltersModel();
        public FkIdsModel FilterIds { get; set; } = new FkIdsModel();
        public FilterOptionTypes FilterOption { get; set; }

        public LogonMonitorModel() { }
        public LogonMonitorModel(BinaryReader br) : base(br) { }

        public override ResultTypes ResultType => ResultTypes.Logon;

        public override bool UsesManagementScope => true;

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            EventIdsModel = (BaseModel)br.ReadNullableSerializable();
            LogonTypesModel = new LogonTypesModel(br);
            UserFiltersModel = new UserFiltersModel(br);
            FilterIds = new FkIdsModel(br);
            FilterOption = (FilterOptionTypes)br.ReadByte();
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.WriteNullableSerializable(EventIdsModel);
            LogonTypesModel.SerializeOut(bw);
            UserFiltersModel.SerializeOut(bw);
            FilterIds.SerializeOut(bw);
            bw.Write((byte)FilterOption);
        }
    }

    /// <summary>
    /// What the logon monitor did with the Security log: the download counters and the newest
    /// entries kept to find duplicates in the next download.
    /// </summary>
    [Serializable]
    public class LogonDownloadMonitorResultModel : EventLogMonitorItemResultModel
    {
        public LogonDownloadMonitorResultModel() { }
        public LogonDownloadMonitorResultModel(BinaryReader br) : base(br) { }
        public LogonDownloadMonitorResultModel(string log) : base(log) { }
    }
}
