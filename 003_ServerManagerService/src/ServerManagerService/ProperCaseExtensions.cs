/*
 * Turns identifier-style names into capitalised, space-separated words for display.
 */
using System.Text;

namespace ServerManagerService
{
    public static class ProperCaseExtensions
    {
        /// <summary>
        /// A property name as words: "WorkingSetSize" becomes "Working Set Size", "PROCESS_ID"
        /// becomes "Process Id".
        /// </summary>
        public static string ToProperCase(this string value)
        {
            if (string.IsNullOrEmpty(value)) { return value; }
            var sb = new StringBuilder(value.Length + 8);
            var words = value.Replace('_', ' ').Split(' ');
            foreach (var word in words)
            {
                if (word.Length == 0) { continue; }
                // An all-capital word keeps only its first capital: "PROCESS" becomes "Process".
                // Mixed-case words stay as they are, so their capitals can mark word breaks.
                var w = word.ToUpperInvariant() == word ? word.Substring(0, 1) + word.Substring(1).ToLowerInvariant() : word;
                for (int i = 0; i < w.Length; i++)
                {
                    if (i == 0)
                    {
                        if (sb.Length > 0) { sb.Append(' '); }
                        sb.Append(char.ToUpperInvariant(w[i]));
                    }
                    else
                    {
                        // A space goes before a capital that follows a non-capital:
                        // "WorkingSetSize" gives "Working Set Size". A capital run such as
                        // "IPAddress" stays whole, because each capital follows a capital.
                        if (char.IsUpper(w[i]) && !char.IsUpper(w[i - 1])) { sb.Append(' '); }
                        sb.Append(w[i]);
                    }
                }
            }
            return sb.ToString();
        }
    }
}
