/*
 * Checks Report's verifier and its serial-number filter. SampleReport builds a report and signs it
 * with getDecoratedReportVerifier. The tests then show that changing a field, cutting the verifier
 * short or nulling it makes isValidReportVerifier fail, and a theory lists the serials that
 * isValidComputerSn refuses.
 */
using SyvoLor;
using Xunit;

// ObsalinApi keeps static state and the device stand-in reads the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ReportTests
    {
        static Report SampleReport()
        {
            var rpt = new Report { ComputerSn = "PF3KX91A", ComputerName = "KIOSK-07", Timestamp = "2026-12-01 08:15:00.000", CpuTemp = "48", ReportFormat = "1.0", Status = "0" };
            // The verifier is computed over the fields set above, so it has to be set last; the
            // CpuTemp change in the test shows that a later field change breaks it.
            rpt.ReportVerifier = Report.getDecoratedReportVerifier(rpt);
            return rpt;
        }

        [Fact]
        public void VerifierAcceptsTheSignedReportOnly()
        {
            var rpt = SampleReport();
            // A signed verifier is 48 characters long, and cutting off one character is enough to
            // make the check fail.
            Assert.Equal(48, rpt.ReportVerifier.Length);
            Assert.True(Report.isValidReportVerifier(rpt));

            rpt.CpuTemp = "95";
            Assert.False(Report.isValidReportVerifier(rpt));

            rpt = SampleReport();
            rpt.ReportVerifier = rpt.ReportVerifier.Substring(0, 47);
            Assert.False(Report.isValidReportVerifier(rpt));
            rpt.ReportVerifier = null;
            Assert.False(Report.isValidReportVerifier(rpt));
        }

        [Theory]
        [InlineData("To be filled by O.E.M.", false)]
        [InlineData("00000000", false)]
        [InlineData("Default string", false)]
        [InlineData("System Serial Number", false)]
        [InlineData("none", false)]
        [InlineData("AB", false)]
        [InlineData("   ", false)]
        [InlineData(null, false)]
        [InlineData("PF3KX91A", true)]
        public void ComputerSnPlaceholdersAreRefused(string sn, bool valid)
        {
            // Known placeholders, a two-letter value, blanks and null are all refused, and only
            // the serial that looks real passes.
            Assert.Equal(valid, Report.isValidComputerSn(sn));
        }
    }
}
