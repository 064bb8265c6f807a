/*
 * Builds an SMS action's settings from a binary record: a version byte that must be 1, then the
 * gateway URL, user name, password, API id, SMS type byte, message and phone numbers. The reads
 * follow a fixed order, so each one starts where the last ended, and moving one shifts every later
 * field.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ServerManagerLibrary;

namespace ServerManager.Lib.Actions.Sms
{
    /// <summary>
    /// Sends a text message to phone numbers through an SMS gateway.
    /// </summary>
    public class SmsCfg : BaseActionCfg
    {
        private const byte VERSION_1 = 1;

        public string Url;
        public string UserName;
        public string Pswd;
        public string ApiId;
        public SmsTypes SmsType;
        public string Message;
        public List<string> PhoneNumbers = new List<string>();

        public SmsCfg(BinaryReader br)
            : base()
        {
            byte version = br.ReadByte();
            if ((version > VERSION_1) || (version == 0)) throw new Exception("SmsCfg: Invalid version");

            Url = br.ReadString();
            UserName = br.ReadString();
            // The password is stored encoded.
            Pswd = CryptographyHelper.LegacyDecrypt(br.ReadString());
            ApiId = br.ReadString();
            SmsType = (SmsTypes)br.ReadByte();
            Message = br.ReadString();

            // The count is one byte, so at most 255 numbers are read; a count of 0 leaves
            // PhoneNumbers empty, and repeated numbers are kept.
            byte count = br.ReadByte();
            for (byte n = 0; n < count; n++)
                PhoneNumbers.Add(br.ReadString());
        }

        /// <summary>
        /// Type of action config.
        /// </summary>
        public override ActionTypes Type
        {
            get { return ActionTypes.SMS; }
        }
    }
}
