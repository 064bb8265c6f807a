using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ServerManagerService
{
    /// <summary>
    /// Fills a text's {TAGS} from action data: first the tags the action data knows, then any
    /// {KEY} left whose name matches a metadata key (upper case, spaces as underscores, e.g.
    /// "Host name" for {HOST_NAME}).
    /// </summary>
    public class TextMessageParser
    {
        private static readonly Regex TagRegex = new Regex(@"\{([A-Z0-9_]+)\}", RegexOptions.Compiled);
        private readonly string text;

        public TextMessageParser(string text)
        {
            this.text = text;
        }

        public string ReplaceTags(ActionData ad)
        {
            var buf = ad.ReplaceTags(text, true, false);
            if (buf == null || !TagRegex.IsMatch(buf))
                return buf;
            var values = new Dictionary<string, object>();
            var meta = ad.MetaData;
            if (meta != null)
            {
                foreach (var kvp in meta)
                    values[kvp.Key.ToUpperInvariant().Replace(' ', '_')] = kvp.Value;
            }
            return TagRegex.Replace(buf, m => values.TryGetValue(m.Groups[1].Value, out var value) ? value?.ToString() ?? string.Empty : m.Value);
        }
    }
}
