// Stand-in for EVO HTML to PDF Converter (EvoPdf), which no registry here serves. Only what the
// service's Pdf export calls: PdfConverter with LicenseKey, NavigationTimeout and
// SavePdfFromHtmlFileToFile. It does not render HTML: it writes a plain PDF (Courier, A4) of the
// HTML's text, one line per paragraph, table row or line break, table cells separated by " | ".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EvoPdf.HtmlToPdf
{
    public class PdfConverter
    {
        private const int LINE_WIDTH = 110;
        private const int LINES_PER_PAGE = 72;

        /// <summary>Not used by the stand-in.</summary>
        public string LicenseKey { get; set; }
        /// <summary>Seconds the converter may take; not used by the stand-in.</summary>
        public int NavigationTimeout { get; set; }

        public void SavePdfFromHtmlFileToFile(string htmlFile, string pdfFile)
        {
            // The real converter loads the file as a web page and fetches the images, style sheets
            // and scripts it links to, while this stub reads only the file's own text, so nothing
            // linked from it reaches the PDF.
            var lines = HtmlToLines(File.ReadAllText(htmlFile));
            File.WriteAllBytes(pdfFile, WritePdf(lines));
        }

        /// <summary>The text of the HTML, as lines no longer than LINE_WIDTH.</summary>
        public static List<string> HtmlToLines(string html)
        {
            // The real converter runs a page's JavaScript and applies its CSS, while here script,
            // style and head elements are dropped with all their content, so text a script would
            // write never appears.
            var text = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1\s*>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|h[1-6]|li|table|caption)\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]\s*>", " | ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]+>", string.Empty);
            text = WebUtility.HtmlDecode(text);
            var lines = new List<string>();
            foreach (var raw in text.Replace("\r", string.Empty).Split('\n'))
            {
                var line = Regex.Replace(raw, @"[ \t]+", " ").Trim().TrimEnd('|').TrimEnd();
                if (line.Length == 0)
                {
                    if (lines.Count > 0 && lines[lines.Count - 1].Length > 0)
                        lines.Add(string.Empty);
                    continue;
                }
                while (line.Length > LINE_WIDTH)
                {
                    lines.Add(line.Substring(0, LINE_WIDTH));
                    line = line.Substring(LINE_WIDTH);
                }
                lines.Add(line);
            }
            return lines;
        }

        private static string Escape(string line)
        {
            var sb = new StringBuilder();
            foreach (var c in line)
            {
                if (c == '\\' || c == '(' || c == ')') sb.Append('\\').Append(c);
                else if (c < 32 || c > 255) sb.Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A PDF 1.4 file: catalog, pages, a Courier font, and one content stream per page.</summary>
        public static byte[] WritePdf(IList<string> lines)
        {
            var latin1 = Encoding.GetEncoding(28591);
            var pages = new List<List<string>>();
            for (var i = 0; i < Math.Max(1, lines.Count); i += LINES_PER_PAGE)
            {
                var page = new List<string>();
                for (var j = i; j < Math.Min(lines.Count, i + LINES_PER_PAGE); j++) page.Add(lines[j]);
                pages.Add(page);
            }

            var objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            var kids = new StringBuilder();
            for (var p = 0; p < pages.Count; p++) kids.Append(4 + p * 2).Append(" 0 R ");
            objects.Add("<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + pages.Count + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
            for (var p = 0; p < pages.Count; p++)
            {
                var content = new StringBuilder("BT /F1 8 Tf 10 TL 36 806 Td\n");
                foreach (var line in pages[p]) content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                content.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + p * 2) + " 0 R >>");
                objects.Add("<< /Length " + latin1.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream");
            }

            using (var ms = new MemoryStream())
            {
                void Write(string s) { var b = latin1.GetBytes(s); ms.Write(b, 0, b.Length); }
                Write("%PDF-1.4\n");
                var offsets = new List<long>();
                for (var i = 0; i < objects.Count; i++)
                {
                    offsets.Add(ms.Position);
                    Write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                var xref = ms.Position;
                Write("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (var offset in offsets) Write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                Write("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                return ms.ToArray();
            }
        }
    }
}
