/*
 * Checks two shared helpers. The text table generator has to start every row's second cell at the
 * same column. The evaluation licence works out its remaining days and its expiry from the install
 * time, stores the MAC address without separators, and keeps these values across a binary write
 * and read.
 */
using System;
using System.IO;
using XPlatformShared;
using XPlatformShared.Formatting;
using Xunit;

namespace ServerManager.Tests.Shared
{
    public class XPlatformSharedTests
    {
        [Fact]
        public void AsciiTableSizesColumnsToTheWidestCell()
        {
            // The first-column cells differ in length ("-t" against "-units"), so the second
            // column only lines up if its start comes from the widest cell.
            var table = new AsciiTable(true);
            table.AddColumn("Argument");
            table.AddColumn("Description");
            table.AddRow("-t", "template name");
            table.AddRow("-units", "Minutes|Hours");

            // Splitting on both line endings keeps the test independent of the newline Generate
            // emits, and dropping empty entries ignores blank lines.
            var lines = table.Generate().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            Assert.Contains(lines, l => l.Contains("Argument") && l.Contains("Description"));
            var row = Array.Find(lines, l => l.Contains("-t "));
            var other = Array.Find(lines, l => l.Contains("-units"));
            // Both second cells must begin at the same character index, which holds only if the
            // shorter first cell is padded out to the longer one.
            Assert.Equal(other.IndexOf("Minutes"), row.IndexOf("template"));
        }

        [Fact]
        public void EvaluationRunsThirtyDaysFromTheInstallDayAndThenExpires()
        {
            var fresh = new License(DateTime.Now, "00-11-22-33-44-55");
            Assert.True(fresh.IsDemo);
            // A licence installed now still has the whole demo period left.
            Assert.Equal(DemoLicense.DEMO_PERIOD, fresh.DaysRemaining);
            Assert.Equal("001122334455", fresh.Registration.Mac);

            // An install one day further back than the period gives zero rather than a negative
            // count; the MAC is also accepted without dashes.
            var old = new License(DateTime.Now.AddDays(-(DemoLicense.DEMO_PERIOD + 1)), "001122334455");
            Assert.Equal(0, old.DaysRemaining);
        }

        [Fact]
        public void EvaluationLicenceSurvivesTheWire()
        {
            // The install time carries a time of day, but the expected expiry has none, so the
            // expiry is kept as a date alone.
            var license = new License(new DateTime(2026, 1, 2, 14, 20, 0), "001122334455");
            var ms = new MemoryStream();
            license.SerializeOut(new BinaryWriter(ms));
            // Writing leaves the stream at its end, so it is rewound before reading back.
            ms.Position = 0;
            // The parameterless licence is filled only by SerializeIn, so every asserted value has
            // to have come through the stream.
            var copy = new License();
            copy.SerializeIn(new BinaryReader(ms));

            Assert.True(copy.IsDemo);
            Assert.Equal(new DateTime(2026, 2, 2), copy.DateExpires);
            Assert.Equal("00-11-22-33-44-55", copy.Registration.DisplayMac);
        }
    }
}
