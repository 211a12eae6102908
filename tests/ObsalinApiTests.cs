using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using RenneTec;
using SyvoLor;
using Xunit;

namespace Tests
{
    // Runs ObsalinApi against the device stand-ins of stubs/native.
    public class ObsalinApiTests : IDisposable
    {
        public ObsalinApiTests()
        {
            Environment.SetEnvironmentVariable("OBSALIN_SCREENS", null);
            Environment.SetEnvironmentVariable("OBSALIN_EMULATION", null);
            Environment.SetEnvironmentVariable("OBSALIN_EAPI_FAIL", null);
        }

        public void Dispose()
        {
            // init(false) in some tests points Log at a file in a temporary folder; init(true)
            // returns it to the event-log mode shown in LogWritesToFileOrEventLog.
            Log.init(true);
        }

        [Fact]
        public void SettingsComeFromAppConfig()
        {
            Assert.Equal(240, ObsalinApi.getReportInterval());
            Assert.Equal(60, ObsalinApi.getRefreshInterval());
            // ServerTests starts its server on this same URL, so port 50800 must be free while the
            // tests run.
            Assert.Equal("http://localhost:50800/", ObsalinApi.getObsalinReportingServerUrl());
        }

        [Fact]
        public void ReportCarriesTheDeviceValuesOfEveryScreen()
        {
            Environment.SetEnvironmentVariable("OBSALIN_SCREENS", "2");
            // 0 is the success result; BoardReadingsNeedTheBoardLibraries gets a non-zero one when
            // OBSALIN_EAPI_FAIL is set.
            Assert.Equal(0u, ObsalinApi.EApiLibrariesInitialize());
            Report rpt = ObsalinApi.getReport();

            Assert.Equal("OB2201L", rpt.MonitorModel);
            Assert.Equal("M2304SN0000", rpt.MonitorSn);
            Assert.Equal("7.1.2.3", rpt.TouchDriverVersion);
            Assert.StartsWith("04E7:0020 Rev0100,", rpt.UsbDeviceList);
            Assert.Equal("1.0", rpt.ReportFormat);
            Assert.Equal("240", rpt.ReportInterval);
            Assert.Equal("50", rpt.CpuTemp);
            Assert.Equal("77", rpt.MonitorBacklightHours);
            // There is one block per screen: each field ends with a space and a newline, and the
            // block ends with an extra newline. Only the serial differs, so screen 0 gives
            // M2304SN0000 and screen 1 gives M2304SN0001, and MonitorSn above equals the first
            // screen's serial.
            string screen = "Maker:OBS \nYear:2023 \nWeek:14 \nSize:21.5 \nFwVer:2.7 \nObsalinPN:E123456 \nObsalinSN:M2304SN000{0} \nObsalinPower:40 \nHumidity:35 \n\n";
            Assert.Equal(string.Format(screen, 0) + string.Format(screen, 1), rpt.MonitorInfo);
            // No getDecoratedReportVerifier call is made here, so the verifier that passes is the
            // one getReport set.
            Assert.True(Report.isValidReportVerifier(rpt));
        }

        [Fact]
        public void EmulationModeMarksTheFirstMatchingProductId()
        {
            Environment.SetEnvironmentVariable("OBSALIN_EMULATION", "1");
            // With emulation on, the first entry reads 04E7:0028 with an asterisk, where the plain
            // run in the report test gives 04E7:0020 with none.
            Assert.StartsWith("04E7:0028* Rev0100,", ObsalinApi.getUsbDeviceList());
        }

        [Fact]
        public void TouchCountIsSummedOverScreens()
        {
            Environment.SetEnvironmentVariable("OBSALIN_SCREENS", "2");
            // With two screens the value 21 is set on each, so the sum read back is 2 × 21 = 42.
            Assert.True(ObsalinApi.setTouchCount(21));
            Assert.Equal(42, ObsalinApi.getTouchCount());

            Environment.SetEnvironmentVariable("OBSALIN_SCREENS", "0");
            // With no screens the set reports failure and the read gives -1, not a sum of 0.
            Assert.False(ObsalinApi.setTouchCount(21));
            Assert.Equal(-1, ObsalinApi.getTouchCount());
        }

