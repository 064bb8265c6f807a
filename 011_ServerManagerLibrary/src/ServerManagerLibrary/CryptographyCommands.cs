using System;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The hooks the models use to protect the passwords they store. Each program sets them at
    /// start (service, agent, CLI and console to CryptographyHelper); until then they call
    /// CryptographyHelper directly.
    /// </summary>
    public static class CryptographyCommands
    {
        public static Func<object, string> Encrypt = value => CryptographyHelper.Encrypt(value as string);

        public static Func<object, string> Decrypt = value => CryptographyHelper.Decrypt(value as string);

        public static Func<object, string> LegacyDecrypt = value => CryptographyHelper.LegacyDecrypt(value as string);
    }
}
