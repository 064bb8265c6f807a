#pragma warning disable 1591

namespace ServerManagerService.CDYNE {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SMSErrors", Namespace="http://sms2.cdyne.com")]
    public enum SMSErrors {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoError,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        STOPfromPhoneNumber,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseKeyInvalid,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PhoneNumberInvalid,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MessageInvalid,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ScheduledDateTimeIsNotUTC,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidAssignedDID,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotFound,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InternalError,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ContactCdyneAccountSuspended,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AssignedDIDRequired,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SMSKeywordReturnCode", Namespace="http://sms2.cdyne.com")]
    public enum SMSKeywordReturnCode {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoError,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KeywordAdded,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KeywordAlreadyInUse,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ShortCodeNotAssignedToKey,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LicenseKeyInvalid,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KeywordInvalid,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ShortCodeInvalid,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KeywordRemoved,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KeywordNotFound,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InternalError,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SMSPostbackReturnCode", Namespace="http://sms2.cdyne.com")]
    public enum SMSPostbackReturnCode {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoError,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidLicenseKey,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidUrl,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidPhoneNumber,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidPostbackType,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotFound,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidCountry,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SMSPostbackType", Namespace="http://sms2.cdyne.com")]
    public enum SMSPostbackType {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        All,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeliveryReceipt,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IncomingMessage,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OutgoingMessage,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://sms2.cdyne.com", ConfigurationName="CDYNE.Isms")]
    public interface Isms {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SimpleSMSsend", ReplyAction="http://sms2.cdyne.com/Isms/SimpleSMSsendResponse")]
        SMSResponse SimpleSMSsend(string PhoneNumber, string Message, System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SimpleSMSsend", ReplyAction="http://sms2.cdyne.com/Isms/SimpleSMSsendResponse")]
        System.Threading.Tasks.Task<SMSResponse> SimpleSMSsendAsync(string PhoneNumber, string Message, System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SimpleSMSsendWithPostback", ReplyAction="http://sms2.cdyne.com/Isms/SimpleSMSsendWithPostbackResponse")]
        SMSResponse SimpleSMSsendWithPostback(string PhoneNumber, string Message, System.Guid LicenseKey, string StatusPostBackURL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SimpleSMSsendWithPostback", ReplyAction="http://sms2.cdyne.com/Isms/SimpleSMSsendWithPostbackResponse")]
        System.Threading.Tasks.Task<SMSResponse> SimpleSMSsendWithPostbackAsync(string PhoneNumber, string Message, System.Guid LicenseKey, string StatusPostBackURL);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/AdvancedSMSsend", ReplyAction="http://sms2.cdyne.com/Isms/AdvancedSMSsendResponse")]
        SMSResponse[] AdvancedSMSsend(SMSAdvancedRequest AdvancedRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/AdvancedSMSsend", ReplyAction="http://sms2.cdyne.com/Isms/AdvancedSMSsendResponse")]
        System.Threading.Tasks.Task<SMSResponse[]> AdvancedSMSsendAsync(SMSAdvancedRequest AdvancedRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetMessageStatusWebPost", ReplyAction="http://sms2.cdyne.com/Isms/GetMessageStatusWebPostResponse")]
        SMSResponse GetMessageStatusWebPost(System.Guid MessageID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetMessageStatusWebPost", ReplyAction="http://sms2.cdyne.com/Isms/GetMessageStatusWebPostResponse")]
        System.Threading.Tasks.Task<SMSResponse> GetMessageStatusWebPostAsync(System.Guid MessageID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetMessageStatus", ReplyAction="http://sms2.cdyne.com/Isms/GetMessageStatusResponse")]
        SMSResponse GetMessageStatus(System.Guid MessageID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetMessageStatus", ReplyAction="http://sms2.cdyne.com/Isms/GetMessageStatusResponse")]
        System.Threading.Tasks.Task<SMSResponse> GetMessageStatusAsync(System.Guid MessageID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetMessageStatusByReferenceID", ReplyAction="http://sms2.cdyne.com/Isms/GetMessageStatusByReferenceIDResponse")]
        SMSResponse[] GetMessageStatusByReferenceID(string ReferenceID, System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetMessageStatusByReferenceID", ReplyAction="http://sms2.cdyne.com/Isms/GetMessageStatusByReferenceIDResponse")]
        System.Threading.Tasks.Task<SMSResponse[]> GetMessageStatusByReferenceIDAsync(string ReferenceID, System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetUnreadIncomingMessagesWebPost", ReplyAction="http://sms2.cdyne.com/Isms/GetUnreadIncomingMessagesWebPostResponse")]
        SMSIncomingMessage[] GetUnreadIncomingMessagesWebPost(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetUnreadIncomingMessagesWebPost", ReplyAction="http://sms2.cdyne.com/Isms/GetUnreadIncomingMessagesWebPostResponse")]
        System.Threading.Tasks.Task<SMSIncomingMessage[]> GetUnreadIncomingMessagesWebPostAsync(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetUnreadIncomingMessages", ReplyAction="http://sms2.cdyne.com/Isms/GetUnreadIncomingMessagesResponse")]
        SMSIncomingMessage[] GetUnreadIncomingMessages(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetUnreadIncomingMessages", ReplyAction="http://sms2.cdyne.com/Isms/GetUnreadIncomingMessagesResponse")]
        System.Threading.Tasks.Task<SMSIncomingMessage[]> GetUnreadIncomingMessagesAsync(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/CancelMessageWebPost", ReplyAction="http://sms2.cdyne.com/Isms/CancelMessageWebPostResponse")]
        bool CancelMessageWebPost(System.Guid MessageID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/CancelMessageWebPost", ReplyAction="http://sms2.cdyne.com/Isms/CancelMessageWebPostResponse")]
        System.Threading.Tasks.Task<bool> CancelMessageWebPostAsync(System.Guid MessageID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/CancelMessage", ReplyAction="http://sms2.cdyne.com/Isms/CancelMessageResponse")]
        bool CancelMessage(System.Guid MessageID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/CancelMessage", ReplyAction="http://sms2.cdyne.com/Isms/CancelMessageResponse")]
        System.Threading.Tasks.Task<bool> CancelMessageAsync(System.Guid MessageID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetKeywordsWebPost", ReplyAction="http://sms2.cdyne.com/Isms/GetKeywordsWebPostResponse")]
        SMSKeywordResponse GetKeywordsWebPost(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetKeywordsWebPost", ReplyAction="http://sms2.cdyne.com/Isms/GetKeywordsWebPostResponse")]
        System.Threading.Tasks.Task<SMSKeywordResponse> GetKeywordsWebPostAsync(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetKeywords", ReplyAction="http://sms2.cdyne.com/Isms/GetKeywordsResponse")]
        SMSKeywordResponse GetKeywords(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetKeywords", ReplyAction="http://sms2.cdyne.com/Isms/GetKeywordsResponse")]
        System.Threading.Tasks.Task<SMSKeywordResponse> GetKeywordsAsync(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/AssignKeyword", ReplyAction="http://sms2.cdyne.com/Isms/AssignKeywordResponse")]
        SMSKeywordResponse AssignKeyword(SMSKeywordRequest KeywordRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/AssignKeyword", ReplyAction="http://sms2.cdyne.com/Isms/AssignKeywordResponse")]
        System.Threading.Tasks.Task<SMSKeywordResponse> AssignKeywordAsync(SMSKeywordRequest KeywordRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/RemoveKeyword", ReplyAction="http://sms2.cdyne.com/Isms/RemoveKeywordResponse")]
        SMSKeywordResponse RemoveKeyword(SMSKeywordRequest KeywordRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/RemoveKeyword", ReplyAction="http://sms2.cdyne.com/Isms/RemoveKeywordResponse")]
        System.Threading.Tasks.Task<SMSKeywordResponse> RemoveKeywordAsync(SMSKeywordRequest KeywordRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetPostbackSettingsForPhoneNumber", ReplyAction="http://sms2.cdyne.com/Isms/GetPostbackSettingsForPhoneNumberResponse")]
        PostbackSettingsResponse[] GetPostbackSettingsForPhoneNumber(System.Guid LicenseKey, string PhoneNumber, string Country);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetPostbackSettingsForPhoneNumber", ReplyAction="http://sms2.cdyne.com/Isms/GetPostbackSettingsForPhoneNumberResponse")]
        System.Threading.Tasks.Task<PostbackSettingsResponse[]> GetPostbackSettingsForPhoneNumberAsync(System.Guid LicenseKey, string PhoneNumber, string Country);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetPostbackSettingsForLicenseKey", ReplyAction="http://sms2.cdyne.com/Isms/GetPostbackSettingsForLicenseKeyResponse")]
        PostbackSettingsResponse[] GetPostbackSettingsForLicenseKey(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/GetPostbackSettingsForLicenseKey", ReplyAction="http://sms2.cdyne.com/Isms/GetPostbackSettingsForLicenseKeyResponse")]
        System.Threading.Tasks.Task<PostbackSettingsResponse[]> GetPostbackSettingsForLicenseKeyAsync(System.Guid LicenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SetPostbackEnabledForPhoneNumber", ReplyAction="http://sms2.cdyne.com/Isms/SetPostbackEnabledForPhoneNumberResponse")]
        SMSPostbackReturnCode SetPostbackEnabledForPhoneNumber(System.Guid LicenseKey, string PhoneNumber, string Country, SMSPostbackType PostbackType, bool Enabled);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SetPostbackEnabledForPhoneNumber", ReplyAction="http://sms2.cdyne.com/Isms/SetPostbackEnabledForPhoneNumberResponse")]
        System.Threading.Tasks.Task<SMSPostbackReturnCode> SetPostbackEnabledForPhoneNumberAsync(System.Guid LicenseKey, string PhoneNumber, string Country, SMSPostbackType PostbackType, bool Enabled);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SetPostbackUrlForPhoneNumber", ReplyAction="http://sms2.cdyne.com/Isms/SetPostbackUrlForPhoneNumberResponse")]
        SMSPostbackReturnCode SetPostbackUrlForPhoneNumber(System.Guid LicenseKey, string PhoneNumber, string Country, SMSPostbackType PostbackType, string Url);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SetPostbackUrlForPhoneNumber", ReplyAction="http://sms2.cdyne.com/Isms/SetPostbackUrlForPhoneNumberResponse")]
        System.Threading.Tasks.Task<SMSPostbackReturnCode> SetPostbackUrlForPhoneNumberAsync(System.Guid LicenseKey, string PhoneNumber, string Country, SMSPostbackType PostbackType, string Url);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SetPostbackEnabledForLicenseKey", ReplyAction="http://sms2.cdyne.com/Isms/SetPostbackEnabledForLicenseKeyResponse")]
        SMSPostbackReturnCode SetPostbackEnabledForLicenseKey(System.Guid LicenseKey, SMSPostbackType PostbackType, bool Enabled);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SetPostbackEnabledForLicenseKey", ReplyAction="http://sms2.cdyne.com/Isms/SetPostbackEnabledForLicenseKeyResponse")]
        System.Threading.Tasks.Task<SMSPostbackReturnCode> SetPostbackEnabledForLicenseKeyAsync(System.Guid LicenseKey, SMSPostbackType PostbackType, bool Enabled);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SetPostbackUrlForLicenseKey", ReplyAction="http://sms2.cdyne.com/Isms/SetPostbackUrlForLicenseKeyResponse")]
        SMSPostbackReturnCode SetPostbackUrlForLicenseKey(System.Guid LicenseKey, SMSPostbackType PostbackType, string Url);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://sms2.cdyne.com/Isms/SetPostbackUrlForLicenseKey", ReplyAction="http://sms2.cdyne.com/Isms/SetPostbackUrlForLicenseKeyResponse")]
        System.Threading.Tasks.Task<SMSPostbackReturnCode> SetPostbackUrlForLicenseKeyAsync(System.Guid LicenseKey, SMSPostbackType PostbackType, string Url);
    }
}

#pragma warning restore 1591
