/*
 * Holds one hardware and status report as string properties and signs it. getReportVerifier joins
 * every property except ReportVerifier with single-character separators, takes a SHA-1 hex digest
 * and shuffles a few of its characters. getDecoratedReportVerifier wraps that 40-character result
 * in four random hex characters on each side, giving the 48 characters that isValidReportVerifier
 * expects. That check recomputes the digest from the current properties and compares the middle
 * 40, so a field changed after signing fails. isValidComputerSn screens serial numbers, getSize
 * sums property lengths, and ReportStatus defines bit flags.
 */
using System;
using System.Linq;
using System.Text;

namespace SyvoLor
{
    public class Report
    {
        // hardware identifier
        public string ComputerSn { get; set; }
        public string ComputerModel { get; set; }
        public string MonitorSn { get; set; }
        public string MonitorModel { get; set; }
        public string Timestamp { get; set; }
        public string ComputerName { get; set; }
        public string ComputerDomain { get; set; }
        public string ComputerIp { get; set; }
        public string OsVersion { get; set; }
        public string TouchDriverVersion { get; set; }
        public string UsbDeviceList { get; set; }
        public string MonitorInfo { get; set; }
        public string TimeZone { get; set; }

        // report information
        public string ReportVerifier { get; set; }
        public string ReportFormat { get; set; }
        public string MonitorBacklightHours { get; set; }
        public string MonitorBacklightLevel { get; set; }
        public string ComputerOnHours { get; set; }
        public string CpuTemp { get; set; }
        public string CpuTempMax { get; set; }
        public string CpuFanSpeed { get; set; }
        public string CpuFanSpeedMax { get; set; }
        public string CpuFan2Speed { get; set; }
        public string CpuFan2SpeedMax { get; set; }
        public string DcInputVoltage { get; set; }
        public string CmosBatteryVoltage { get; set; }
        public string TouchCount { get; set; }
        public string ReportInterval { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Counts UTF-16 characters, not bytes, across all 29 properties; every property must be
        /// non-null or the Length access throws NullReferenceException.
        /// </summary>
        public int getSize()
        {
            return ComputerSn.Length + ComputerModel.Length + MonitorSn.Length + MonitorModel.Length
                + Timestamp.Length + ComputerName.Length + ComputerDomain.Length + ComputerIp.Length
                + OsVersion.Length + TouchDriverVersion.Length + UsbDeviceList.Length + MonitorInfo.Length
                + TimeZone.Length + ReportVerifier.Length + ReportFormat.Length + MonitorBacklightHours.Length
                + MonitorBacklightLevel.Length + ComputerOnHours.Length + CpuTemp.Length + CpuTempMax.Length
                + CpuFanSpeed.Length + CpuFanSpeedMax.Length + CpuFan2Speed.Length + CpuFan2SpeedMax.Length
                + DcInputVoltage.Length + CmosBatteryVoltage.Length + TouchCount.Length + ReportInterval.Length
                + Status.Length;
        }

        public static string getReportVerifier(Report rpt)
        {
            // Fields go in a fixed scrambled order, each followed by its own separator and with a
            // fixed literal after ComputerSn, so moving text from one field into a neighbour
            // changes the hash; a null property concatenates as empty. Changing any separator or
            // the order changes every verifier, so previously stored reports would stop
            // validating.
            string data = rpt.CpuTemp + "c" + rpt.CpuFan2SpeedMax + "s" + rpt.Timestamp + "3" + rpt.ComputerName
                + "Z" + rpt.ReportFormat + "Y" + rpt.ComputerDomain + "4" + rpt.ComputerIp + "5"
                + rpt.TouchDriverVersion + "7" + rpt.UsbDeviceList + "n" + rpt.MonitorInfo + "W"
                + rpt.MonitorBacklightHours + "9" + rpt.ComputerOnHours + "b" + rpt.TouchCount + "j"
                + rpt.CmosBatteryVoltage + "h" + rpt.CpuTempMax + "d" + rpt.MonitorModel + "H"
                + rpt.MonitorSn + "p" + rpt.OsVersion + "6" + rpt.CpuFanSpeed + "e" + rpt.ReportInterval +
                "k" + rpt.ComputerSn + "REPLACE_WITH_REPORT_SALT" + rpt.CpuFanSpeedMax
                + "f" + rpt.TimeZone + "8" + rpt.DcInputVoltage + "g" + rpt.CpuFan2Speed + "x" + rpt.ComputerModel
                + "^" + rpt.MonitorBacklightLevel + "a" + rpt.Status + "&";

            byte[] hashBytes;
            using (var sha1 = new System.Security.Cryptography.SHA1Managed())
                hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(data));
            // SHA-1 yields 20 bytes and "X2" renders each as two uppercase hex digits, so hashStr
            // is always 40 characters and indices 0 to 19 below are in range.
            string hashStr = string.Concat(hashBytes.Select(b => b.ToString("X2")));
            // 7th char <=> 15th char
            char[] ch = hashStr.ToCharArray();
            char tmpCh = ch[6];
            ch[6] = ch[14];
            ch[14] = tmpCh;

            // first char <=> 18th char
            tmpCh = ch[0];
            ch[0] = ch[17];
            ch[17] = tmpCh;

            // 4th char copied to 20th char
            ch[19] = ch[3];

            return new string(ch);
        }

