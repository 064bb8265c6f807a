// Stand-in for ITALicensingClient, the outside licensing client library (it verifies licence files and talks to
// the vendor's licensing service), which no registry serves. Only the members LicenseObject calls. It holds no
// licence format and reaches no service: every call fails with ITALicensingException, so no licence file or key
// is ever accepted and only the built-in 30-day evaluation can run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ITALicensingShared;

namespace ITALicensingClient
{
    public static class Licensing
    {
        private const string NOT_AVAILABLE = "The licensing library is not available; only the evaluation licence can be used.";

        public static ITALicense Verify(FileInfo fi, string host, string ip, List<string> alternateMacs, Func<Tuple<FileInfo, ITALicense, Exception>, Task> onVerified)
        {
            throw new ITALicensingException(Err.NotLicensed, NOT_AVAILABLE);
        }

        public static ITALicense Register(string email, string key, string mac, string host, string ip, string path)
        {
            throw new ITALicensingException(Err.NotLicensed, NOT_AVAILABLE);
        }

        public static ITALicense RegisterEx(string email, string key, string mac, string host, string ip, int nodeCount, string path)
        {
            throw new ITALicensingException(Err.NotLicensed, NOT_AVAILABLE);
        }

        public static ITALicense SetNodeCount(ITALicense license, string mac, int nodeCount)
        {
            throw new ITALicensingException(Err.NotLicensed, NOT_AVAILABLE);
        }

        public static ITALicense UnRegister(ITALicense license, string mac)
        {
            throw new ITALicensingException(Err.NotLicensed, NOT_AVAILABLE);
        }
    }
}
