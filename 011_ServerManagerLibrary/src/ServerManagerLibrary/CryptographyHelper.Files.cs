using System;
using System.IO;
using System.Security.Cryptography;

namespace ServerManagerLibrary
{
    public static partial class CryptographyHelper
    {
        /// <summary>
        /// Decrypts a password-protected file (.cbx2) into the folder and returns the new file's
        /// name (the file's name without its extension). The file holds what Encrypt holds for
        /// text: salt, IV and the AES-CBC cipher, with the key made from the password. A wrong
        /// password throws CryptographicException.
        /// </summary>
        public static string Decrypt(string fileName, string directoryName, string pswd)
        {
            var all = File.ReadAllBytes(fileName);
            if (all.Length < SALT_SIZE + IV_SIZE + 16)
                throw new CryptographicException("The file is not encrypted.");
            var salt = new byte[SALT_SIZE];
            var iv = new byte[IV_SIZE];
            Buffer.BlockCopy(all, 0, salt, 0, SALT_SIZE);
            Buffer.BlockCopy(all, SALT_SIZE, iv, 0, IV_SIZE);
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var kdf = new Rfc2898DeriveBytes(pswd ?? "", salt, ITERATIONS))
                    aes.Key = kdf.GetBytes(KEY_SIZE);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(all, SALT_SIZE + IV_SIZE, all.Length - SALT_SIZE - IV_SIZE);
                    Directory.CreateDirectory(directoryName);
                    var outputFileName = Path.Combine(directoryName, Path.GetFileNameWithoutExtension(fileName));
                    File.WriteAllBytes(outputFileName, plain);
                    return outputFileName;
                }
            }
        }

        /// <summary>
        /// Encrypts the file with the password into "name.cbx2" beside it (the format Decrypt
        /// reads: salt, IV and the AES-CBC cipher) and returns the new file's name; the file
        /// itself is left as it is.
        /// </summary>
        public static string Encrypt(string fileName, string pswd)
        {
            var salt = new byte[SALT_SIZE];
            var iv = new byte[IV_SIZE];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var kdf = new Rfc2898DeriveBytes(pswd ?? "", salt, ITERATIONS))
                    aes.Key = kdf.GetBytes(KEY_SIZE);
                aes.IV = iv;
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = File.ReadAllBytes(fileName);
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    var outputFileName = fileName + ".cbx2";
                    using (var fs = File.Create(outputFileName))
                    {
                        fs.Write(salt, 0, salt.Length);
                        fs.Write(iv, 0, iv.Length);
                        fs.Write(cipher, 0, cipher.Length);
                    }
                    return outputFileName;
                }
            }
        }

        /// <summary>The older encrypted files (.cbx): their format is not known here, so this throws.</summary>
        public static string LegacyDecrypt(string fileName, string directoryName, string pswd)
        {
            throw new NotSupportedException(Resources.SELECT_FILENAME_FORMAT_NOT_SUPPORTED.AppendKvp(Resources.FILE, fileName));
        }
    }
}
