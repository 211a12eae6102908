/*
 * Collects hardware, operating-system, display and touch data about the local machine into a
 * Report, and exchanges Reports with a reporting server over a REST API. The data comes from three
 * native libraries, WMI queries and .NET environment calls, and each getter returns a fallback
 * such as "", "-1" or -1 instead of throwing. getReport calls the getters in a fixed order under a
 * lock. The board-sensor getters read hardware only after EApiLibrariesInitialize has set the
 * shared initialized flag, so that call must come first. The REST methods share one HttpClient per
 * server URL and leave server results in static counts and two static report lists, which callers
 * read after awaiting the fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Management;
using System.Diagnostics;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Configuration;
using System.Windows.Forms;
using SyvoLor;
using System.Net.Sockets;
using System.Threading;
using System.Media;

namespace RenneTec
{
    /// <summary>
    /// Every member is static, so the sensor maxima, the counts, the report lists and the HTTP
    /// clients are process-wide and shared by every caller.
    /// </summary>
    [Serializable]
    public static class ObsalinApi
    {
        #region MYDLL Function Imports

        /// <summary>
        /// Gives the number of displays the library reports; each per-screen loop in this class
        /// counts screen indexes from 0 up to, but not including, this value.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int ObsalinGetScreenCount();

        /// <summary>
        /// Returns a 64-bit touch count for one screen; getTouchCount casts it to long before
        /// adding it to the total.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall)]
        static extern ulong ObsalinGetPhysicalTouchCount(int nScreenIndex);

        /// <summary>
        /// Writes a touch count for one screen; setTouchCount calls it once per screen and does not
        /// check the bool it returns.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall)]
        static extern bool ObsalinSetPhysicalTouchCount(int nScreenIndex, ulong ullCount);

        /// <summary>
        /// Only screen 0 is asked, by getUsbDeviceList, to decide whether device IDs in the USB
        /// list are rewritten.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall)]
        static extern bool ObsalinIsEmulationMode(int nScreenIndex);

        /// <summary>
        /// Fills the caller's MONITOR by reference, so the managed layout of MONITOR and SPAN_MODE
        /// must match what the native side writes, field for field.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall)]
        static extern bool ObsalinGetMonitorByScreenIndex(int nScreenIndex, ref MONITOR m);

        /// <summary>
        /// Returns a status and fills the brightness by reference; getMonitorBacklightLevel passes
        /// this value through unscaled, unlike the EApi value it rescales.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall)]
        static extern uint ObsalinVideoGetBrightness(int nScreenIndex, ref uint pdwBrightness);

        /// <summary>
        /// Fills both on-times by reference; getMonitorBacklightHours uses only the backlight time
        /// and treats it as minutes.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall)]
        static extern uint ObsalinVideoGetOnTime(int nScreenIndex, ref uint pwTotalOnTime, ref uint pwBackLightOnTime);

        /// <summary>
        /// Version and revision come back as single bytes, which getMonitorInfo prints as
        /// "version.revision".
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint ObsalinVideoGetFirmwareVersion(int nScreenIndex, ref byte pVersion, ref byte pRevision);

        /// <summary>
        /// Writes the USB device ID list as UTF-16 text into the StringBuilder; getUsbDeviceList
        /// then shortens the IDs and caps the length.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint ObsalinGetUsbDeviceList([MarshalAs(UnmanagedType.LPWStr)] StringBuilder szUsbList, int nBufSizeInBytes);

        /// <summary>
        /// Writes the driver version as UTF-16 text into a StringBuilder that getTouchDriverVersion
        /// creates with capacity 32.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern bool ObsalinGetMtDriverVersion([MarshalAs(UnmanagedType.LPWStr)] StringBuilder ver);

        /// <summary>
        /// Fills a byte buffer with ANSI text padded with NUL bytes and takes no screen index;
        /// getMonitorModel decodes the buffer and strips the padding.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint ObsalinVideoGetDisplayNamesByEdid(Byte[] pszDisplayName, int nBufLenInBytes);

        /// <summary>
        /// Fills the part number for one screen into a byte buffer whose length is passed as
        /// nCharCount; callers pass 64 and strip the NUL padding after decoding.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint ObsalinVideoGetPN(int nScreenIndex, Byte[] pszPartNumber, int nCharCount);

        /// <summary>
        /// Fills the serial number in the same way as ObsalinVideoGetPN; both getMonitorInfo and
        /// getMonitorAsciiSn call it with a 64-byte buffer.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint ObsalinVideoGetSN(int nScreenIndex, Byte[] pszSN, int nCharCount);

        /// <summary>
        /// This is the only import from ObsalinVideoConfig.dll; it reads the current and maximum
        /// value of the VCP feature code passed in, for one screen. If that DLL cannot be loaded,
        /// the exception reaches getMonitorInfo's outer catch.
        /// </summary>
        [DllImport("ObsalinVideoConfig.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint ObsalinVideoGetVCPFeature(int nScreenIndex, Byte bVCPCode, ref uint currValue, ref uint maxValue);

        /// <summary>
        /// Humidity for one screen, filled by reference; getMonitorInfo prints the raw number.
        /// </summary>
        [DllImport("ObsalinMtApi.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint ObsalinVideoGetHumidity(int nScreenIndex, ref uint pnHumidity);

        /// <summary>
        /// Returns 0, or EAPI_STATUS_INITIALIZED when the library is already set up;
        /// EApiLibrariesInitialize accepts both as success.
        /// </summary>
        [DllImport(@"EAPI_Library.dll", EntryPoint = "EApiLibInitialize", CallingConvention = CallingConvention.StdCall)]
        static extern uint EApiLibInitialize();

        [DllImport(@"EAPI_Library.dll", EntryPoint = "EApiLibUnInitialize", CallingConvention = CallingConvention.StdCall)]
        static extern uint EApiLibUnInitialize();

        /// <summary>
        /// Initializes the EcIo library, which getMonitorBacklightHours needs; it has the same two
        /// success codes as EApiLibInitialize.
        /// </summary>
        [DllImport(@"ECIOCtrl_Library.dll", EntryPoint = "EcIoInitialize", CallingConvention = CallingConvention.StdCall)]
        static extern uint EcIoInitialize();

        [DllImport(@"ECIOCtrl_Library.dll", EntryPoint = "EcIoUnInitialize", CallingConvention = CallingConvention.StdCall)]
        static extern uint EcIoUnInitialize();

        /// <summary>
        /// Reads a string value by ID into the buffer. The length goes in as the buffer capacity
        /// and is passed by reference, so the library can write back a different length.
        /// </summary>
        [DllImport(@"ECIOCtrl_Library.dll", EntryPoint = "EcIoGetString", CallingConvention = CallingConvention.StdCall)]
        static extern uint EcIoGetString(uint id, StringBuilder buffer, ref uint length);

        /// <summary>
        /// getMonitorBacklightLevel treats this value as being on a 0 to 255 scale when it converts
        /// it to a percentage.
        /// </summary>
        [DllImport(@"EAPI_Library.dll", EntryPoint = "EApiVgaGetBacklightBrightness", CallingConvention = CallingConvention.StdCall)]
        static extern uint EApiVgaGetBacklightBrightness(uint id, [Out] out uint value);

        /// <summary>
        /// A single entry point for all board sensors: the ID picks the reading (temperature, fan
        /// speeds, voltages), and the value comes back by reference as an unsigned integer.
        /// </summary>
        [DllImport(@"EAPI_Library.dll", EntryPoint = "EApiBoardGetValue", CallingConvention = CallingConvention.StdCall)]
        static extern uint EApiBoardGetValue(uint id, ref uint value);


        /// <summary>
        /// Milliseconds since system start, as a 64-bit count that does not wrap the way the 32-bit
        /// GetTickCount does.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetTickCount64")]
        static extern UInt64 GetTickCount64();

        /// <summary>
        /// Field order, field types and every SizeConst together fix the byte layout that
        /// ObsalinGetMonitorByScreenIndex fills, so changing any of them shifts every field after
        /// it. The default struct marshalling turns isPrimary into a 4-byte Win32 BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MONITOR
        {
            public IntPtr hMonitor;                                    // MONITOR Handle
            public Int32 nMonitorIndex;                                // Monitor index number
            public Int32 nObsalinMonitorNumber;                            // OBSALIN monitor number from the ELOMONNO Monitor Label, -1 for non Obsalin Monitor
            public bool   isPrimary;                                   // True = MONITORINFOF_PRIMARY
            public Int32 x;                                            // x-coordinate of the upper-left corner of the display rectangle.
            public Int32 y;                                            // y-coordinate of the upper-left corner of the display rectangle.
            public Int32 width;                                        // Monitor width in pixel
            public Int32 height;                                       // Monitor height in pixel
            public UInt16 scale;                                       // UWP display screen scaling factor as a percentage (ie 150% Display Scale will be 150)
            public UInt32 orientation;                                 // Rotation angle is 90 * orientation. (ie orientation=1, angle = 90)
            /// <summary>
            /// Raw EDID block of up to 1024 bytes; nothing in this class reads it directly.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] edid;
            /// <summary>
            /// Four bytes are reserved, but getMonitorInfo decodes only the first three as ASCII.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] edid_edid_manufature;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] edid_display_name;
            public UInt32 edid_numeric_sn;
            /// <summary>
            /// getMonitorInfo treats this as millimetres and converts it to inches.
            /// </summary>
            public Int32 edid_mon_size;
            public UInt16 edid_prod_code;
            public UInt16 edid_make_year;
            public UInt16 edid_make_week;
            /// <summary>
            /// Each of these three arrays takes 520 elements inline in the struct, so their
            /// SizeConst values also decide where span_mode and the fields after it begin.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 520)]
            public char[] szDeviceID;                                  // Display Device Registry post-EDID ID
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 520)]
            public char[] szDeviceName;                                // Display Device Name
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 520)]
            public char[] szDeviceString;                              // Display Device String
            public SPAN_MODE span_mode;                                // Monitor Span mode
            public UInt32 dwPhysicalMonitors;
            /// <summary>
            /// Private, but it holds its place at the end of the layout so that the struct's total
            /// size matches the native one.
            /// </summary>
            private IntPtr physicalMonitor;
        }

        /// <summary>
        /// Embedded by value inside MONITOR, so its five ints sit inline in that layout; the fields
        /// are private and this class never reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SPAN_MODE
        {
            int row_index;
            int col_index;
            int rows;
            int cols;
            int orient;
        };
        #endregion

        /// <summary>
        /// STATUS_SUCCESS is the value getReport tests before the sensor block, and STATUS_ERROR is
        /// what EApiLibrariesInitialize returns when a call throws, for example when a library DLL
        /// cannot be loaded.
        /// </summary>
        private const UInt32 STATUS_SUCCESS = 0x00;
        private const UInt32 STATUS_ERROR = 0xFFFFC001;
        /// <summary>
        /// Zero success code of the board libraries; this class also uses it to test every
        /// display-library return value.
        /// </summary>
        private const UInt32 EAPI_STATUS_SUCCESS = 0x00;
        /// <summary>
        /// Returned by the init calls when the library was already initialized;
        /// EApiLibrariesInitialize treats it the same as success.
        /// </summary>
        private const UInt32 EAPI_STATUS_INITIALIZED = 0xfffffffeU;
        /// <summary>
        /// Reading IDs for EcIoGetString, EApiVgaGetBacklightBrightness and EApiBoardGetValue; each
        /// getter passes exactly one of them.
        /// </summary>
        private const UInt32 ECIO_ID_PANEL_ON_TIME = 0x090001;
        private const UInt32 EAPI_ID_BACKLIGHT_1 = 0x00000000;
        private const UInt32 EAPI_ID_HWMON_CPU_TEMP = 0x00020000;
        private const UInt32 EAPI_ID_HWMON_FAN_CPU = 0x00022000;
        private const UInt32 EAPI_ID_HWMON_FAN_CPU2 = 0x00022008;
        private const UInt32 EAPI_ID_HWMON_VOLTAGE_12V = 0x00021054;
        private const UInt32 EAPI_ID_HWMON_VOLTAGE_VBAT = 0x00021008;

        /// <summary>
        /// Only getReport takes this lock, so concurrent report builds run one after another and
        /// their updates to the shared maxima and native calls do not interleave.
        /// </summary>
        private static readonly object reportLock = new object();
        /// <summary>
        /// Set only by EApiLibrariesInitialize. While it is false, every board getter skips the
        /// EApi and EcIo calls and either falls back to another source or returns -1.
        /// </summary>
        private static bool bEapiLibraryInitialized = false;
        /// <summary>
        /// Largest readings seen since the process started, -1 until the first successful read.
        /// Only the matching getCpuTemp, getCpuFanSpeed and getCpuFan2Speed update them, and the
        /// getXMax methods only report them.
        /// </summary>
        private static int iCpuTempuratureMax = -1;
        private static int iCpuFanSpeedMax = -1;
        private static int iCpuFan2SpeedMax = -1;

        /// <summary>
        /// Written by the count REST calls when the server answers with success and left unchanged
        /// otherwise. ClientGetDbReportCount and GetComputerReportCount both write m_nReportCount,
        /// so the call that finishes last decides the value.
        /// </summary>
        public static int m_nReportCount = 0;
        public static int m_nComputerCount = 0;

	    /// <summary>
	    /// m_ComputerList receives the two per-hours report fetches, and m_AllComputers receives
	    /// GetComputers and GetNewComputers. Each fetch clears the current list in place and, on
	    /// success, assigns a new list, so a caller still holding the old reference sees it empty.
	    /// </summary>
	    private static List<Report> m_ComputerList = new List<Report>();
	    private static List<Report> m_AllComputers = new List<Report>();

        #region private functions

        /// <summary>
        /// Returns "caption version culture bits" from the WMI operating-system row, the installed
        /// UI culture and the OS bitness, cut to 63 characters. If the query returns several rows,
        /// the last one wins. A null property makes ToString throw, and the catch turns that into
        /// "".
        /// </summary>
        public static string getOsVersion()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem");
            string name = "";
            string version = "";
            try
            {
                foreach (ManagementObject os in searcher.Get())
                {
                    name = os["Caption"].ToString();
                    version = os["Version"].ToString();
                }
                // A whitespace-only caption becomes empty, so the result then starts with the
                // space placed before the version.
                if (string.IsNullOrWhiteSpace(name)) name = "";
                string bit = Environment.Is64BitOperatingSystem ? "64" : "32";
                name = name + ' ' + version + ' ' + CultureInfo.InstalledUICulture.Name + ' ' + bit;
                // Keeps at most 63 characters; the CPU serial, BIOS serial, model and domain
                // getters use the same cap.
                if (name.Length > 63) name = name.Substring(0, 63);
                return name;
            }
            catch { return ""; }
        }

        public static string getFileVer(String file)
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(file);
            return fvi.FileMajorPart.ToString() + "." +
                  fvi.FileMinorPart.ToString() + "." +
                  fvi.FileBuildPart.ToString() + "." +
                  fvi.FilePrivatePart.ToString();
        }

        /// <summary>
        /// Returns the version text the native call wrote, or "" when the call returns false.
        /// </summary>
        public static string getTouchDriverVersion()
        {
            StringBuilder sb = new StringBuilder("", 32);

            if (ObsalinGetMtDriverVersion(sb)) {
                return (sb.ToString());
            }
            else return "";
        }

        /// <summary>
        /// Shortens each USB hardware ID and caps the list at 1023 characters; any exception,
        /// including a failure to load the native library, gives "".
        /// </summary>
        public static string getUsbDeviceList()
        {
            try
            {
                StringBuilder sb = new StringBuilder("", 2048);
                ObsalinGetUsbDeviceList(sb, 2047);
                string list = sb.ToString();
                // In emulation mode on screen 0, only the first of the two listed IDs found in the
                // text is replaced with the starred ID; if both are present, the second is left as
                // it is.
                if (ObsalinIsEmulationMode(0))
                {
                    if (list.Contains("VID_04E7&PID_0020")) list = list.Replace("VID_04E7&PID_0020", "VID_04E7&PID_0028*"); else if (list.Contains("VID_04E7&PID_0027")) list = list.Replace("VID_04E7&PID_0027", "VID_04E7&PID_0028*");
                }
                // These four replacements turn "USB\VID_1234&PID_5678&REV_0100" into "1234:5678
                // Rev0100", and an interface suffix "&MI_00" into " MI00".
                string listreplaced = list.Replace("USB\\VID_", "");
                listreplaced = listreplaced.Replace("&PID_", ":");
                listreplaced = listreplaced.Replace("&REV_", " Rev");
                listreplaced = listreplaced.Replace("&MI_", " MI");
                listreplaced = listreplaced.Substring(0, Math.Min(listreplaced.Length, 1023));
                return listreplaced;
            }
            catch { return ""; }
        }

        /// <summary>
        /// For each screen, appends one block of "Label:value \n" lines: EDID maker, year, week and
        /// size when the monitor lookup succeeds, then firmware, part number, serial, power and
        /// humidity, each showing "n/a" on failure. A blank line separates screens, and the total
        /// is cut to 1023 characters. Any other exception shows a message box and returns "".
        /// </summary>
        public static string getMonitorInfo()
        {
            try
            {
                string monInfo = "";
                // One MONITOR is reused for every screen. A failed lookup leaves the EDID lines
                // out for that screen rather than repeating the previous screen's values.
                MONITOR m = new MONITOR();
                int nDisplayCount = ObsalinGetScreenCount();

                for (int nScreenIndex = 0; nScreenIndex < nDisplayCount; ++nScreenIndex)
                {
                    try
                    {
                        // A NullReferenceException in this block is shown in a message box, and
                        // the loop still goes on to the firmware and other lines for the same
                        // screen.
                        if (ObsalinGetMonitorByScreenIndex(nScreenIndex, ref m))
                        {
                            monInfo += "Maker:" + Encoding.ASCII.GetString(m.edid_edid_manufature, 0, 3) + " \n";
                            monInfo += "Year:" + m.edid_make_year.ToString() + " \n";
                            monInfo += "Week:" + m.edid_make_week.ToString() + " \n";
                            // edid_mon_size is divided by 25.4, which converts millimetres to
                            // inches, and formatting to "0.0" rounds it. For example, 546 gives
                            // 21.496, which formats as "21.5".
                            monInfo += "Size:" + (m.edid_mon_size / 25.4).ToString("0.0") + " \n";
                        }
                    }catch (NullReferenceException e1) { MessageBox.Show(e1.Message); }
                    // Firmware bytes 2 and 5 print as "FwVer:2.5".
                    byte version = 0, revision = 0;
                    if (ObsalinVideoGetFirmwareVersion(nScreenIndex, ref version, ref revision) == EAPI_STATUS_SUCCESS)
                    {
                        monInfo += "FwVer:" + string.Format("{0}.{1}", version, revision) + " \n";
                    }
                    else
                    {
                        monInfo += "FwVer:n/a" + " \n";
                    }

                    // The whole 64-byte buffer is decoded and every NUL removed, so text that
                    // follows an embedded NUL is kept and joined to the text before it.
                    Byte[] szPN = new Byte[64];
                    if (ObsalinVideoGetPN(nScreenIndex, szPN, 64) == EAPI_STATUS_SUCCESS)
                    {
                        string szPartNumber = Encoding.UTF8.GetString(szPN, 0, szPN.Length);
                        szPartNumber = szPartNumber.Replace("\0", string.Empty);
                        monInfo += "ObsalinPN:" + szPartNumber + " \n";
                    }
                    else
                    {
                        monInfo += "ObsalinPN:n/a" + " \n";
                    }

                    Byte[] szSN = new Byte[64];
                    if (ObsalinVideoGetSN(nScreenIndex, szSN, 64) == EAPI_STATUS_SUCCESS)
                    {
                        string szSerialNumber = Encoding.UTF8.GetString(szSN, 0, szSN.Length);
                        szSerialNumber = szSerialNumber.Replace("\0", string.Empty);
                        monInfo += "ObsalinSN:" + szSerialNumber + " \n";
                    }
                    else
                    {
                        monInfo += "ObsalinSN:n/a" + " \n";
                    }

                    uint currValue = 0;
                    uint maxValue = 0;
                    double power = 0;
                    // Only the low 16 bits of the current value are kept and divided by 100. For
                    // example, 0x00011388 keeps 0x1388 = 5000, which prints as "ObsalinPower:50".
                    if (ObsalinVideoGetVCPFeature(nScreenIndex, 0xb4, ref currValue, ref maxValue) == EAPI_STATUS_SUCCESS)
                    {
                        currValue = currValue & 0x0000FFFF;
                        power = (double)currValue / 100;
                        monInfo += "ObsalinPower:" + power.ToString() + " \n";
                    }
                    else
                    {
                        monInfo += "ObsalinPower:n/a" + " \n";
                    }

                    // The humidity value is printed exactly as the library returns it, with no
                    // scaling.
                    UInt32 humidity = 0;
                    if (ObsalinVideoGetHumidity(nScreenIndex, ref humidity) == EAPI_STATUS_SUCCESS)
                    {
                        monInfo += "Humidity:" + humidity.ToString() + " \n";
                    }
                    else
                    {
                        monInfo += "Humidity:n/a" + " \n";
                    }
                    monInfo += "\n"; // one extra Carriage Return between multiple displays
                }
                // Table field supports only 1023 char.
                if (monInfo.Count() > 1023) monInfo = monInfo.Substring(0, 1023);
                return monInfo;
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns the first IPv4 address in the order DNS lists them for this host's name,
        /// skipping IPv6 entries; it returns "" when there is none or when the lookup throws.
        /// </summary>
        public static string getComputerIp()
        {
            try
            {
                IPHostEntry Host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in Host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
                return ""; 
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Uses the first processor instance only. A null processorID gives "", and so do no
        /// instances at all or a WMI failure.
        /// </summary>
        private static string getCpuSn()
        {
            string sn = string.Empty;
            try {
                ManagementClass mc = new ManagementClass("win32_processor");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    var processorId = mo.Properties["processorID"].Value;
                    if (processorId != null) 
                        sn = processorId.ToString();
                    else sn = "";
                    // Stops after the first processor, so on a multi-socket machine the other
                    // processors' IDs are ignored.
                    break;
                }
                if (sn.Length > 63) sn = sn.Substring(0, 63);
                return sn;
            }
            catch { return ""; }
        }

        #endregion

        #region Obsalin RptApi exposed functions

        /// <summary>
        /// Returns the BIOS serial with NULs removed and capped at 63 characters, falling back to
        /// the CPU ID when Report.isValidComputerSn rejects it.
        /// </summary>
        public static string getComputerSn()
        {
            try
            {
                ManagementClass mc = new ManagementClass("Win32_BIOS");
                ManagementObjectCollection moc = mc.GetInstances();
                // With no BIOS instance, FirstOrDefault gives null and the next line throws; the
                // catch then returns "" without trying the CPU fallback.
                ManagementObject mo = moc.OfType<ManagementObject>().FirstOrDefault();
                var sn = mo.Properties["SerialNumber"].Value.ToString().Replace("\0", string.Empty);
                if (sn.Length > 63) sn = sn.Substring(0,63);

                // The fallback is itself capped at 63 characters and can be "" as well.
                if (!Report.isValidComputerSn(sn)) sn = getCpuSn(); // invalid BIOS SN, use CPU SN

                return sn;
            }
            catch { return ""; }
        }

        // Computer make and model seems same.
        public static string getComputerModel()
        {
            try
            {
                // Reads Name from the first Win32_ComputerSystemProduct instance, strips NULs and
                // caps it at 63 characters; any failure, including a missing instance, gives "".
                ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct");
                ManagementObjectCollection moc = mc.GetInstances();
                ManagementObject mo = moc.OfType<ManagementObject>().FirstOrDefault();
                var name = mo.Properties["Name"].Value.ToString().Replace("\0", string.Empty);
                if (name.Length > 63) name = name.Substring(0, 63);

                return name;
            }
            catch { return ""; }
        }

        /// <summary>
        /// use OBSALIN video mydll API to get Monitor name, 
        /// </summary>
        /// <returns></returns>
        public static string getMonitorModel()
        {
            Byte[] szDisplayName = new Byte[64];
            try
            {
                // A single call with no screen index fills the 64-byte buffer; the result is UTF-8
                // decoded with the NUL padding stripped, or "" on a non-zero status or an
                // exception.
                if (ObsalinVideoGetDisplayNamesByEdid(szDisplayName, 64) == EAPI_STATUS_SUCCESS)
                {
                    string szMonitorDesc = Encoding.UTF8.GetString(szDisplayName, 0, szDisplayName.Length);
                    szMonitorDesc = szMonitorDesc.Replace("\0", string.Empty); return szMonitorDesc;
                }
                else return "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// use OBSALIN video mydll API to get Monitor SN
        /// </summary>
        /// <returns></returns>
        public static string getMonitorAsciiSn(int nScreenIndex)
        {
            // Serial number for the given screen, decoded and stripped the same way as in
            // getMonitorInfo; it returns "" on failure. getReport asks for screen 0.
            try {
                Byte[] szSN = new Byte[64];
                if (ObsalinVideoGetSN(nScreenIndex, szSN, 64) == EAPI_STATUS_SUCCESS)
                {
                    string szSerialNumber = Encoding.UTF8.GetString(szSN, 0, szSN.Length);
                    szSerialNumber = szSerialNumber.Replace("\0", string.Empty);
                    return szSerialNumber;
                }
                else return "";
            }
            catch { return ""; }
        }

        public static string getComputerOnHours()
        {
            ulong tick = GetTickCount64();
            // Integer division by 3,600,000 rounds down to whole hours, so 9,000,000 ms since
            // start gives "2".
            tick /= (60 * 60 * 1000);
            return tick.ToString();
        }

        public static string getComputerName()
        {
            // Returns the machine name, or "" when it is null or empty.
            if (Environment.MachineName != null && Environment.MachineName.Length > 0) return Environment.MachineName;
            else return "";
        }

        public static string getComputerDomain()
        {
            // Returns the domain name capped at 63 characters, or "" when it is null or empty.
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (domain != null)
            {
                if (domain.Length > 63) domain = domain.Substring(0, 63);
                if (domain.Length > 0) return domain;
            }
            return "";
        }

        public static string getTimeZone()
        {
            // Always returns the standard-time name, even while daylight saving time is in effect.
            return System.TimeZone.CurrentTimeZone.StandardName;
        }

        /// <summary>
        /// With the board libraries initialized, the hours come from the EcIo panel on-time string;
        /// otherwise they come from the first screen whose on-time query succeeds. The result is
        /// "-1" when nothing succeeds or parsing throws.
        /// </summary>
        public static string getMonitorBacklightHours()
        {
            string backlightHours = "-1";
            UInt32 ret = 0;
            StringBuilder panelTimeBuffer = new StringBuilder(255);
            UInt32 lenBuffer = 255;
            UInt32 totalOnTime = 0;
            UInt32 backlightOnTime = 0;

            try
            {
                if (bEapiLibraryInitialized)   // EApiLibraries already initialized not via EApi.exe 
                {
                    ret = EcIoGetString(ECIO_ID_PANEL_ON_TIME, panelTimeBuffer, ref lenBuffer);
                    if(ret == EAPI_STATUS_SUCCESS)
                    {                        
                        string panelTime = panelTimeBuffer.ToString();
                        // Reads the first two colon-separated fields as days and hours, so "3:05"
                        // gives 3 * 24 + 5 = 77. Fewer than two fields, or non-numeric text,
                        // throws and the method returns "-1".
                        var t_split = panelTime.Split(':');
                        var str_days = t_split[0].Trim();
                        var str_hours = t_split[1].Trim();
                        var onDays = System.Convert.ToInt32(str_days);
                        var onHours = System.Convert.ToInt32(str_hours);
                        onHours += (onDays * 24);
                        backlightHours = onHours.ToString();
                    }
                } 
                else
                {
                    int nDisplayCount = ObsalinGetScreenCount();
                    // Screens are tried from index 0, and the first success ends the loop; when no
                    // screen succeeds, backlightHours stays "-1".
                    for (int nScreenIndex = 0; nScreenIndex < nDisplayCount; ++nScreenIndex)
                    {
                        // The display library counts the backlight on-time in minutes; like the
                        // EcIo path above, it is reported in whole hours.
                        ret = ObsalinVideoGetOnTime(nScreenIndex, ref totalOnTime, ref backlightOnTime);
                        if (ret == EAPI_STATUS_SUCCESS)
                        {
                            // Integer division drops the remaining minutes, so 425 minutes gives
                            // 7.
                            backlightHours = (backlightOnTime / 60).ToString();  // OnTime = 475 minutes, BackLightOnTime = 425 minutes (ObsalinControlPannel Monitor47 above there)
                            break;  // assuming only display-1 is backlight, other displays are just monitor and usually no fixed backlight.
                                    // ObsalinMyTouch.dll: display#1 is "DISPLAY-PRIMARY" only.
                                    // Display-2, 3, etc when attached are not an actual backlight
                                    // display (most likely a mirrored monitor so not reliable to query back light)
                        }
                    }
               }
            }
            catch
            {
                return "-1";
            }
            return backlightHours;
        }

        /// <summary>
        /// Tries three sources in order: the EApi backlight as a percentage (only when the
        /// libraries are initialized and the read succeeds), then the display library's brightness
        /// for nScreenIndex, then the first WMI brightness instance with a value of 0 or more. It
        /// returns "-1" when all fail or any step throws.
        /// </summary>
        public static string getMonitorBacklightLevel(int nScreenIndex)
        {
            try
            {
                if (bEapiLibraryInitialized)   // EApiLibraries already initialized not via EApi.exe 
                {
                    UInt32 backlight = 0;
                    if (EApiVgaGetBacklightBrightness(EAPI_ID_BACKLIGHT_1, out backlight) == EAPI_STATUS_SUCCESS)
                    {
                        // Scales 0..255 to a percentage and rounds half up by adding 0.5 before
                        // truncating: 128 gives 50.196 + 0.5, which becomes 50, and 255 gives
                        // 100.5, which becomes 100.
                        backlight = (UInt32)(((double)backlight / 255) * 100 + 0.5);
                        return backlight.ToString();
                    }
                }
                // Reached when the libraries are not initialized or the EApi read fails;
                // nScreenIndex is used only from here on.
                UInt32 brightness = 0;
                // return true for all display (0,1,...) if no backlight, return false/0 (VGA no signal) if any display has a backlight
                if (ObsalinVideoGetBrightness(nScreenIndex, ref brightness) == EAPI_STATUS_SUCCESS) return brightness.ToString();
                else 
                {
                    // A value that int.Parse cannot read throws, and the outer catch returns "-1".
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "Select * From WmiMonitorBrightness");
                    foreach (ManagementObject m in searcher.Get())
                    {
                        string val = m["CurrentBrightness"].ToString();
                        if (int.Parse(val) >= 0) return val;
                    }
                    return "-1";
                }
            }
            catch { return "-1"; }
        }

        /// <summary>
        /// Reads the board sensor when the libraries are initialized. If that gives nothing, it
        /// reads the WMI thermal zone instead, and -1 means both failed. Each result of 0 or more
        /// can raise the shared maximum.
        /// </summary>
        public static int getCpuTemp()
        {
            int cpuCore = -1;
            UInt32 ret = 0;
            UInt32 temperature = 0;

            try
            {
                if(bEapiLibraryInitialized)   // EApiLibraries already initialized not via EApi.exe 
                {
                    // A reading of 3000 gives (3000 - 2732) / 10.0 = 26.8, which Convert.ToInt32
                    // rounds to 27.
                    ret = EApiBoardGetValue(EAPI_ID_HWMON_CPU_TEMP, ref temperature);
                    if (ret == EAPI_STATUS_SUCCESS)
                    {
                        // Celcius = (Kelvin * 10) - 273.15, just here x10 of degrees
                        cpuCore = System.Convert.ToInt32((temperature - 2732) / (double)10);
                        if (iCpuTempuratureMax < cpuCore) iCpuTempuratureMax = cpuCore; 
                    }
                }
            } catch { cpuCore = -1; } // qN, QN.10, and QN.20  both do not have ECIO or EAPI functions!

            // ECIO and EAPI is not available, use other means and we still need obsalin_da for touch monitor
            if (cpuCore == -1)   // or ECIO only works on industrial PC not on ObsalinEdge (bleuscreen)
            {  // disable proprietary function lower to higher, until it can catch right tempurature
                try
                {
                    // If there are several thermal zones, the last one enumerated wins. The
                    // division is integer division, so 3032 gives 300 / 10 = 30 and 3039 also
                    // gives 30.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "Select * From MSAcpi_ThermalZoneTemperature");
                    foreach (ManagementObject m in searcher.Get())
                    {
                        // returns Decikelvin, so convert
                        // Celcius = (Kelvin * 10) - 273.15, just here x10 of degrees
                        cpuCore = System.Convert.ToInt32(System.Convert.ToDouble(m.GetPropertyValue("CurrentTemperature").ToString()) - 2732) / 10;
                    }
                }
                catch (Exception) { return -1; }    // not available, just return -1
            }
            // Runs after both paths, so the maximum also tracks WMI readings; a result of -1 can
            // never lower it, because the maximum starts at -1.
            if (iCpuTempuratureMax < cpuCore) iCpuTempuratureMax = cpuCore;
            return cpuCore;
        }

        /// <summary>
        /// Returns only the highest value earlier getCpuTemp calls saw, so it stays -1 until
        /// getCpuTemp has returned a reading.
        /// </summary>
        public static int getCpuTempMax()
        {
            return iCpuTempuratureMax;
        }

        /// <summary>
        /// RPM from the board's first CPU fan sensor, or -1 when the libraries are not initialized,
        /// the read fails or it throws.
        /// </summary>
        public static int getCpuFanSpeed()
        {
            int cpuFanSpeed = -1;
            UInt32 ret = 0;
            UInt32 cpuFan1Speed = 0;

            try
            {
                if (bEapiLibraryInitialized)
                {
                    ret = EApiBoardGetValue(EAPI_ID_HWMON_FAN_CPU, ref cpuFan1Speed) ;
                    if (ret == EAPI_STATUS_SUCCESS)
                    {
                        cpuFanSpeed = System.Convert.ToInt32(cpuFan1Speed);
                        if (iCpuFanSpeedMax < cpuFanSpeed) iCpuFanSpeedMax = cpuFanSpeed;
                    }
                }
            }
            catch { return -1; }
            // Repeats the update on the path where the board read was skipped; with cpuFanSpeed at
            // -1, it leaves the maximum unchanged.
            if (iCpuFanSpeedMax < cpuFanSpeed) iCpuFanSpeedMax = cpuFanSpeed;
            return cpuFanSpeed;
        }

        public static int getCpuFanSpeedMax()
        {
            return iCpuFanSpeedMax;
        }

        /// <summary>
        /// Same as getCpuFanSpeed for the second fan sensor; here the maximum is updated only once,
        /// after the read.
        /// </summary>
        public static int getCpuFan2Speed()
        {
            int cpuFan2Speed = -1;
            UInt32 ret = 0;
            UInt32 fanSpeed = 0;

            try
            {
                if (bEapiLibraryInitialized)
                {
                    ret = EApiBoardGetValue(EAPI_ID_HWMON_FAN_CPU2, ref fanSpeed);
                    if (ret == EAPI_STATUS_SUCCESS)
                    {
                        cpuFan2Speed = System.Convert.ToInt32(fanSpeed);
                    }
                }
            }
            catch { return -1; }
            if (iCpuFan2SpeedMax < cpuFan2Speed) iCpuFan2SpeedMax = cpuFan2Speed;
            return cpuFan2Speed;
        }

        public static int getCpuFan2SpeedMax()
        {
            return iCpuFan2SpeedMax;
        }

        /// <summary>
        /// Converts millivolts to volts: 12100 gives 12.1. It returns -1 when the libraries are not
        /// initialized or the read fails.
        /// </summary>
        public static double getDcInputVoltage()
        {
            double dcInVolt = -1;
            UInt32 ret = 0;
            UInt32 milliVolts = 0;

            try
            {
                if (bEapiLibraryInitialized)
                {
                    ret = EApiBoardGetValue(EAPI_ID_HWMON_VOLTAGE_12V, ref milliVolts);
                    if (ret == EAPI_STATUS_SUCCESS)
                    {
                        dcInVolt = ((double)milliVolts) / 1000;
                    }
                }
            }
            catch { return -1; }
            return dcInVolt;
        }

        /// <summary>
        /// Same conversion for the CMOS battery sensor: 3012 mV gives 3.012, which getReport
        /// formats as "3.0".
        /// </summary>
        public static double getCmosBatteryVoltage()
        {
            double cmosVolt = -1;
            UInt32 ret = 0;
            UInt32 milliVolts = 0;

            try
            {
                if (bEapiLibraryInitialized)
                {
                    ret = EApiBoardGetValue(EAPI_ID_HWMON_VOLTAGE_VBAT, ref milliVolts);
                    if (ret == EAPI_STATUS_SUCCESS)
                    {
                        cmosVolt = ((double)milliVolts) / 1000;
                    }
                }
            }
            catch { return -1; }
            return cmosVolt;
        }

        /// <summary>
        /// Adds up the per-screen counts; it returns -1 when no screen is reported or a native call
        /// throws, and 0 when every screen reports 0.
        /// </summary>
        public static long getTouchCount()
        {
            long totalCnt = -1;
            try
            {
                int nDisplayCount = ObsalinGetScreenCount();
                if (nDisplayCount <= 0) return -1;
                totalCnt = 0;
                for (int nScreenIndex = 0; nScreenIndex < nDisplayCount; ++nScreenIndex)
                {
                    totalCnt += (long)ObsalinGetPhysicalTouchCount(nScreenIndex);
                }
            } catch { return -1; }
            return totalCnt;
        }

		/// <summary>
		/// Writes the same count to every screen and returns true once the loop finishes, false
		/// when there are no screens or a call throws.
		/// </summary>
		public static bool setTouchCount(UInt64 count)
		{
			try
			{
				int nDisplayCount = ObsalinGetScreenCount();
				if (nDisplayCount <= 0) return false;
				for (int nScreenIndex = 0; nScreenIndex < nDisplayCount; ++nScreenIndex)
				{
					ObsalinSetPhysicalTouchCount(nScreenIndex, count);
				}
				return true;
			}
			catch { return false; }
		}

		public static int getReportInterval()
        {
            // A missing key makes AppSettings return null, which Convert.ToInt32 turns into 0;
            // non-numeric text throws FormatException to the caller.
            return System.Convert.ToInt32(ConfigurationManager.AppSettings["ReportIntervalInMinutes"]);
        }

        public static string getReportFormat()
        {
            // Used as the path segment after "api/Report/" in every REST call below, so changing
            // it changes all server routes at once.
            return "1.0";
        }
        public static int getRefreshInterval()
        {
            // Same conversion as getReportInterval: a missing key gives 0.
            return System.Convert.ToInt32(ConfigurationManager.AppSettings["RefreshIntervalInMinutes"]);
        }

        public static string getObsalinReportingServerUrl()
        {
            // Returns null when the key is missing.
            return ConfigurationManager.AppSettings["ObsalinReportingServerUrl"];
        }
        #endregion

        /// <summary>
        /// Initializes EApi and then EcIo, and sets bEapiLibraryInitialized only when both accept.
        /// It returns 0 on success, the failing library's code otherwise (EcIo is not attempted if
        /// EApi fails), or STATUS_ERROR if either call throws.
        /// </summary>
        public static UInt32 EApiLibrariesInitialize()
        {
            UInt32 ret = 999;  // 999 indicates db_library had problem
            try
            {
                ret = EApiLibInitialize();  // either 0 or 0xfffffffe (already initialzied by EApi.exe)
                // The "already initialized" code counts as success, so calling this again, or
                // after another process has initialized the library, still enables the board
                // getters.
                if (ret == EAPI_STATUS_SUCCESS || ret == EAPI_STATUS_INITIALIZED)
                {
                    bEapiLibraryInitialized = true;
                    ret = EAPI_STATUS_SUCCESS;
                }
                else
                {
                    bEapiLibraryInitialized = false;
                    return ret;
                }
                // If EcIo fails here, the flag is reset to false even though EApi itself came up,
                // so all board getters fall back.
                ret = EcIoInitialize();    // either 0 or 0xfffffffe (already initialzied by EApi.exe)
                if (ret == EAPI_STATUS_SUCCESS || ret == EAPI_STATUS_INITIALIZED)
                {
                    bEapiLibraryInitialized = true;
                    ret = EAPI_STATUS_SUCCESS;
                }
                else
                {
                    bEapiLibraryInitialized = false;
                    return ret;
                }
            }
            catch (Exception e)
            {
                Log.e("EApiLibrariesInitialize(): failed Exception, err: {0}", e.Message);
                return ObsalinApi.STATUS_ERROR;
            }
            return ret;
        }

        /// <summary>
        /// Releases EApi and then EcIo, returning only EcIo's status; it does not change
        /// bEapiLibraryInitialized.
        /// </summary>
        public static UInt32 EApiLibrariesUnInitialize()
        {
            EApiLibUnInitialize();
            return EcIoUnInitialize();
        }

        /// <summary>
        /// Builds one Report by calling every getter in turn under reportLock, then sets the
        /// verifier last. It returns null if the sensor block throws; other exceptions are rethrown
        /// to the caller.
        /// </summary>
        public static Report getReport()
        {
            try
            {
                lock (reportLock)
                {
                    UInt32 ret = 0;
                    Report rpt = new Report();

                    rpt.ComputerSn = getComputerSn();

                    rpt.ComputerModel = getComputerModel();

                    rpt.MonitorModel = getMonitorModel();

                    rpt.MonitorSn = getMonitorAsciiSn(0);

                    rpt.Timestamp = Report.getTimestamp();

                    rpt.ComputerName = getComputerName();

                    rpt.ComputerDomain = getComputerDomain();

                    rpt.ComputerIp = getComputerIp();

                    rpt.OsVersion = getOsVersion();

                    rpt.TouchDriverVersion = getTouchDriverVersion();

                    rpt.UsbDeviceList = getUsbDeviceList();

                    rpt.MonitorInfo = getMonitorInfo();

                    rpt.TimeZone = getTimeZone();

                    // A failed touch count shows up as the string "-1".
                    rpt.TouchCount = getTouchCount().ToString();

                    rpt.ReportInterval = getReportInterval().ToString();

                    rpt.ReportFormat = getReportFormat();

                    rpt.Status = "0";  // unused

                    rpt.MonitorBacklightHours = getMonitorBacklightHours();

                    rpt.MonitorBacklightLevel = getMonitorBacklightLevel(0);

                    rpt.ComputerOnHours = getComputerOnHours();

                    try
                    {
                        if (ret == STATUS_SUCCESS)
                        {
                            // getCpuTemp runs before getCpuTempMax, and each fan getter before its
                            // maximum, so each maximum already includes the current reading.
                            rpt.CpuTemp = getCpuTemp().ToString();

                            rpt.CpuTempMax = getCpuTempMax().ToString();

                            rpt.CpuFanSpeed = getCpuFanSpeed().ToString();

                            rpt.CpuFanSpeedMax = getCpuFanSpeedMax().ToString();

                            rpt.CpuFan2Speed = getCpuFan2Speed().ToString();

                            rpt.CpuFan2SpeedMax = getCpuFan2SpeedMax().ToString();

                            // The "0.0" format turns a failed read of -1 into "-1.0", and 12.1
                            // into "12.1".
                            rpt.DcInputVoltage = getDcInputVoltage().ToString("0.0");

                            rpt.CmosBatteryVoltage = getCmosBatteryVoltage().ToString("0.0");
                        }
                    }
                    catch (Exception) { return null; }

                    // The verifier is computed from the filled report, so it comes after every
                    // field; a field set after this call would not be seen by it.
                    rpt.ReportVerifier = Report.getDecoratedReportVerifier(rpt);
					return rpt;
                }
            }
            catch { throw; }
        }

        #region ObsalinReport(Server) Web/Rest API Functions

        /// <summary>
        /// Clients are keyed by the exact URL string, so URLs that differ only in case or in a
        /// trailing slash get separate clients.
        /// </summary>
        private static readonly Dictionary<string, HttpClient> m_Clients = new Dictionary<string, HttpClient>();

        /// <summary>
        /// Returns the cached client for ServerUrl, or creates it with a JSON Accept header, a
        /// Basic Authorization header and a 600-second timeout. Callers pass relative paths, which
        /// resolve against BaseAddress; a base whose last path segment has no trailing slash loses
        /// that segment when it is combined with them.
        /// </summary>
        private static HttpClient initClient(string ServerUrl)
        {
            // One client per server URL is made on first use and shared by all later calls.
            lock (m_Clients)
            {
                HttpClient client;
                if (m_Clients.TryGetValue(ServerUrl, out client)) return client;
                client = new HttpClient();
                client.BaseAddress = new Uri(ServerUrl);
                client.DefaultRequestHeaders.Accept.Clear();
                // A request still running after 600 seconds ends in a TaskCanceledException, which
                // the catch blocks below handle.
                client.Timeout = TimeSpan.FromSeconds(600); // set to large value

                // HTTP-Basic-Authentication support
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The Base64 text encodes a fixed "user:password" string, with the bytes taken
                // from Encoding.Default (the system's ANSI code page) rather than UTF-8.
                string authenticationString = Convert.ToBase64String(Encoding.Default.GetBytes("REPORT_CLIENT_USER:REPORT_CLIENT_PASSWORD"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authenticationString);

                m_Clients[ServerUrl] = client;
                return client;
            }
        }

        /// <summary>
        /// GETs the total report count and stores it in m_nReportCount; a non-success status leaves
        /// the field unchanged without any message.
        /// </summary>
        public static async Task ClientGetDbReportCount(string ServerUrl)
        {
            HttpClient client = initClient(ServerUrl);
            try
            {   // REST API - void
                HttpResponseMessage response = await client.GetAsync("api/Report/" + ObsalinApi.getReportFormat() + "/ReportCount/all");
                if (response.IsSuccessStatusCode)
                {
                    m_nReportCount = await response.Content.ReadAsAsync<int>();
                }
            }
            catch (Exception e) { MessageBox.Show(e.Message, "ClientGetDbReportCount: GetAsync(api/Report/" + ObsalinApi.getReportFormat() + "/ReportCount/all failed"); }
        }

        /// <summary>
        /// GETs the distinct computer count into m_nComputerCount; it beeps once on every path, in
        /// addition to any error message.
        /// </summary>
        public static async Task ClientGetDbComputerCount(string ServerUrl)
        {
            HttpClient client = initClient(ServerUrl);
            try
            {   // REST API - void
                HttpResponseMessage response = await client.GetAsync("api/Report/" + ObsalinApi.getReportFormat() + "/ComputerCount");
                if (response.IsSuccessStatusCode)
                {
                    m_nComputerCount = await response.Content.ReadAsAsync<int>();
                }
            }
            catch (Exception e) { MessageBox.Show(e.Message, "ClientGetDbReportCount: GetAsync(api/Report/" + ObsalinApi.getReportFormat() + "/ReportCount/all failed"); }
            finally { SystemSounds.Beep.Play(); }
        }

        /// <summary>
        /// GETs the report count for one computer over the given hours and writes it to the same
        /// m_nReportCount that ClientGetDbReportCount uses.
        /// </summary>
        public static async Task GetComputerReportCount(string ServerUrl, string ComputerSn, int nReportPeriodInHours)
        {
            HttpClient client = initClient(ServerUrl);
            try
            {   // REST API - void
                // ComputerSn is concatenated into the path without escaping, so a serial
                // containing "/" or "?" changes the route.
                HttpResponseMessage response = await client.GetAsync("api/Report/" + ObsalinApi.getReportFormat() + "/ReportCount/" + ComputerSn + "/" + nReportPeriodInHours.ToString());
                if (response.IsSuccessStatusCode)
                {
                    m_nReportCount = await response.Content.ReadAsAsync<int>();
                }
            }
            catch (Exception e) { MessageBox.Show(e.Message, "GetReportCount: GetAsync(api/Report/" + ObsalinApi.getReportFormat() + "/ReportCount/" + ComputerSn + " / " + nReportPeriodInHours.ToString() + " failed with Exception"); }
        }

        /// <summary>
        /// Returns the live list reference, which GetComputers and GetNewComputers first clear and
        /// then replace.
        /// </summary>
        public static List<Report> GetAllComputers()
        {
	        return m_AllComputers;
        }

        /// <summary>
        /// Returns the live list reference, which the two per-hours fetches first clear and then
        /// replace, so call it again after awaiting a fetch.
        /// </summary>
        public static List<Report> GetComputerList() {
            // CACHE_MEMBER_ACCESS, must be protected by lock before access
            return m_ComputerList;
        }

        /// <summary>
        //  API to get list of all new computers in the specified hour 
        //  within the database
        /// </summary>
        /// <returns></returns>
        public static async Task GetNewComputers(string ServerUrl, int nHours)
        {
            // Empties m_AllComputers, then on success replaces it with the server's new-computers
            // list for the last nHours. On a failed status or an exception it shows a message and
            // the list stays empty.
            if (m_AllComputers != null)
                m_AllComputers.Clear();
            else
                m_AllComputers = new List<Report>();

            HttpClient client = initClient(ServerUrl);
            var cts = new CancellationTokenSource();
            try
            {
                // REST API - return new m_AllComputers[], from Database
                HttpResponseMessage response = await client.GetAsync("api/Report/" + ObsalinApi.getReportFormat() + "/NewComputers/" + nHours.ToString());
                // The deserialized list is a new object assigned to the field, not added to the
                // list cleared above.
                if (response.IsSuccessStatusCode)
                {
                    // Parse the response body.
                    m_AllComputers = await response.Content.ReadAsAsync<List<Report>>();
                }
                else
                {
                    SystemSounds.Beep.Play();
                    MessageBox.Show("RestApi.cs: GetComputers(): " +
                                    "ReasonPhrase: " + response.ReasonPhrase +
                                    ", StatusCode = " + response.StatusCode.ToString(), "GetNewComputers");
                }
            }
            catch (HttpRequestException e) { SystemSounds.Beep.Play(); MessageBox.Show(e.Message, "GetNewComputers"); }
            catch (System.Threading.Tasks.TaskCanceledException e)
            {
                if (e.CancellationToken == cts.Token)
                {
                    SystemSounds.Beep.Play();
                }
                else
                {
                    SystemSounds.Beep.Play();
                }
                MessageBox.Show(e.Message, "GetNewComputers()");  // For debugging
            }
            catch (Exception e) { SystemSounds.Beep.Play(); MessageBox.Show(e.Message, "GetNewComputers()"); }
            finally
            {
                // The finally beep adds to the catch beep, so a failure produces two beeps and a
                // success produces one.
                SystemSounds.Beep.Play();
            }
        }

        /// <summary>
        //  API to get list of all computer report
        /// </summary>
        /// <returns></returns>
        public static async Task GetComputers(string ServerUrl, int nHours)
        {
	        // Same flow as GetNewComputers, but on the "Computers/{nHours}" route, filling
	        // m_AllComputers with every computer's reports.
	        if (m_AllComputers != null)
		        m_AllComputers.Clear();
	        else
		        m_AllComputers = new List<Report>();

	        HttpClient client = initClient(ServerUrl);
            var cts = new CancellationTokenSource();
            try
            {
                // REST API - return new m_AllComputers[], from Database
                HttpResponseMessage response = await client.GetAsync("api/Report/" + ObsalinApi.getReportFormat() + "/Computers/" + nHours.ToString());
                if (response.IsSuccessStatusCode)
                {
                    // Parse the response body.
                    m_AllComputers = await response.Content.ReadAsAsync<List<Report>>();
                }
                else
                {
                    SystemSounds.Beep.Play();
                    MessageBox.Show("RestApi.cs: GetComputers(): " +
                                    "ReasonPhrase: " + response.ReasonPhrase +
                                    ", StatusCode = " + response.StatusCode.ToString(), "GetComputers");
                }
            }
            catch (HttpRequestException e) { SystemSounds.Beep.Play(); MessageBox.Show(e.Message, "GetComputers()"); }
            catch (System.Threading.Tasks.TaskCanceledException e)
            {
                if (e.CancellationToken == cts.Token)
                {
                    SystemSounds.Beep.Play();
                }
                else
                {
                    SystemSounds.Beep.Play();
                }
                MessageBox.Show(e.Message, "GetComputers()");  // For debugging
            }
            catch (Exception e) { SystemSounds.Beep.Play(); MessageBox.Show(e.Message, "GetComputers()"); }
            finally { SystemSounds.Beep.Play(); }
        }

        /// <summary>
        //  API to get list of all computer reports in the specified hours 
        //  within the database
        /// </summary>
        /// <returns></returns>
        public static async Task ClientGetAllReportsFromLastHours(string ServerUrl, int nReportPeriodInHours)
        {
            // Clears m_ComputerList, then on success replaces it with all reports from the last
            // nReportPeriodInHours; failures show a message and leave the list empty.
            if (m_ComputerList != null)
                m_ComputerList.Clear();
            else
                m_ComputerList = new List<Report>();

            HttpClient client = initClient(ServerUrl);
            try
            {   // REST API - return new m_ComputerList[], from Database
                // Route "api/Report/1.0/{hours}"; it differs from the per-computer route below
                // only by having no serial segment.
                HttpResponseMessage response = await client.GetAsync("api/Report/" + ObsalinApi.getReportFormat() + "/" + nReportPeriodInHours.ToString());
                if (response.IsSuccessStatusCode)
                {
                    // Parse the response body.
                    m_ComputerList = await response.Content.ReadAsAsync<List<Report>>();
                }
                else
                {
                    SystemSounds.Beep.Play();
                    MessageBox.Show(response.ReasonPhrase, "GetAllReportsFromLastHours: GetAsync failed");
                }
            }
            catch (HttpRequestException httpe) { SystemSounds.Beep.Play(); MessageBox.Show(httpe.Message, "GetAllReportsFromLastHours: GetAsync() HttpRequestException"); }
            catch (System.Threading.Tasks.TaskCanceledException tce) { SystemSounds.Beep.Play(); MessageBox.Show(tce.Message, "GetAllReportsFromLastHours: GetAsync() TaskCanceledException"); }
            catch (Exception e) { SystemSounds.Beep.Play(); MessageBox.Show(e.Message, "GetAllReportsFromLastHours: GetAsync() Exception"); }
            finally { SystemSounds.Beep.Play(); }
        }

        /// <summary>
        /// API to get list of ALL reports for the specified Computer 
        /// within the specified hours
        /// </summary>
        /// <returns></returns>
        public static async Task ClientGetComputerReportsFromLastHours(string ServerUrl, string ComputerSn, int nReportPeriodInHours)
        {
            // Clears m_ComputerList only when it is not null; unlike the method above, it does not
            // create a list when the field is null.
            if (m_ComputerList != null) m_ComputerList.Clear();
            HttpClient client = initClient(ServerUrl);
            try
            {
                HttpResponseMessage response = await client.GetAsync("api/Report/" + ObsalinApi.getReportFormat() +
                                                                     "/" + ComputerSn + "/" + nReportPeriodInHours.ToString());
                // Route "api/Report/1.0/{serial}/{hours}", with the serial not escaped, as in the
                // other per-computer routes.
                if (response.IsSuccessStatusCode) m_ComputerList = await response.Content.ReadAsAsync<List<Report>>();
                else { SystemSounds.Beep.Play(); MessageBox.Show(response.ReasonPhrase, "GetComputerReportsFromLastHours: GetAsync failed"); }
            }
            catch (HttpRequestException httpe) { SystemSounds.Beep.Play(); MessageBox.Show(httpe.Message, "GetComputerReportsFromLastHours: GetAsync HttpRequestException"); }
            catch (System.Threading.Tasks.TaskCanceledException tce) { SystemSounds.Beep.Play(); MessageBox.Show(tce.Message, "GetComputerReportsFromLastHours: GetAsync TaskCanceledException"); }
            catch (Exception e) { SystemSounds.Beep.Play(); MessageBox.Show(e.Message, "GetComputerReportsFromLastHours: GetAsync Exception"); }
            finally { SystemSounds.Beep.Play(); }
        }

        /// <summary>
        /// API to Create a Report and store in the database
        /// </summary>
        /// <param name="rpt"></param>
        /// <returns></returns>
        public static async Task<bool> Post(string ServerUrl, Report rpt)
        {
            // Serializes the report as JSON and POSTs it to "api/Report/1.0".
            HttpClient client = initClient(ServerUrl);
            // Post failures, an error status included, are only logged, never shown to the user;
            // the result tells whether the server took the report.
            try
            {   // REST API, return null.
                // The status code alone decides the result; the response body is not read.
                HttpResponseMessage response = await client.PostAsJsonAsync("api/Report/" + ObsalinApi.getReportFormat(), rpt);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                // redirect the stderr to Error Log but do not show any error popups in production
                Log.w("Post(): failed with StatusCode = {0}, ReasonPhrase: {1}", response.StatusCode, response.ReasonPhrase);
            }
            catch (System.Threading.Tasks.TaskCanceledException tce) { Log.w("Post(): failed with TaskCanceledException, err={0}", tce.Message); }
            catch (HttpRequestException httpe) { Log.w("Post(): failed with HttpRequestException, err={0}", httpe.Message); }
            catch (ArgumentException ae) { Log.w("Post(): failed with ArgumentException (server may not be running) with err: {0}", ae.Message); }
            catch (Exception e) { Log.w("Post(): failed with Exception (server may not be running) with err: {0}", e.Message); }
            return false;
        }

        /// <summary>
        /// Sends a DELETE for all records of one serial. The server's bool body decides whether an
        /// error box appears, every exception is shown in a message box, and it always beeps once
        /// at the end.
        /// </summary>
        public static async Task DeleteComputer(string ServerUrl, string ComputerSn)
        {   // API should destroy all the records for the specified Sn
            try
            {
                HttpClient client = initClient(ServerUrl);
                // REST API - bool return
                HttpResponseMessage response = await client.DeleteAsync("api/Report/" + ObsalinApi.getReportFormat() + "/" + ComputerSn);
                if (response.IsSuccessStatusCode)
                {
                    // A body that cannot be read as bool throws, and the general catch shows that
                    // message.
                    bool result = await response.Content.ReadAsAsync<bool>();
                    if (!result) MessageBox.Show("DeleteComputer: An error has occurred");
                }
                else MessageBox.Show(response.ReasonPhrase, "DeleteComputer");
            }
            catch (ArgumentNullException ane) { MessageBox.Show(ane.Message); }
            catch (InvalidOperationException ioe) { MessageBox.Show(ioe.Message); }
            catch (HttpRequestException hre) { MessageBox.Show(hre.Message); }
            catch (Exception e) { MessageBox.Show(e.Message); }
            finally { SystemSounds.Beep.Play(); }
        }

        /// <summary>
        /// Deletes one report identified by serial and verifier; there is no try here, so request
        /// exceptions reach the awaiting caller.
        /// </summary>
        public static async Task DeleteOneReport(string ServerUrl, string ComputerSn, string ReportVerifier)
        {
            HttpClient client = initClient(ServerUrl);
            // REST API - bool return
            HttpResponseMessage response = await client.DeleteAsync("api/Report/" + ObsalinApi.getReportFormat() + "/" + ComputerSn + "/" + ReportVerifier);

            // A non-success status shows the reason phrase, and a false body shows a generic
            // error; neither throws.
            if (response.IsSuccessStatusCode)
            {
                bool result = await response.Content.ReadAsAsync<bool>();
                if (!result) MessageBox.Show("DeleteOneReport: An error has occurred");
            }
            else MessageBox.Show(response.ReasonPhrase, "DeleteOneReport: Delete ONE record");
        }

        /// <summary>
        /// API to Update a Report which exists in the database
        /// </summary>
        /// <param name="rpt"></param>
        /// <returns></returns>
        public static async Task Put(string ServerUrl, Report rpt)
        {
            // Sends the report as JSON in a PUT to the same route Post uses; the server's bool
            // body decides whether an error box appears, and request exceptions reach the caller.
            HttpClient client = initClient(ServerUrl);
            // REST API, bool return
            HttpResponseMessage response = await client.PutAsJsonAsync("api/Report/" + ObsalinApi.getReportFormat(), rpt);
            if (response.IsSuccessStatusCode)
            {
                // Parse the response body.
                bool result = await response.Content.ReadAsAsync<bool>();
                if (!result) MessageBox.Show("Put(): An error has occurred");

            }
            else MessageBox.Show(response.ReasonPhrase, "Put()");
        }

        #endregion
    }
}
