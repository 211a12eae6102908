/*
 * Installs or uninstalls a service-reporting client under a fixed Program Files folder, after
 * checking that the OS major version is at least 10. Main accepts no arguments (install) or a
 * single /u or /U (uninstall), sets the path of the bundled EAPI setup, and dispatches. Both paths
 * first stop the running AlneVia client through its global mutex and TaskKill. Install copies the
 * package, runs EAPI setup silently, writes an Add/Remove Programs entry keyed by the assembly
 * GUID, registers a startup task and launches the client. Uninstall reverses these steps and ends
 * with a batch file that deletes the remaining executable and folder.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace LorbeTix
{
    class Program
    {
		/// <summary>
		/// Left null until Main fills it from m_TargetDir, so Install and Uninstall must only run
		/// after that assignment.
		/// </summary>
		static string m_EapiSetup = null;
		static string m_ProgDir = "C:\\Program Files";
		static string m_TargetDir = m_ProgDir + "\\Northwind Devices\\ServiceReporting";
        static string m_UninstallerRegPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

		/// <summary>
		/// Passed to the shlwapi IsOS export to ask whether the system is a server edition.
		/// </summary>
		const int OS_ANYSERVER = 29;

		/// <summary>
		/// Bound by export ordinal rather than by name.
		/// </summary>
		[DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        public static extern bool IsOS(int os);

		/// <summary>
		/// Values after Success count up implicitly, so OsNotSupported is 1 and InvalidParams is 2.
		/// </summary>
		enum ExitCode
        {
            Success = 0,
            OsNotSupported,
            InvalidParams,
            UserCanceledInstall,
            UserCanceledUninstall
        }

        static int Main(string[] args)
        {
            if (!IsWindows10_OrNewer())
            {
                Console.WriteLine("Only Windows 10 or newer is supported. Exit setup.");
                return (int)ExitCode.OsNotSupported;
            }

            bool bUninstall = false;
            // Two or more arguments are rejected before any work is done.
            if (args.Count() > 1)
            {
                Console.WriteLine("Invalid Command line argument count: {0}", args.Count());
                return (int)ExitCode.InvalidParams;
            }

            if (args.Count() == 1)
            {
                // A single argument other than /u or /U also returns InvalidParams, so no unknown
                // switch falls through to an install.
                if (args.Contains("/u") || args.Contains("/U"))
                    bUninstall = true;
                else
                    return (int)ExitCode.InvalidParams;
            }
			
			// EAPI setup is always run from the installed copy, so uninstall still finds it after
			// the package folder is gone.
			m_EapiSetup = m_TargetDir + "\\EAPI\\driver\\win10\\setup.exe";
            if (bUninstall)
            {
                Uninstall();
            }
            else
            {
                Install();
            }
			return (int)ExitCode.Success;
		}
        static void Install()
        {
            Console.WriteLine("Install(): Start");
            Console.WriteLine("Install(): Current Directory: " + Directory.GetCurrentDirectory());

            stopClientApp();

            Console.WriteLine("Install(): Copy whole setup package to target folder: {0}", m_TargetDir);
            Directory.CreateDirectory(m_TargetDir);
            // Copies the whole package tree, subfolders included, from the current directory;
            // setup must therefore be started from the package folder.
            CopyAll(".", m_TargetDir, false);

            Console.WriteLine("Install(): Copy Common files to target folder: {0}", m_TargetDir);
            // Also flattens the top-level files of Common into the target root, where the client
            // can load them next to its executable.
            CopyAll(".\\Common\\", m_TargetDir, true);

            Console.WriteLine("Install(): Copy {0} dlls under Common to target folder: {1}", 
                (IntPtr.Size == 4 ? "32-Bit" : "64-bit"), m_TargetDir);
			// IntPtr.Size is 4 only in a 32-bit process, so a 64-bit process copies the files of
			// .\Common\64Bit instead.
			CopyAll((IntPtr.Size == 4 ? ".\\Common\\32Bit\\" : ".\\Common\\64Bit"), m_TargetDir, true);

            Console.WriteLine("Install(): Copy OpenHardwareMonitor files");
            CopyAll(".\\OHM\\", m_TargetDir, true);

			Console.WriteLine("Install(): Run EAPI setup.");
			Process eapiProc = new Process();
			eapiProc.StartInfo.FileName = m_EapiSetup;
			// Silent EAPI install; the following steps wait until it exits.
			eapiProc.StartInfo.Arguments = "/s /v/qn";
			eapiProc.EnableRaisingEvents = true;
			eapiProc.Start();
			eapiProc.WaitForExit();
			
			Console.WriteLine("Install(): Create Uninstall entry in Add/Remove Programs");
			CreateUninstaller();

			Console.WriteLine("Install(): Creating scheduled task to run the client app at system startup.");
			// The task XML is read relative to the current directory, and this call does not wait
			// for SchTasks to finish.
			Process.Start("SchTasks.exe", "/CREATE /TN \"Sch_AlneVia\" /XML Sch_AlneVia.xml /F");

            Console.WriteLine("Install(): Start AlneVia.exe");
            ProcessStartInfo startClient = new ProcessStartInfo();
            startClient.FileName = m_TargetDir + "\\AlneVia.exe";
            startClient.WorkingDirectory = m_TargetDir;
            Process.Start(startClient);

            Console.WriteLine("Install(): complete");
        }

        static void stopClientApp()
        {
            // Stays null when the client is not running or its mutex cannot be opened; the kill
            // then runs without synchronising.
            Mutex clientAppMutex = null;
            try
            {
                Console.WriteLine("stopClientApp: Checking mutex before terminating AlneVia");
                clientAppMutex = Mutex.OpenExisting("Global\\AlneVia_Mutex");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Console.WriteLine("stopClientApp: AlneVia's mutex does not exist. Safe to proceed...");
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("stopClientApp: Unauthorized access: {0}", e.Message);
            }

            if(clientAppMutex!=null)
			{
                Console.WriteLine("stopClientApp: Wait for client mutex to be released");
                // Blocks until the client releases the mutex, then holds it so the client cannot
                // reacquire it while it is being killed.
                clientAppMutex.WaitOne();
			}

			// Terminate running AlneVia.exe
			Console.WriteLine("stopClientApp: Terminate the AlneVia.exe");
			ProcessStartInfo info = new ProcessStartInfo();
			info.WindowStyle = ProcessWindowStyle.Hidden;
			info.FileName = "cmd.exe";
			// /T also ends child processes and /F forces termination.
			info.Arguments = "/C TaskKill /IM AlneVia.exe /T /F";
			Process taskKillProc = new Process();
			taskKillProc.EnableRaisingEvents = true;

			taskKillProc.StartInfo = info;
			taskKillProc.Start();
			taskKillProc.WaitForExit();

			// Gives the killed processes two seconds to exit and release their files before
			// copying or deleting begins.
			Thread.Sleep(2000);

            Console.WriteLine("stopClientApp: Release the mutex");
            if (clientAppMutex != null)
                clientAppMutex.ReleaseMutex();
		}
		static void Uninstall()
        {
			Console.WriteLine("Uninstall(): Start");

			stopClientApp();

			// uninstall EAPI
			Console.WriteLine("Uninstall(): Uninstall EAPI");
			// Must run before the target folder is removed, because the setup executable lives
			// inside it.
			Process eapiProc = new Process();
			eapiProc.StartInfo.FileName = m_EapiSetup;
			eapiProc.StartInfo.Arguments = "/x /s /v/qn";
			eapiProc.EnableRaisingEvents = true;

			eapiProc.Start();
			eapiProc.WaitForExit();

			Console.WriteLine("Uninstall(): remove the target folder");
			DirectoryInfo di = new DirectoryInfo(m_TargetDir);
			// Removes files first so the recursive Delete below has less left to fail on; failures
			// are only logged.
			EmptyFolder(di);
            try
            {
                di.Delete(true);
            }
			catch(Exception e)
			{
				Console.WriteLine("Uninstall(): Error deleting installation folder: " + e.Message);
			}

			Console.WriteLine("Uninstall(): remove entry in Add/Remove Programs");
			RegistryKey uninstallRegKey = Registry.LocalMachine.OpenSubKey(m_UninstallerRegPath, true);
			// The false argument makes a missing uninstall key a no-op instead of an exception.
			uninstallRegKey.DeleteSubKey(GetAppGuid(), false);
			uninstallRegKey.Close();

			Console.WriteLine("Uninstall(): Delete scheduled task for running the client app...");
			Process.Start("SchTasks.exe", "/DELETE /TN \"Sch_AlneVia\" /F");

			Console.WriteLine("Uninstall(): delete the setup app itself");

			DeleteSelf();
		}
		static void DeleteSelf()
        {
			string strBatch = "@ECHO OFF\n";
			// The ping only serves as a delay so this process can exit before the batch deletes
			// its executable.
			strBatch += "PING 127.0.0.1 > nul\n";
            strBatch += "DEL /F /Q \"" + m_TargetDir + "\\LorbeTix.exe\"\n";
            strBatch += "RD /S /Q \"" + m_TargetDir + "\"\n";
            // The batch file ends by deleting itself; it is written to and started from the
            // current directory.
            strBatch += "DEL /F /Q DelLorbeTix.bat";
            File.WriteAllText("DelLorbeTix.bat", strBatch);
            Process.Start("DelLorbeTix.bat");
        }
        static void CopyAll(string src, string dest, bool bFilesOnly)
        {
            // With bFilesOnly set, only the files directly in src are copied into an existing
            // dest, with no recursion.
            if (!bFilesOnly)
                Directory.CreateDirectory(dest);

            foreach (string file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);

            if (!bFilesOnly)
            {
                foreach (string dir in Directory.GetDirectories(src))
                    CopyAll(dir, Path.Combine(dest, Path.GetFileName(dir)), false);
            }
        }
        static string GetAppGuid()
        {
            Assembly assembly = typeof(Program).Assembly;
            // Indexing element 0 throws if the assembly has no GuidAttribute; the GUID names the
            // uninstall registry key.
            GuidAttribute attr = (GuidAttribute)assembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true)[0];
            return attr.Value;
        }
        static void CreateUninstaller()
        {
            RegistryKey rk;
            RegistryKey sk = null;

            rk = Registry.LocalMachine.OpenSubKey(m_UninstallerRegPath, true);
            // Without the Uninstall key nothing is written and install carries on silently.
            if (rk == null)
                return;
            
            try
            {
                string appGuid = GetAppGuid();
                // Reuses an existing key, so reinstalling overwrites the values instead of adding
                // a second entry.
                sk = rk.OpenSubKey(appGuid, true) ?? rk.CreateSubKey(appGuid);

                if (sk == null)
                    throw new Exception(String.Format("Unable to create uninstaller '{0}\\{1}'", m_UninstallerRegPath, appGuid));

                sk.SetValue("DisplayName", "Obsalin Service Reporting");
                sk.SetValue("Publisher", "Northwind Devices, Inc.");
                sk.SetValue("URLInfoAbout", "http://www.vendor.example");
                sk.SetValue("Contact", "support@vendor.example");
                // Stored as an eight-digit year, month, day string.
                sk.SetValue("InstallDate", System.DateTime.Now.ToLocalTime().ToString("yyyyMMdd"));
                // Points back to this executable with /u, which Main parses into an uninstall.
                sk.SetValue("UninstallString", m_TargetDir + "\\LorbeTix.exe /u");
            }

            finally
            {
                if (sk != null)
                    sk.Close();
                rk.Close();
            }
        }
		static void EmptyFolder(DirectoryInfo directoryInfo)
		{
			try
			{
				// An exception on any file stops the rest of this folder and its subfolders, but
				// is only logged.
				foreach (FileInfo file in directoryInfo.GetFiles()) file.Delete();
				foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories()) EmptyFolder(subDirectory);
			}
			catch(Exception e)
			{
				Console.WriteLine("EmptyFolder(): " + e.Message);
			}
		}
		static private bool IsWindows10()
		{
			var ver = Environment.OSVersion.Version;
			var isServer = IsOS(OS_ANYSERVER);
			if (isServer)
			{
                // On server editions, major versions above 6 pass, as do 6.3 and later, and 6.2
                // passes only from build 9200.
                if (ver.Major > 6)
                    return true;
                if (ver.Major == 6)
                {
                    if (ver.Minor > 2)
                        return true;
                    if (ver.Minor == 2)
                        return ver.Build >= 9200;
                }
			}
			else
			{
				// Client editions simply need major version 10 or more.
				return Environment.OSVersion.Version.Major >= 10;
			}
			return false;
		}

        static private bool IsWindows10_OrNewer()
        {
            var ver = Environment.OSVersion.Version;

            Console.WriteLine("IsWindows10_OrNewer: OS version: {0}.{1}.{2}.{3}",
                ver.Major, ver.Minor, ver.Build, ver.Revision);

            // For example, version 6.3 returns false and Main exits with OsNotSupported.
            if (ver.Major >= 10)
                return true;

            return false;
        }
    }
}
