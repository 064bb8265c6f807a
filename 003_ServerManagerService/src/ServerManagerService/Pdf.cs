/*
 * Produces a PDF in two stages: it runs the HTML exporter into a file inside a fresh temporary
 * folder, converts that HTML file into the target PDF, then deletes the folder.
 */
using EvoPdf.HtmlToPdf;
using ServerManagerLibrary;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.IO;
using XPlatformWindowsShared.IO;

namespace ServerManagerService
{
    public class Pdf : BaseExport
    {
        private string tempPath;
        private const string LICENSE_KEY = "YOUR_EVOPDF_LICENSE_KEY";

        public Pdf(string fileName, ISenderLogger logger) : base(fileName, logger)
        {
        }

        public override void Export(SaveOptions saveOptions, bool isMetaDataEnabled, ActionData ad)
        {
            Html htmlEngine = CreateHtml();
            htmlEngine.Export(saveOptions, isMetaDataEnabled, ad);
            ConvertHtmlToPdf(htmlEngine);
        }

        private Html CreateHtml()
        {
            // Kept in a field so ConvertHtmlToPdf deletes the same folder, which means CreateHtml
            // must run first.
            tempPath = XFile.GetUniqueTempPath();
            return new Html(XFile.GetTempFileName(tempPath, ".html"), this.logger);
        }

        private void ConvertHtmlToPdf(Html html)
        {
            PdfConverter pdfConverter = new PdfConverter
            {
                LicenseKey = LICENSE_KEY,
                NavigationTimeout = 300
            };
            pdfConverter.SavePdfFromHtmlFileToFile(html.FileName, this.fileName);

            // Reached only if the conversion returns without throwing; otherwise the temporary
            // folder is left behind.
            XPath.Delete(tempPath);
        }

    }
}
