using System.Net;
using System.Text.RegularExpressions;

namespace System
{
    public static class HtmlStringExtensions
    {
        /// <summary>
        /// The text for an HTML page: with encodeTags, markup characters are escaped (text stays
        /// text); without it, markup in the text is kept. Line breaks become &lt;br&gt;.
        /// </summary>
        public static string ToHtml(this string s, bool encodeTags = true)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            if (encodeTags)
                s = WebUtility.HtmlEncode(s);
            return s.Replace("\r\n", "<br>").Replace("\n", "<br>").Replace("\r", "<br>");
        }

        private static readonly Regex UrlRegex = new Regex(@"\b(https?|ftp|file)://[^\s<>""]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>The text for an HTML page (tags escaped), with its URLs made links.</summary>
        public static string ToHtmlLink(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            return UrlRegex.Replace(WebUtility.HtmlEncode(s), m => "<a href=\"" + m.Value + "\">" + m.Value + "</a>");
        }
    }
}
