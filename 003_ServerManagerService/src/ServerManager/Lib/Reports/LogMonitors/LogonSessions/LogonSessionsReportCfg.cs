/*
 * Reads a logon sessions report after the security event log block. It reads a latest-only flag
 * and nine logon-type flags in a fixed order. From version 2 it also reads a duration filter: an
 * enable flag, a 16-bit period and a one-byte unit. Version 1 streams instead get a period of 1
 * and the unit enum's default value.
 */
namespace ServerManager.Lib.Reports.LogMonitors.LogonSessions
{
    using System;
    using System.IO;

    using ServerManagerLibrary;

    public class LogonSessionsReportCfg : BaseSecurityEventLogReportCfg
    {
        public bool OnlyShowLatest = false;

        public bool Interactive = false;
        public bool Network = false;
        public bool Batch = false;
        public bool Service = false;
        public bool Unlock = false;
        public bool NetworkClearText = false;
        public bool NewCredentials = false;
        public bool RemoteInteractive = false;
        public bool CachedInteractive = false;

        #region Duration Filter

        public bool DurationFilterEnabled = false;
        /// <summary>
        /// Has no initializer, because both constructor branches assign it.
        /// </summary>
        public UInt16 DurationFilterPeriod;
        public ThrottlePeriodTypes DurationFilterPeriodUnits;

        #endregion

        #region Version History

        // 1 - Initial release.
        // 2 - Added Duration Filter.

        private const byte VERSION_1 = 1;
        private const byte VERSION_2 = 2;

        #endregion

        #region Duration Filter Constants.

        private const UInt16 DEFAULT_DURATION_FILTER_PERIOD = 1;
        /// <summary>
        /// The default of the enum type, its zero value.
        /// </summary>
        private const ThrottlePeriodTypes DEFAULT_DURATION_FILTER_PERIOD_UNITS = default(ThrottlePeriodTypes);

        #endregion

        #region Constructors.

        public LogonSessionsReportCfg(BinaryReader br)
            : base(br)
        {
            byte version = br.ReadByte();
            // The same range check as the other readers, written with the comparisons swapped: 0
            // or any value above 2 throws.
            if (version < VERSION_1 ||
                version > VERSION_2)
                throw new VersionException(this, version);

            OnlyShowLatest = br.ReadBoolean();

            // The nine type flags are one byte each and must be read in exactly this order.
            Interactive = br.ReadBoolean();
            Network = br.ReadBoolean();
            Batch = br.ReadBoolean();
            Service = br.ReadBoolean();
            Unlock = br.ReadBoolean();
            NetworkClearText = br.ReadBoolean();
            NewCredentials = br.ReadBoolean();
            RemoteInteractive = br.ReadBoolean();
            CachedInteractive = br.ReadBoolean();

            // In version 2 the duration filter follows directly after the last type flag.
            if (version > VERSION_1)
            {
                DurationFilterEnabled = br.ReadBoolean();
                DurationFilterPeriod = br.ReadUInt16();
                DurationFilterPeriodUnits = (ThrottlePeriodTypes)br.ReadByte();
            }
            else // Defaults.
            {
                DurationFilterPeriod = DEFAULT_DURATION_FILTER_PERIOD;
                DurationFilterPeriodUnits = DEFAULT_DURATION_FILTER_PERIOD_UNITS;
            }
        }

        #endregion
    }
}
