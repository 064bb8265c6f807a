using System;

namespace ServerManager
{
    /// <summary>The SSH console's reading of the shell's output and masking of what it must not show.</summary>
    public static class SshStringExtensions
    {
        /// <summary>The output ends with a prompt for a password or a key's passphrase (its last line ends with ':').</summary>
        public static bool IsSshPasswordResponse(this string output)
        {
            var line = output.TrimEnd();
            line = line.Substring(line.LastIndexOf('\n') + 1);
            return line.EndsWith(":")
                && (line.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("passphrase", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>An asterisk for each character.</summary>
        public static string ToAsterisk(this string s)
        {
            return new string('*', s.Length);
        }
    }
}
