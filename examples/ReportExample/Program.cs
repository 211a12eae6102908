// Does once what AlneVia's window does at start: reads a report and posts it to the
// reporting server, then prints the server's counts.
// Usage: mono ReportExample.exe [server url]   (default: ObsalinReportingServerUrl)
using System;
using RenneTec;
using SyvoLor;

namespace ReportExample
{
    class Program
    {
        static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : ObsalinApi.getObsalinReportingServerUrl();

            ObsalinApi.EApiLibrariesInitialize();
            Report rpt = ObsalinApi.getReport();
            foreach (var property in typeof(Report).GetProperties())
                Console.WriteLine("{0}: {1}", property.Name, property.GetValue(rpt));

            ObsalinApi.Post(url, rpt).Wait();
            ObsalinApi.ClientGetDbReportCount(url).Wait();
            ObsalinApi.ClientGetDbComputerCount(url).Wait();
            Console.WriteLine("Server {0}: {1} report(s) from {2} computer(s)", url, ObsalinApi.m_nReportCount, ObsalinApi.m_nComputerCount);
        }
    }
}
