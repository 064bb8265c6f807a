// Stand-in for #SNMP (Lextm.SharpSnmpLib), which no registry here serves. This file: the SNMPv3
// user-based security model (RFC 3414, RFC 7860, RFC 3826): password-to-key, key localisation,
// HMAC authentication, DES-CBC and AES-CFB privacy (AES-192/256 keys extended as in the
// Blumenthal draft that net-snmp follows), users and the user registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Lextm.SharpSnmpLib.Messaging;

namespace Lextm.SharpSnmpLib.Security
{
    public interface IAuthenticationProvider
    {
        /// <summary>Number of bytes of the digest placed in the message (0: no authentication).</summary>
        int DigestLength { get; }
        byte[] PasswordToKey(byte[] password, byte[] engineId);
        /// <summary>
        /// The stub's ComputeHash takes the whole message and the engine ID and returns only the
        /// truncated HMAC bytes as a byte array. #SNMP instead computes the digest from the
        /// message's version, header, security parameters and scoped PDU, and returns an
        /// OctetString.
        /// </summary>
        byte[] ComputeHash(byte[] message, byte[] engineId);
    }

    public interface IPrivacyProvider
    {
        IAuthenticationProvider AuthenticationProvider { get; }
        /// <summary>Engines the user is known at (for the receiver side); may be null.</summary>
        IList<OctetString> EngineIds { get; set; }
        bool IsPrivate { get; }
        /// <summary>
        /// The stub's Encrypt works on raw bytes and hands the salt back through privacyParameters.
        /// #SNMP's Encrypt and Decrypt take and return ISnmpData, and the provider supplies the
        /// salt itself.
        /// </summary>
        byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters, out byte[] privacyParameters);
        byte[] Decrypt(byte[] encrypted, SecurityParameters parameters);
    }

    /// <summary>No authentication.</summary>
    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();
        private DefaultAuthenticationProvider() { }
        public int DigestLength => 0;
        public byte[] PasswordToKey(byte[] password, byte[] engineId) => new byte[0];
        public byte[] ComputeHash(byte[] message, byte[] engineId) => new byte[0];
    }

    /// <summary>HMAC authentication with a key made from a pass phrase and localised to the engine.</summary>
    public abstract class HashAuthenticationProvider : IAuthenticationProvider
    {
        private readonly byte[] phrase;
        private readonly Dictionary<string, byte[]> keys = new Dictionary<string, byte[]>();

        protected HashAuthenticationProvider(OctetString phrase)
        {
            this.phrase = phrase.GetRaw();
            if (this.phrase.Length < 8) throw new ArgumentException("the pass phrase has fewer than 8 characters", nameof(phrase));
        }

        public abstract int DigestLength { get; }
        protected abstract HashAlgorithm CreateHash();
        protected abstract HMAC CreateHmac(byte[] key);

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            using (var hash = CreateHash())
            {
                // Ku: the hash of the pass phrase repeated to one megabyte (RFC 3414 A.2).
                var buffer = new byte[64];
                var index = 0;
                for (var count = 0; count < 1048576; count += 64)
                {
                    for (var i = 0; i < 64; i++) buffer[i] = password[index++ % password.Length];
                    hash.TransformBlock(buffer, 0, 64, null, 0);
                }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                var ku = hash.Hash;
                // Kul = H(Ku || engineID || Ku).
                using (var local = CreateHash())
                    return local.ComputeHash(ku.Concat(engineId).Concat(ku).ToArray());
            }
        }

        internal byte[] LocalizedKey(byte[] engineId)
        {
            var id = BitConverter.ToString(engineId);
            lock (keys)
            {
                if (!keys.TryGetValue(id, out var key))
                {
                    key = PasswordToKey(phrase, engineId);
                    keys.Add(id, key);
                }
                return key;
            }
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            using (var hmac = CreateHmac(LocalizedKey(engineId)))
                return hmac.ComputeHash(message).Take(DigestLength).ToArray();
        }

        internal HashAlgorithm NewHash() => CreateHash();
    }

    public sealed class MD5AuthenticationProvider : HashAuthenticationProvider
    {
        public MD5AuthenticationProvider(OctetString phrase) : base(phrase) { }
        public override int DigestLength => 12;
        protected override HashAlgorithm CreateHash() => MD5.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACMD5(key);
    }

    public sealed class SHA1AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA1AuthenticationProvider(OctetString phrase) : base(phrase) { }
        public override int DigestLength => 12;
        protected override HashAlgorithm CreateHash() => SHA1.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA1(key);
    }

    public sealed class SHA256AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA256AuthenticationProvider(OctetString phrase) : base(phrase) { }
        public override int DigestLength => 24;
        protected override HashAlgorithm CreateHash() => SHA256.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA256(key);
    }

    public sealed class SHA384AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA384AuthenticationProvider(OctetString phrase) : base(phrase) { }
        public override int DigestLength => 32;
        protected override HashAlgorithm CreateHash() => SHA384.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA384(key);
    }

    public sealed class SHA512AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA512AuthenticationProvider(OctetString phrase) : base(phrase) { }
        public override int DigestLength => 48;
        protected override HashAlgorithm CreateHash() => SHA512.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA512(key);
    }

    /// <summary>No privacy: the scoped PDU travels in clear.</summary>
    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider auth) { AuthenticationProvider = auth ?? DefaultAuthenticationProvider.Instance; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public IList<OctetString> EngineIds { get; set; }
        public bool IsPrivate => false;
        public byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters, out byte[] privacyParameters) { privacyParameters = new byte[0]; return scopedPdu; }
        public byte[] Decrypt(byte[] encrypted, SecurityParameters parameters) => encrypted;
    }

    /// <summary>Privacy over a localised key; needs an authentication provider (RFC 3414 3.1.1).</summary>
    public abstract class BasePrivacyProvider : IPrivacyProvider
    {
        private static long salt = new Random().Next();
        private readonly HashAuthenticationProvider auth;
        private readonly byte[] phrase;

        protected BasePrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
        {
            this.auth = auth as HashAuthenticationProvider ?? throw new ArgumentException("privacy needs authentication", nameof(auth));
            this.phrase = phrase.GetRaw();
            if (this.phrase.Length < 8) throw new ArgumentException("the privacy phrase has fewer than 8 characters", nameof(phrase));
        }

        public IAuthenticationProvider AuthenticationProvider => auth;
        public IList<OctetString> EngineIds { get; set; }
        public bool IsPrivate => true;
        protected static long NextSalt() => System.Threading.Interlocked.Increment(ref salt);

        /// <summary>The privacy key: the pass phrase localised with the authentication hash, extended when it is too short.</summary>
        protected byte[] Key(byte[] engineId, int length)
        {
            var key = auth.PasswordToKey(phrase, engineId);
            using (var hash = auth.NewHash())
            {
                while (key.Length < length)
                    key = key.Concat(hash.ComputeHash(key)).ToArray();
            }
            return key;
        }

        public abstract byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters, out byte[] privacyParameters);
        public abstract byte[] Decrypt(byte[] encrypted, SecurityParameters parameters);

        protected static byte[] Int32Bytes(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }

    /// <summary>CBC-DES (RFC 3414 8).</summary>
    public sealed class BouncyCastleDESPrivacyProvider : BasePrivacyProvider
    {
        public BouncyCastleDESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }

        private void KeyAndIv(SecurityParameters p, byte[] salt, out byte[] key, out byte[] iv)
        {
            var k = Key(p.EngineId.GetRaw(), 16);
            key = k.Take(8).ToArray();
            iv = new byte[8];
            for (var i = 0; i < 8; i++) iv[i] = (byte)(k[8 + i] ^ salt[i]);
        }

        public override byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters, out byte[] privacyParameters)
        {
            var salt = Int32Bytes(parameters.EngineBoots.ToInt32()).Concat(Int32Bytes((int)NextSalt())).ToArray();
            KeyAndIv(parameters, salt, out var key, out var iv);
            var padded = new byte[(scopedPdu.Length + 7) / 8 * 8];
            Array.Copy(scopedPdu, padded, scopedPdu.Length);
            using (var des = DES.Create())
            {
                des.Mode = CipherMode.CBC;
                des.Padding = PaddingMode.None;
                using (var t = des.CreateEncryptor(key, iv))
                {
                    privacyParameters = salt;
                    return t.TransformFinalBlock(padded, 0, padded.Length);
                }
            }
        }

        public override byte[] Decrypt(byte[] encrypted, SecurityParameters parameters)
        {
            if (encrypted.Length % 8 != 0) throw new SnmpException("DES cipher text is not a multiple of 8 bytes");
            KeyAndIv(parameters, parameters.PrivacyParameters.GetRaw(), out var key, out var iv);
            using (var des = DES.Create())
            {
                des.Mode = CipherMode.CBC;
                des.Padding = PaddingMode.None;
                using (var t = des.CreateDecryptor(key, iv))
                    return t.TransformFinalBlock(encrypted, 0, encrypted.Length);
            }
        }
    }

    /// <summary>CFB128-AES (RFC 3826); the key length picks AES-128, -192 or -256.</summary>
    public class BouncyCastleAESPrivacyProvider : BasePrivacyProvider
    {
        private readonly int keyBytes;

        public BouncyCastleAESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : this(phrase, auth, 16) { }
        protected BouncyCastleAESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth, int keyBytes) : base(phrase, auth) { this.keyBytes = keyBytes; }

        private byte[] Transform(byte[] input, SecurityParameters p, byte[] salt, bool encrypt)
        {
            var key = Key(p.EngineId.GetRaw(), keyBytes).Take(keyBytes).ToArray();
            var iv = Int32Bytes(p.EngineBoots.ToInt32()).Concat(Int32Bytes(p.EngineTime.ToInt32())).Concat(salt).ToArray();
            var output = new byte[input.Length];
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (var ecb = aes.CreateEncryptor(key, null))
                {
                    var register = iv;
                    var stream = new byte[16];
                    for (var offset = 0; offset < input.Length; offset += 16)
                    {
                        ecb.TransformBlock(register, 0, 16, stream, 0);
                        var n = Math.Min(16, input.Length - offset);
                        for (var i = 0; i < n; i++) output[offset + i] = (byte)(input[offset + i] ^ stream[i]);
                        register = (encrypt ? output : input).Skip(offset).Take(16).ToArray();
                    }
                }
            }
            return output;
        }

        public override byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters, out byte[] privacyParameters)
        {
            var s = NextSalt();
            privacyParameters = Int32Bytes((int)(s >> 32)).Concat(Int32Bytes((int)s)).ToArray();
            return Transform(scopedPdu, parameters, privacyParameters, true);
        }

        public override byte[] Decrypt(byte[] encrypted, SecurityParameters parameters)
            => Transform(encrypted, parameters, parameters.PrivacyParameters.GetRaw(), false);
    }

    public sealed class BouncyCastleAES192PrivacyProvider : BouncyCastleAESPrivacyProvider
    {
        public BouncyCastleAES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth, 24) { }
    }

    public sealed class BouncyCastleAES256PrivacyProvider : BouncyCastleAESPrivacyProvider
    {
        public BouncyCastleAES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth, 32) { }
    }

    public sealed class User
    {
        public User(OctetString name, IPrivacyProvider privacy)
        {
            Name = name;
            Privacy = privacy;
        }

        public OctetString Name { get; }
        public IPrivacyProvider Privacy { get; }
    }

    /// <summary>The v3 users a listener knows, by name.</summary>
    public sealed class UserRegistry
    {
        private readonly List<User> users = new List<User>();

        public int Count { get { lock (users) return users.Count; } }

        public void Add(User user)
        {
            lock (users)
            {
                users.RemoveAll(u => u.Name == user.Name);
                users.Add(user);
            }
        }

        public void Add(OctetString name, IPrivacyProvider privacy) => Add(new User(name, privacy));

        public IPrivacyProvider Find(OctetString name)
        {
            lock (users) return users.FirstOrDefault(u => u.Name == name)?.Privacy;
        }

        public IList<User> GetUsers()
        {
            lock (users) return users.ToList();
        }

        public void Clear()
        {
            lock (users) users.Clear();
        }
    }
}
