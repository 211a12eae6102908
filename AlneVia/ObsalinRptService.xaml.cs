/*
 * Initializes the native reporting libraries, reads the server URL and two intervals in minutes
 * from them, and posts a first report. It then starts two dispatcher timers. The refresh timer
 * only re-reads the report. The report timer posts it and zeroes the touch count once a post
 * succeeds. The libraries are uninitialized when the session ends and again in the finalizer.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Threading;

namespace AlneVia
{
    public partial class ObsalinRptService : Window
    {
        readonly DispatcherTimer g_timerReport = new DispatcherTimer();
        readonly DispatcherTimer g_timerRefresh = new DispatcherTimer();
        /// <summary>
        /// Defaults in minutes; OnInitialized overwrites both from the API before either timer
        /// starts.
        /// </summary>
        private double reportInterval = 240.0;
        private double refreshInterval = 60.0;
        private string ObsalinReportingServerUrl = "";

        public ObsalinRptService()
        {
            InitializeComponent();

            Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(SystemEvents_SessionEnding);
        }

        /// <summary>
        /// Runs in addition to the session-ending handler, so uninitialize can be called twice.
        /// </summary>
        ~ObsalinRptService()
        {
            RenneTec.ObsalinApi.EApiLibrariesUnInitialize();
        }

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            RenneTec.ObsalinApi.EApiLibrariesUnInitialize();
        }

        private async void OnInitialized(object sender, EventArgs e)
        {
            RenneTec.ObsalinApi.EApiLibrariesInitialize();
            ObsalinReportingServerUrl = RenneTec.ObsalinApi.getObsalinReportingServerUrl();
            reportInterval = RenneTec.ObsalinApi.getReportInterval();
            refreshInterval = RenneTec.ObsalinApi.getRefreshInterval();

            var rpt = RenneTec.ObsalinApi.getReport();
            if (rpt != null)
            {
                // The first post's result is ignored and the touch count is not reset here, unlike
                // in OnTimerReport.
                await RenneTec.ObsalinApi.Post(ObsalinReportingServerUrl, rpt);
            }

            // start our dispatch timer for refresh intervals
            g_timerRefresh.Tick += new EventHandler(OnTimerRefresh);
            // A value of 60 gives one tick per hour.
            g_timerRefresh.Interval = TimeSpan.FromMinutes(refreshInterval);
            g_timerRefresh.Start();

            g_timerReport.Tick += new EventHandler(OnTimerReport);
            g_timerReport.Interval = TimeSpan.FromMinutes(reportInterval);
            g_timerReport.Start();
        }

        private void OnTimerRefresh(object sender, EventArgs e)
        {
            try
            {
                // The returned report is discarded, and any exception is swallowed so the timer
                // keeps ticking.
                RenneTec.ObsalinApi.getReport();
            }
            catch (Exception)
            {
            }
        }

        private async void OnTimerReport(object sender, EventArgs e)
        {
            try
            {
                var rpt = RenneTec.ObsalinApi.getReport();
                // A null report skips the post for this tick.
                if (rpt != null)
                {
                    // The touch counter is reset only once the server took the report, so a
                    // failed post keeps the counts for the next one.
                    if (await RenneTec.ObsalinApi.Post(ObsalinReportingServerUrl, rpt))
                        RenneTec.ObsalinApi.setTouchCount(0);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
