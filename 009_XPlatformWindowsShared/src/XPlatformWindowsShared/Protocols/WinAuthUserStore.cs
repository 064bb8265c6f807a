using System;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;

namespace XPlatformWindowsShared.Protocols
{
    /// <summary>
    /// The accounts the sign-in protocol accepts, kept in an XML file of this machine:
    /// &lt;users&gt;
    ///   &lt;user name="alice" domain="" salt="..." hash="..."&gt;&lt;role&gt;Administrators&lt;/role&gt;&lt;/user&gt;
    ///   &lt;user name="anonymous"/&gt;
    /// &lt;/users&gt;
    /// The password is kept as a salted PBKDF2 (SHA-256) hash. An account without a hash signs in with its name
    /// only (no password), and only that way. Names and domains compare without regard to case.
    /// </summary>
    public static class WinAuthUserStore
    {
        private const int ITERATIONS = 10000;

        private const int HASH_SIZE = 32;

        /// <summary>
        /// True when the file has the account and the password fits it (null password: the account has none).
        /// userName is "domain\user" where the account has a domain.
        /// </summary>
        public static bool Verify(string fileName, string user, string domain, string password, out string userName, out string[] roles)
        {
            userName = null;
            roles = new string[0];

            XmlElement entry = Find(Load(fileName), user, domain);
            if (entry == null)
            {
                return false;
            }

            string hash = entry.GetAttribute("hash");
            if (string.IsNullOrEmpty(hash) != (password == null))
            {
                return false;
            }
            if (password != null && !FixedTimeEquals(Convert.FromBase64String(hash), Hash(password, Convert.FromBase64String(entry.GetAttribute("salt")))))
            {
                return false;
            }

            string entryDomain = entry.GetAttribute("domain");
            userName = string.IsNullOrEmpty(entryDomain) ? entry.GetAttribute("name") : entryDomain + "\\" + entry.GetAttribute("name");
            roles = entry.SelectNodes("role").Cast<XmlNode>().Select(n => n.InnerText.Trim()).ToArray();
            return true;
        }

        /// <summary>Adds or replaces an account (a null password: an account that signs in without one).</summary>
        public static void SetUser(string fileName, string user, string domain, string password, params string[] roles)
        {
            XmlDocument doc = Load(fileName);
            XmlElement entry = Find(doc, user, domain);
            if (entry != null)
            {
                entry.ParentNode.RemoveChild(entry);
            }

            entry = doc.CreateElement("user");
            entry.SetAttribute("name", user);
            entry.SetAttribute("domain", domain ?? string.Empty);
            if (password != null)
            {
                byte[] salt = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(salt);
                }
                entry.SetAttribute("salt", Convert.ToBase64String(salt));
                entry.SetAttribute("hash", Convert.ToBase64String(Hash(password, salt)));
            }
            foreach (string role in roles ?? new string[0])
            {
                entry.AppendChild(doc.CreateElement("role")).InnerText = role;
            }
            doc.DocumentElement.AppendChild(entry);

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fileName)));
            doc.Save(fileName);
        }

        private static XmlDocument Load(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            if (System.IO.File.Exists(fileName))
            {
                doc.Load(fileName);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("users"));
            }
            return doc;
        }

        private static XmlElement Find(XmlDocument doc, string user, string domain)
        {
            return doc.DocumentElement.SelectNodes("user").Cast<XmlElement>().FirstOrDefault(e =>
                string.Equals(e.GetAttribute("name"), user, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.GetAttribute("domain"), domain ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        private static byte[] Hash(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, ITERATIONS, HashAlgorithmName.SHA256))
            {
                return pbkdf2.GetBytes(HASH_SIZE);
            }
        }

        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            int difference = a.Length ^ b.Length;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                difference |= a[i] ^ b[i];
            }
            return difference == 0;
        }
    }
}
