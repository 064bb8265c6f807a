/*
 * Builds one GET request for the gateway from the action's model and the tag-replaced message. A
 * shared client sends it, and any non-success status is turned into an exception that carries the
 * status code and the response body.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using ServerManagerLibrary;
using XPlatformShared;
using XPlatformShared.Protocols.Roap;

namespace ServerManagerService
{
    /// <summary>
    /// Sends a text message through the SMS gateway's SimpleSMSsend call at the action's Url, with
    /// the phone number, the message ({TAGS} replaced) and the licence key.
    /// </summary>
    public class SmsActionService : BaseActionService
    {
        /// <summary>
        /// One client serves every instance, and each request is abandoned after 60 seconds.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public SmsActionService(Sender sender, ISenderLogger logger, BaseExecutable executable) : base(sender, logger, executable) { }

        protected override async Task ExecuteAsync(ActionModel model, BaseModel typeModel, ActionData data)
        {
            var smsModel = TypeModel<SmsActionModel>(model);
            var message = data.ReplaceTags(smsModel.Message) ?? string.Empty;
            // Each value is percent-escaped, so a message such as "a&b" is sent as "a%26b" and
            // cannot split the query. A trailing slash on Url is dropped so the path gets no
            // double slash.
            var url = smsModel.Url.TrimEnd('/') + "/SimpleSMSsend?PhoneNumber=" + Uri.EscapeDataString(smsModel.PhoneNumber ?? string.Empty)
                + "&Message=" + Uri.EscapeDataString(message)
                + "&LicenseKey=" + Uri.EscapeDataString(smsModel.LicenseKey ?? string.Empty);
            using (var response = await client.GetAsync(url))
            {
                // The body is read before the status check so that it can be put into the error.
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new Exception(Resources.ERROR.AppendKvp(Resources.STATE, (int)response.StatusCode).AppendKvp(Resources.MESSAGE, body));
                Log(Level.Debug, body);
            }
        }
    }
}
