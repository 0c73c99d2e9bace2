/*
 * Checks the localized lookups in ReportsHelpers and how convertSeconds splits a duration into
 * localized units for a given culture name.
 */
using System.Globalization;
using ReportingSSRS;
using Xunit;

namespace Reporting.Tests
{
    public class ReportsHelpersTests
    {
        [Fact]
        public void GetStringReadsTheNeutralAndTheLocalizedResources()
        {
            Assert.Equal("Server Health", ReportsHelpers.getString("ReportName_ServerHealth", "en-US"));
            Assert.Equal("サーバーの状態", ReportsHelpers.getString("ReportName_ServerHealth", "ja"));
            // A key that the satellite does not translate falls back to the neutral text.
            Assert.Equal("Vendor", ReportsHelpers.getString("Column_Device_Vendor", "ja"));
        }

        [Fact]
        public void ConvertSecondsGivesLocalizedUnits()
        {
            // 3661 = 3600 + 60 + 1 gives one hour, one minute and one second. Each unit is
            // followed by a space, including the last.
            Assert.Equal("1 hrs 1 min 1 s ", ReportsHelpers.convertSeconds(3661, "en-US"));
            Assert.Equal("1 Std 1 Min 1 Sek ", ReportsHelpers.convertSeconds(3661, "de"));
        }

        [Fact]
        public void ConvertSecondsDropsSecondsOnceThereAreDays()
        {
            // 90061 = 86400 + 3600 + 60 + 1, but once there is a day the seconds are left out. For
            // 2 * 86400 + 5, the zero hours and minutes are skipped too.
            Assert.Equal("1 d 1 hrs 1 min ", ReportsHelpers.convertSeconds(90061, "en-US"));
            Assert.Equal("2 d ", ReportsHelpers.convertSeconds(2 * 86400 + 5, "en-US"));
        }

        [Fact]
        public void ConvertSecondsOfZeroIsEmpty()
        {
            // With every unit zero, nothing is written.
            Assert.Equal("", ReportsHelpers.convertSeconds(0, "en-US"));
        }

        [Fact]
        public void AnUnknownLanguageThrowsToTheCaller()
        {
            // An unknown culture name is not replaced by English; the exception reaches the
            // caller.
            Assert.Throws<CultureNotFoundException>(() => ReportsHelpers.convertSeconds(60, "no-such-language"));
        }
    }
}
