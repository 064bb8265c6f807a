/*
 * Reads an error summary report: the full summary layout, including its template options, followed
 * by one more version byte that must be 1.
 */
namespace ServerManager.Lib.Reports.Summary
{
    using System.IO;

    using ServerManager.Lib.Cfgs;

    using ServerManagerLibrary;

    public class ErrorReportCfg : SummaryReportCfg
    {
        #region Versions

        private const byte VERSION_1 = 1;

        #endregion

        #region Constructors.

        public ErrorReportCfg(BinaryReader br) : base(br)
        {
            byte version = br.ReadByte();
            // A version of 0, or one above 1, throws after the summary fields have already been
            // read.
            if (version > VERSION_1 ||
                version == 0)
                throw new VersionException(this, version);
        }

        #endregion
    }
}