        public static string getDecoratedReportVerifier(Report rpt)
        {
            // The result is 40 characters, so with four characters on each side the decorated
            // value is 48 long, the exact length isValidReportVerifier requires.
            var reportVerifier = Report.getReportVerifier(rpt);

            char[] ch = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
            var rnd = new Random();
            char[] prefix = new char[4];
            for (int i = 0; i < 4; ++i)
                prefix[i] = ch[rnd.Next(0, 15)];

            // The check compares only characters 4 through 43, so these eight surrounding
            // characters differ between calls without affecting validity.
            string result = new string(prefix) + reportVerifier;
            char[] suffix = new char[4];
            for (int i = 0; i < 4; ++i)
                suffix[i] = ch[rnd.Next(0, 15)];

            result = result + new string(suffix);

            return result;
        }

        public static bool isValidReportVerifier(Report rpt)
        {
            // Rejects anything not shaped like a decorated verifier before Substring(4, 40) runs,
            // which would throw on a string shorter than 44.
            if (rpt.ReportVerifier == null || rpt.ReportVerifier.Length != 48)
                return false;

            var reportVerifier = Report.getReportVerifier(rpt);
            // Recomputes from the report's current properties; string.Equals is ordinal and
            // case-sensitive, so a lowercased verifier also fails.
            if (!reportVerifier.Equals(rpt.ReportVerifier.Substring(4, 40)))
                return false;

            return true;
        }

        public static bool isValidComputerSn(string sn)
        {
            // Rejects null, empty and whitespace-only values and anything shorter than 3
            // characters; for example "AB" fails on length while "ABC" passes on to the phrase
            // checks.
            if (string.IsNullOrEmpty(sn))
                return false;

            if (string.IsNullOrWhiteSpace(sn))
                return false;

            if (sn.Length < 3)
                return false;

            // Uppercasing once lets each test ignore case: "Default string 1" contains "DEFAULT
            // STRING" and is rejected, as is "none" equalling "NONE". Contains checks reject the
            // phrase anywhere in the value, while Equals checks reject only an exact match.
            var snUpper = sn.ToUpper();
            if (snUpper.Contains("TO BE FILLED"))
                return false;

            if (snUpper.Contains("SYSTEM SERIAL NUMBER"))
                return false;

            if (snUpper.Contains("DEFAULT STRING"))
                return false;

            if (snUpper.Contains("NOT APPLICABLE"))
                return false;

            if (snUpper.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                return false;

            if (snUpper.Equals("00000000"))
                return false;

            if (snUpper.Equals("123456789"))
                return false;

            if (snUpper.Equals("0123456789"))
                return false;

            if (snUpper.Equals("OEM", StringComparison.OrdinalIgnoreCase))
                return false;

            if (snUpper.Equals("UNKNOWN SYSTEM SERIAL", StringComparison.OrdinalIgnoreCase))
                return false;

            if (snUpper.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase))
                return false;

            if (snUpper.Equals("............"))
                return false;

            if (snUpper.Equals("$(DEFAULT_STRING)", StringComparison.OrdinalIgnoreCase))
                return false;
                    
            if (snUpper.Equals("ÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿ", StringComparison.OrdinalIgnoreCase))
                return false;         

            return true;
        }

        public static string getTimestamp()
        {
            // DateTime.Now is already local time, so ToLocalTime leaves it unchanged; the format
            // yields a 24-hour local timestamp with milliseconds and carries no zone offset.
            DateTime dt = DateTime.Now;
            dt = dt.ToLocalTime();
            return dt.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }

    /// <summary>
    /// Members combine by bitwise OR; each occupies one bit of the low byte, so
    /// IgnoreComputerAlerts is 1, bit2 to bit8 are 2 through 128, and None (0) means no bit set.
    /// </summary>
    [Flags]
    public enum ReportStatus
    {
        None        = (0),
        IgnoreComputerAlerts = (1 << 0),
        bit2        = (1 << 1),
        bit3        = (1 << 2),
        bit4        = (1 << 3),
        bit5        = (1 << 4),
        bit6        = (1 << 5),
        bit7        = (1 << 6),
        bit8        = (1 << 7),
    }
}
