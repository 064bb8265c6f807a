using System.Collections.Generic;
using System;
using System.IO;
using ServerManagerLibrary;

namespace ServerManager.Lib.Actions.Email
{
	/// <summary>
	/// Summary description for EmailCfg.
	/// </summary>
	public class EmailCfg : BaseActionCfg
	{
		private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;
        private const byte VERSION_3 = 3;
        private const byte VERSION_4 = 4;

		#region Private Variable Members

		// Serialized
		private string subject;
        private EmailTypes emailType; // Changed from 'sendHtml' from Version 1 to Version 2
		private string htmlTemplate;
		private string textMessage;
        private FileTypes fileType;  // New from Version 1 to Version 2
        private bool unicode;       // New from Version 1 to Version 2
        private bool compress;      // New from Version 1 to Version 2
        private AddressOptions addressOptions;  // New from Version 2 to Version 3
        private bool attachFiles;   // New from Version 3 to Version 4

		#endregion

		#region Public Properties

		/// <summary>
		/// Fields arrive in a fixed order; later versions only append fields or change a field's
		/// encoding, and the version byte selects which layout is read.
		/// </summary>
		public EmailCfg(BinaryReader br) : base()
		{
			addresses = new List<string>();

			byte version = br.ReadByte();
            // Accepts versions 1 to 4 only.
            if ((version > VERSION_4) || (version == 0)) throw new Exception("EmailCfg: Invalid version");

			// Addresses
			byte count = br.ReadByte();
			for (byte n = 0; n < count; n++)
				addresses.Add(br.ReadString());

			// Subject
			subject = br.ReadString();

            // Version 1 stored a bool for HTML versus text; version 2 and later store an
            // EmailTypes byte in its place.
            if (version == VERSION_1)
            {
                bool sendHtml = br.ReadBoolean();
                emailType = sendHtml ? EmailTypes.Html : EmailTypes.Text;
            }
            else
                emailType = (EmailTypes)br.ReadByte();

			// HtmlTemplate
			htmlTemplate = br.ReadString();

			// Text Message
			textMessage = br.ReadString();

            // Versions before 2 lack these three fields, so fixed defaults are used to keep older
            // files loading.
            if (version > VERSION_1)
            {
                fileType = (FileTypes)br.ReadByte();
                unicode = br.ReadBoolean();
                compress = br.ReadBoolean();
            }
            else
            {
                fileType = FileTypes.IXXml;
                unicode = false;
                compress = false;
            }

            // Files older than version 3 default to AddressOptions.Or.
            if (version > VERSION_2)
                addressOptions = (AddressOptions)br.ReadByte();
            else
                addressOptions = AddressOptions.Or;

            // Before version 4 attachFiles keeps its default of false.
            if (version > VERSION_3)
                attachFiles = br.ReadBoolean();

		}
		
		/// <summary>
		/// Type of action config.
		/// </summary>
		public override ActionTypes Type
		{
			get { return ActionTypes.Email; }
		}

		/// <summary>
		/// Email subject string.
		/// </summary>
		public string Subject
		{
			get { return subject; }
		}
		
		/// <summary>
		/// Email type.
		/// </summary>
        public EmailTypes EmailType
		{
            get { return emailType; }
		}

		/// <summary>
		/// The email html template to use.
		/// </summary>
		public string HtmlTemplate
		{
            get { return htmlTemplate; }
		}

		/// <summary>
		/// Text based email message.
		/// </summary>
		public string TextMessage
		{
            get { return textMessage; }
		}

        public FileTypes FileType
        {
            get { return fileType; }
        }

        public bool Unicode
        {
            get { return unicode; }
        }

        public bool Compress
        {
            get { return compress; }
        }

        public bool AttachFiles
        {
            get { return attachFiles; }
        }

		/// <summary>
		/// Email addresses in a List.
		/// </summary>
		private List<string> addresses;
		public List<string> Addresses
		{
            get { return addresses; }
		}

        public AddressOptions AddressOptions
        {
            get { return addressOptions; }
        }

		#endregion

	}
}
