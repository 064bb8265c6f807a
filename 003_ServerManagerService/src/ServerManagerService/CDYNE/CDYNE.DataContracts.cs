#pragma warning disable 1591

namespace ServerManagerService.CDYNE {

    // The data contracts the Isms service contract in CDYNE.cs names. Nothing in the service calls
    // Isms (the SMS action uses the gateway's HTTP call), so they carry no members.

    [System.Runtime.Serialization.DataContractAttribute(Name="SMSResponse", Namespace="http://sms2.cdyne.com")]
    public partial class SMSResponse { }

    [System.Runtime.Serialization.DataContractAttribute(Name="SMSAdvancedRequest", Namespace="http://sms2.cdyne.com")]
    public partial class SMSAdvancedRequest { }

    [System.Runtime.Serialization.DataContractAttribute(Name="SMSIncomingMessage", Namespace="http://sms2.cdyne.com")]
    public partial class SMSIncomingMessage { }

    [System.Runtime.Serialization.DataContractAttribute(Name="SMSKeywordRequest", Namespace="http://sms2.cdyne.com")]
    public partial class SMSKeywordRequest { }

    [System.Runtime.Serialization.DataContractAttribute(Name="SMSKeywordResponse", Namespace="http://sms2.cdyne.com")]
    public partial class SMSKeywordResponse { }

    [System.Runtime.Serialization.DataContractAttribute(Name="PostbackSettingsResponse", Namespace="http://sms2.cdyne.com")]
    public partial class PostbackSettingsResponse { }
}

#pragma warning restore 1591
