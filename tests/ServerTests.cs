using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenneTec;
using SyvoLor;
using Xunit;

namespace Tests
{
    // ObsalinApi's REST calls against the stand-in reporting server of stubs/ReportServer,
    // started on the URL that the program reads.
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// The server is started on the URL the client reads, so both sides meet without extra
        /// setup.
        /// </summary>
        readonly string url = ObsalinApi.getObsalinReportingServerUrl();
        readonly ReportServer.Server server;

        public ServerTests()
        {
            // Under Mono with no sound card each of ObsalinApi's beeps holds a pool thread for
            // seconds; more pool threads keep the REST calls from waiting behind them.
            ThreadPool.SetMinThreads(32, 32);
            server = new ReportServer.Server(url);
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            Log.init(true);
        }

        static Report ReportOf(string computerSn)
        {
            Report rpt = ObsalinApi.getReport();
            rpt.ComputerSn = computerSn;   // WMI gives no serial under Mono
            // The verifier is rebuilt after the serial change; without that, the server's verifier
            // check would refuse the post, as ReportWithBrokenVerifierIsNotStored shows.
            rpt.ReportVerifier = Report.getDecoratedReportVerifier(rpt);
            return rpt;
        }

        [Fact]
        public async Task ReportsArePostedQueriedUpdatedAndDeleted()
        {
            Report a1 = ReportOf("KIOSK-A");
            // Timestamps carry milliseconds, so a 10 ms pause gives a2 a later time than a1, and
            // the server's newest-per-computer choice then picks a2.
            Thread.Sleep(10);   // a2 is the newer report of KIOSK-A
            Report a2 = ReportOf("KIOSK-A"), b1 = ReportOf("KIOSK-B");
            foreach (var rpt in new[] { a1, a2, b1 })
                Assert.True(await ObsalinApi.Post(url, rpt));

            await ObsalinApi.ClientGetDbReportCount(url);
            Assert.Equal(3, ObsalinApi.m_nReportCount);
            await ObsalinApi.ClientGetDbComputerCount(url);
            Assert.Equal(2, ObsalinApi.m_nComputerCount);
            await ObsalinApi.GetComputerReportCount(url, "KIOSK-A", 1);
            // Two of the three reports belong to KIOSK-A, and both are less than an hour old.
            Assert.Equal(2, ObsalinApi.m_nReportCount);

            await ObsalinApi.GetComputers(url, 1);
            // KIOSK-A is represented by its newest report, a2. OrderBy puts false before true,
            // which sorts the pair the same way whatever order the server returns.
            Assert.Equal(new[] { a2.ReportVerifier, b1.ReportVerifier }, ObsalinApi.GetAllComputers().Select(r => r.ReportVerifier).OrderBy(v => v == b1.ReportVerifier));
            await ObsalinApi.GetNewComputers(url, 1);
            // Both computers' first reports are under an hour old, so both count as new.
            Assert.Equal(2, ObsalinApi.GetAllComputers().Count);
            await ObsalinApi.ClientGetAllReportsFromLastHours(url, 1);
            Assert.Equal(3, ObsalinApi.GetComputerList().Count);
            await ObsalinApi.ClientGetComputerReportsFromLastHours(url, "KIOSK-B", 1);
            Assert.Equal(b1.MonitorInfo, Assert.Single(ObsalinApi.GetComputerList()).MonitorInfo);

            b1.Status = "1";
            // The server matches the stored report by serial and verifier and replaces it. b1
            // keeps its old verifier, so the changed Status is stored without re-signing.
            await ObsalinApi.Put(url, b1);
            await ObsalinApi.ClientGetComputerReportsFromLastHours(url, "KIOSK-B", 1);
            Assert.Equal("1", Assert.Single(ObsalinApi.GetComputerList()).Status);

            await ObsalinApi.DeleteOneReport(url, "KIOSK-A", a1.ReportVerifier);
            await ObsalinApi.GetComputerReportCount(url, "KIOSK-A", 1);
            // After a1 is deleted by its verifier, only a2 is left for KIOSK-A.
            Assert.Equal(1, ObsalinApi.m_nReportCount);
            await ObsalinApi.DeleteComputer(url, "KIOSK-B");
            await ObsalinApi.ClientGetDbComputerCount(url);
            Assert.Equal(1, ObsalinApi.m_nComputerCount);
            await ObsalinApi.ClientGetDbReportCount(url);
            // Deleting KIOSK-B removes its one report, leaving a2 alone in the store.
            Assert.Equal(1, ObsalinApi.m_nReportCount);
        }

        [Fact]
        public async Task ReportWithBrokenVerifierIsNotStored()
        {
            Report rpt = ReportOf("KIOSK-C");
            rpt.CpuTemp = "99";
            await ObsalinApi.Post(url, rpt);
            await ObsalinApi.ClientGetDbReportCount(url);
            Assert.Equal(0, ObsalinApi.m_nReportCount);
        }

        [Fact]
        public void PostWithoutServerOnlyLogsAWarning()
        {
            string folder = ObsalinApiTests.InTempFolder(() =>
            {
                Log.init(false);
                // Nothing listens on port 9 here, so the post fails. Post then gives false rather
                // than throwing, and .Result blocks until it ends.
                Assert.False(ObsalinApi.Post("http://localhost:9/", ReportOf("KIOSK-D")).Result);
            });
            Assert.Contains(ObsalinApiTests.LogLines(folder), line => line.StartsWith("WARN ") && line.Contains("Post(): failed"));
        }
    }
}
