using System;
using System.Security.Cryptography;
using System.Text;

namespace ServerManagerService.Hash
{
    /// <summary>
    /// The hash functions of the hash-chained log tables: algorithm 1 is SHA-1, algorithm 2
    /// SHA-256 (the one new rows get). Hashes are written as upper-case hex text.
    /// </summary>
    public static class ClsCryptography
    {
        public const int SHA1 = 1;
        public const int SHA256 = 2;

        private static readonly object sync = new object();
        private static HashAlgorithm sha1;
        private static HashAlgorithm sha256;

        /// <summary>
        /// Creates the hash functions once (the log repository object does it when it starts).
        /// </summary>
        public static void SetKeyes()
        {
            lock (sync)
            {
                if (sha1 == null)
                    sha1 = System.Security.Cryptography.SHA1.Create();
                if (sha256 == null)
                    sha256 = System.Security.Cryptography.SHA256.Create();
            }
        }

        /// <summary>
        /// The hash of the UTF-8 text with the algorithm, as hex.
        /// </summary>
        public static string ComputeHash(string text, int algorithm)
        {
            SetKeyes();
            byte[] hash;
            lock (sync)
            {
                var function = algorithm == SHA1 ? sha1 : sha256;
                hash = function.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
            }
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// The algorithm a stored hash was made with, from its length.
        /// </summary>
        public static int GetAlgorithm(string hash)
        {
            return hash != null && hash.Length == 40 ? SHA1 : SHA256;
        }
    }
}
