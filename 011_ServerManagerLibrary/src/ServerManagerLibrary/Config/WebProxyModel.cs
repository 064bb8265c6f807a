using System;
using System.IO;
using System.Net;
using XPlatformShared;

namespace ServerManagerLibrary.Config
{
    /// <summary>
    /// The proxy the programs reach the web through (update checks, downloads): none, or an
    /// address with an optional sign-in. Set applies it to the process.
    /// </summary>
    [Serializable]
    public class WebProxyModel : BaseModel
    {
        private bool enabled;
        private string address;
        private string user;
        private string pswd;

        public WebProxyModel() { }
        public WebProxyModel(BinaryReader br) : base(br) { }

        public bool Enabled { get => enabled; set => Set(ref enabled, value); }

        /// <summary>The proxy's URI, e.g. "http://proxy:8080".</summary>
        public string Address { get => address; set => Set(ref address, value); }

        public string User { get => user; set => Set(ref user, value); }

        public string Pswd { get => pswd; set => Set(ref pswd, value); }

        /// <summary>Copies the values; IsDirty tells whether any of them changed.</summary>
        public void Copy(WebProxyModel model)
        {
            Enabled = model.Enabled;
            Address = model.Address;
            User = model.User;
            Pswd = model.Pswd;
        }

        /// <summary>Makes the proxy the process's default for web requests (or none).</summary>
        public void Set(object sender, IBaseLogger logger, bool throwOnError)
        {
            try
            {
                if (!Enabled || string.IsNullOrEmpty(Address))
                {
                    WebRequest.DefaultWebProxy = null;
                    return;
                }
                var proxy = new WebProxy(new Uri(Address), true);
                if (!string.IsNullOrEmpty(User))
                    proxy.Credentials = new NetworkCredential(User, Pswd);
                WebRequest.DefaultWebProxy = proxy;
            }
            catch (Exception ex)
            {
                logger?.Log(Level.Error, ex.Message);
                if (throwOnError)
                    throw;
            }
        }

        public override void SerializeIn(BinaryReader br)
        {
            base.SerializeIn(br);
            enabled = br.ReadBoolean();
            address = br.ReadString();
            user = br.ReadString();
            pswd = CryptographyCommands.Decrypt(br.ReadString());
        }

        public override void SerializeOut(BinaryWriter bw)
        {
            base.SerializeOut(bw);
            bw.Write(enabled);
            bw.WriteString(address);
            bw.WriteString(user);
            bw.WriteString(CryptographyCommands.Encrypt(pswd));
        }
    }
}
