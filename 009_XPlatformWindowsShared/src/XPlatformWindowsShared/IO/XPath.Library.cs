using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace XPlatformWindowsShared.IO
{
    public static partial class XPath
    {
        /// <summary>
        /// One case-insensitive expression that matches a whole file name against any of the
        /// masks, where * stands for any run of characters and ? for one character
        /// ("*.log", "app?.txt"); null for no masks.
        /// </summary>
        public static Regex CreateRegEx(List<string> masks)
        {
            if (masks == null || masks.Count == 0)
            {
                return null;
            }
            var patterns = masks.Select(m => "^" + Regex.Escape(m).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
            return new Regex(string.Join("|", patterns), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        /// <summary>The expression of one mask; null for none.</summary>
        public static Regex CreateRegEx(string mask)
        {
            return string.IsNullOrEmpty(mask) ? null : CreateRegEx(new List<string> { mask });
        }
    }
}
