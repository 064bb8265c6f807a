/*
 * Maps a WPF key to the character it types, for letter and digit keys only.
 */
using System.Windows.Input;

namespace ServerManager
{
    public static class KeyExtensions
    {
        /// <summary>The letter or digit a key types ('\0' for other keys).</summary>
        public static char GetCharFromKey(this Key key)
        {
            // Relies on each key range being consecutive in Key; letters come back lower case,
            // e.g. Key.C gives 'c'.
            if (key >= Key.A && key <= Key.Z)
                return (char)('a' + (key - Key.A));
            if (key >= Key.D0 && key <= Key.D9)
                return (char)('0' + (key - Key.D0));
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return (char)('0' + (key - Key.NumPad0));
            return '\0';
        }
    }
}
