using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class LorbeTixTests
    {
        static readonly Assembly setup = Assembly.Load("LorbeTix");

        static object CallProgram(string name)
        {
            var method = setup.GetType("LorbeTix.Program").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            return method.Invoke(null, new object[0]);
        }

        [Fact]
        public void SetupStopsAtItsOsCheckOffWindows()
        {
            Assert.Equal(1, setup.EntryPoint.Invoke(null, new object[] { new string[0] }));
        }

        [Fact]
        public void SetupCarriesItsUninstallKeyManifestAndStartupTask()
        {
            var guid = setup.GetCustomAttributes(typeof(GuidAttribute), false).Cast<GuidAttribute>().Single();
            Assert.Equal(guid.Value, CallProgram("GetAppGuid"));

            string exe = File.ReadAllText(new System.Uri(setup.CodeBase).LocalPath, Encoding.ASCII);
            Assert.Contains("requireAdministrator", exe);
            Assert.Contains("8e0f7a12-bfb3-4fe8-b9a5-48fd50a15a9a", exe);   // Windows 10

            // The task starts the AlneVia.exe that Install() copies to its target folder.
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            var exec = XDocument.Load(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Sch_AlneVia.xml")).Descendants(ns + "Exec").Single();
            string target = (string)setup.GetType("LorbeTix.Program").GetField("m_TargetDir", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("\"" + target + "\\AlneVia.exe\"", (string)exec.Element(ns + "Command"));
            Assert.Equal(target, (string)exec.Element(ns + "WorkingDirectory"));
        }
    }
}
