// Stand-in for the reporting server that ObsalinApi's REST calls talk to: it keeps the
// reports in memory and answers, in JSON, exactly the routes under api/Report/1.0 that the
// client calls. Start it as: mono ReportServer.exe <url>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using SyvoLor;

namespace ReportServer
{
    public class Server
    {
        const string Route = "api/Report/1.0";
        readonly List<Report> m_Reports = new List<Report>();
        readonly HttpListener m_Listener = new HttpListener();

        public Server(string url)
        {
            m_Listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
        }

        static void Main(string[] args)
        {
            var server = new Server(args[0]);
            server.Start();
            Console.WriteLine("Report server listening on {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = m_Listener.GetContext(); }
                catch (Exception) { return; }   // the listener was closed
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            int status = 404;
            object answer = null;
            string path = ctx.Request.Url.AbsolutePath.Trim('/');
            if (path == Route || path.StartsWith(Route + "/"))
            {
                string[] parts = path.Substring(Route.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString).ToArray();
                try
                {
                    lock (m_Reports) status = Dispatch(ctx.Request, parts, out answer);
                }
                catch (JsonException) { status = 400; }
            }
            ctx.Response.StatusCode = status;
            if (answer != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            ctx.Response.Close();
        }

        int Dispatch(HttpListenerRequest request, string[] parts, out object answer)
        {
            answer = null;
            int hours = 0;
            bool lastIsHours = parts.Length > 0 && int.TryParse(parts[parts.Length - 1], out hours);
            switch (request.HttpMethod)
            {
                case "POST":
                    if (parts.Length != 0) return 404;
                    Report posted = ReadReport(request);
                    if (posted == null || !Report.isValidReportVerifier(posted)) return 400;
                    m_Reports.Add(posted);
                    return 204;
                case "PUT":
                    if (parts.Length != 0) return 404;
                    Report put = ReadReport(request);
                    if (put == null) return 400;
                    int index = m_Reports.FindIndex(r => r.ComputerSn == put.ComputerSn && r.ReportVerifier == put.ReportVerifier);
                    if (index >= 0) m_Reports[index] = put;
                    answer = index >= 0;
                    return 200;
                case "DELETE":
                    if (parts.Length == 1)
                        answer = m_Reports.RemoveAll(r => r.ComputerSn == parts[0]) > 0;
                    else if (parts.Length == 2)
                        answer = m_Reports.RemoveAll(r => r.ComputerSn == parts[0] && r.ReportVerifier == parts[1]) > 0;
                    else return 404;
                    return 200;
                case "GET":
                    if (parts.Length == 2 && parts[0] == "ReportCount" && parts[1] == "all")
                        answer = m_Reports.Count;
                    else if (parts.Length == 1 && parts[0] == "ComputerCount")
                        answer = m_Reports.Select(r => r.ComputerSn).Distinct().Count();
                    else if (!lastIsHours)
                        return 404;
                    else if (parts.Length == 3 && parts[0] == "ReportCount")
                        answer = m_Reports.Count(r => r.ComputerSn == parts[1] && Within(r, hours));
                    else if (parts.Length == 2 && parts[0] == "Computers")
                        answer = NewestByComputer(m_Reports.Where(r => Within(r, hours)));
                    else if (parts.Length == 2 && parts[0] == "NewComputers")
                        answer = NewestByComputer(m_Reports).Where(r => Within(FirstReport(r.ComputerSn), hours)).ToList();
                    else if (parts.Length == 1)
                        answer = m_Reports.Where(r => Within(r, hours)).ToList();
                    else if (parts.Length == 2)
                        answer = m_Reports.Where(r => r.ComputerSn == parts[0] && Within(r, hours)).ToList();
                    else return 404;
                    return 200;
                default:
                    return 405;
            }
        }

        static Report ReadReport(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return JsonConvert.DeserializeObject<Report>(reader.ReadToEnd());
        }

        // Timestamp is Report.getTimestamp()'s local time; its format sorts as text too.
        static bool Within(Report rpt, int hours)
        {
            DateTime time;
            return DateTime.TryParseExact(rpt.Timestamp, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                && time >= DateTime.Now.AddHours(-hours);
        }

        Report FirstReport(string computerSn)
        {
            return m_Reports.Where(r => r.ComputerSn == computerSn).OrderBy(r => r.Timestamp, StringComparer.Ordinal).First();
        }

        static List<Report> NewestByComputer(IEnumerable<Report> reports)
        {
            return reports.GroupBy(r => r.ComputerSn)
                .Select(g => g.OrderByDescending(r => r.Timestamp, StringComparer.Ordinal).First()).ToList();
        }
    }
}
