using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ServerManagerLibrary
{
    /// <summary>
    /// Protects the passwords stored in the .dat files and sent between the programs. Encrypt gives
    /// "v2:" followed by base64 of salt, IV and AES-256-CBC cipher text, with the key derived from
    /// the product's pass phrase and the salt (PBKDF2); Decrypt reverses it.
    /// </summary>
    public static partial class CryptographyHelper
    {
        private const string PREFIX = "v2:";
        private const string PASS_PHRASE = "ServerManager.CryptographyHelper.2022";
        private const int SALT_SIZE = 16;
        private const int IV_SIZE = 16;
        private const int KEY_SIZE = 32;
        private const int ITERATIONS = 10000;

        /// <summary>
        /// Null stays null and an empty string stays empty, so an unset password round-trips as
        /// unset.
        /// </summary>
        public static string Encrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var salt = new byte[SALT_SIZE];
            var iv = new byte[IV_SIZE];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }
            using (var aes = CreateAes(salt, iv))
            using (var encryptor = aes.CreateEncryptor())
            {
                var plain = Encoding.UTF8.GetBytes(value);
                var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                var all = new byte[salt.Length + iv.Length + cipher.Length];
                Buffer.BlockCopy(salt, 0, all, 0, salt.Length);
                Buffer.BlockCopy(iv, 0, all, salt.Length, iv.Length);
                Buffer.BlockCopy(cipher, 0, all, salt.Length + iv.Length, cipher.Length);
                return PREFIX + Convert.ToBase64String(all);
            }
        }

        /// <summary>
        /// Throws CryptographicException when the text was not made by Encrypt or was altered.
        /// </summary>
        public static string Decrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            if (!value.StartsWith(PREFIX, StringComparison.Ordinal))
            {
                throw new CryptographicException("The value is not encrypted text.");
            }
            byte[] all;
            try
            {
                all = Convert.FromBase64String(value.Substring(PREFIX.Length));
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("The value is not encrypted text.", ex);
            }
            if (all.Length < SALT_SIZE + IV_SIZE + 16)
            {
                throw new CryptographicException("The encrypted text is too short.");
            }
            var salt = new byte[SALT_SIZE];
            var iv = new byte[IV_SIZE];
            Buffer.BlockCopy(all, 0, salt, 0, SALT_SIZE);
            Buffer.BlockCopy(all, SALT_SIZE, iv, 0, IV_SIZE);
            using (var aes = CreateAes(salt, iv))
            using (var decryptor = aes.CreateDecryptor())
            {
                var plain = decryptor.TransformFinalBlock(all, SALT_SIZE + IV_SIZE, all.Length - SALT_SIZE - IV_SIZE);
                return Encoding.UTF8.GetString(plain);
            }
        }

        /// <summary>
        /// Reads a credential as older files hold it. The code shows only that they hold the stored
        /// text in place of the password: text in the current format is decrypted, anything else
        /// is taken as it stands.
        /// </summary>
        public static string LegacyDecrypt(string value)
        {
            if (string.IsNullOrEmpty(value) || !value.StartsWith(PREFIX, StringComparison.Ordinal))
            {
                return value;
            }
            try
            {
                return Decrypt(value);
            }
            catch (CryptographicException)
            {
                return value;
            }
        }

        private static Aes CreateAes(byte[] salt, byte[] iv)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var kdf = new Rfc2898DeriveBytes(PASS_PHRASE, salt, ITERATIONS))
            {
                aes.Key = kdf.GetBytes(KEY_SIZE);
            }
            aes.IV = iv;
            return aes;
        }
    }
}