        [Fact]
        public void BoardReadingsNeedTheBoardLibraries()
        {
            Assert.Equal(0u, ObsalinApi.EApiLibrariesInitialize());
            Assert.Equal(50, ObsalinApi.getCpuTemp());
            Assert.Equal(50, ObsalinApi.getCpuTempMax());
            Assert.Equal(2400, ObsalinApi.getCpuFanSpeed());
            Assert.Equal(1800, ObsalinApi.getCpuFan2Speed());
            Assert.Equal(12.1, ObsalinApi.getDcInputVoltage());
            Assert.Equal(3.05, ObsalinApi.getCmosBatteryVoltage());
            Assert.Equal("50", ObsalinApi.getMonitorBacklightLevel(0));
            Assert.Equal("77", ObsalinApi.getMonitorBacklightHours());

            // Without them: -1, and the video library's brightness and backlight on-time (425 min).
            Environment.SetEnvironmentVariable("OBSALIN_EAPI_FAIL", "1");
            // The second initialize call, now failing, is what the readings below are asserted
            // after.
            Assert.NotEqual(0u, ObsalinApi.EApiLibrariesInitialize());
            Assert.Equal(-1, ObsalinApi.getCpuTemp());
            Assert.Equal(-1, ObsalinApi.getCpuFanSpeed());
            Assert.Equal(-1, ObsalinApi.getCpuFan2Speed());
            Assert.Equal(-1, ObsalinApi.getDcInputVoltage());
            Assert.Equal(-1, ObsalinApi.getCmosBatteryVoltage());
            Assert.Equal("80", ObsalinApi.getMonitorBacklightLevel(0));
            // 425 minutes in whole hours is 7 (425 / 60 = 7, remainder 5 dropped).
            Assert.Equal("7", ObsalinApi.getMonitorBacklightHours());
        }

        // Runs action in a new empty current folder and gives back that folder.
        internal static string InTempFolder(Action action)
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets its own folder
            // under the temp path.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string previous = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            // The finally restores the previous current folder even when the action throws, so a
            // failed assertion inside does not leave later tests running in the temp folder. The
            // folder itself is kept and returned for inspection.
            try { action(); }
            finally { Directory.SetCurrentDirectory(previous); }
            return folder;
        }

        internal static string[] LogLines(string folder)
        {
            // Reads the lines of every *.log file in the folder into one array, file after file in
            // the order GetFiles lists them.
            return Directory.GetFiles(folder, "*.log").SelectMany(File.ReadAllLines).ToArray();
        }

        [Fact]
        public void LogWritesToFileOrEventLog()
        {
            string folder = InTempFolder(() => { Log.init(false); Log.w("touch count {0}", 42); Thread.Sleep(1100); Log.i("later"); });
            Assert.Single(Directory.GetFiles(folder, "*.log"));   // one file, not one per second
            string line = LogLines(folder)[0];
            // The first line is the warning, matched whole: the WARN prefix, an eight-digit date,
            // a time with milliseconds, and the message formatted from its arguments.
            Assert.Matches(new Regex(@"^WARN \d{8} \d\d:\d\d:\d\d\.\d{3}: touch count 42$"), line);

            string events = Path.Combine(folder, "events");
            // Mono reads MONO_EVENTLOG_TYPE. "local:" plus a folder keeps event log entries as
            // files there, so the entry can be read back without a Windows event log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + events);
            try
            {
                Log.init(true);
                Log.w("touch count {0}", 43);
                // Last() takes the newest entry in the log named "Obsalin Service Reporting", the
                // one Log.w just wrote.
                var entry = new EventLog("Obsalin Service Reporting").Entries.Cast<EventLogEntry>().Last();
                Assert.Equal("touch count 43", entry.Message);
                Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
                Assert.Equal("ObsalinServiceReporting-APIs", entry.Source);
            }
            finally { Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null); }
        }
    }
}
