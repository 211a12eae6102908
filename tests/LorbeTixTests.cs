/*
 * Loads the LorbeTix setup assembly by name and checks it through reflection. The entry point must
 * return 1 when run with no arguments. The assembly's GUID attribute, the manifest text inside the
 * executable, and the Sch_AlneVia.xml task file next to the tests must agree with the program's
 * private GetAppGuid method and m_TargetDir field.
 */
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
        static readonly System.Type program = setup.GetType("LorbeTix.Program");
        /// <summary>
        /// GetAppGuid and m_TargetDir are private statics, so GetMethod and GetField need these
        /// flags; without them both return null and the calls on the result throw.
        /// </summary>
        const BindingFlags privateStatic = BindingFlags.NonPublic | BindingFlags.Static;

        [Fact]
        public void SetupStopsAtItsOsCheckOffWindows()
        {
            // Main takes one string array, so the argument array wraps an empty args array, and
            // the boxed int result is compared with 1.
            Assert.Equal(1, setup.EntryPoint.Invoke(null, new object[] { new string[0] }));
        }

        [Fact]
        public void SetupCarriesItsUninstallKeyManifestAndStartupTask()
        {
            var guid = setup.GetCustomAttributes(typeof(GuidAttribute), false).Cast<GuidAttribute>().Single();
            Assert.Equal(guid.Value, program.GetMethod("GetAppGuid", privateStatic).Invoke(null, null));

            // Reading the file as ASCII text lets the embedded manifest strings be found with a
            // plain substring search.
            string exe = File.ReadAllText(new System.Uri(setup.CodeBase).LocalPath, Encoding.ASCII);
            Assert.Contains("requireAdministrator", exe);
            Assert.Contains("8e0f7a12-bfb3-4fe8-b9a5-48fd50a15a9a", exe);   // Windows 10

            // The task starts the AlneVia.exe that Install() copies to its target folder.
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            var exec = XDocument.Load(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Sch_AlneVia.xml")).Descendants(ns + "Exec").Single();
            string target = (string)program.GetField("m_TargetDir", privateStatic).GetValue(null);
            Assert.Equal("\"" + target + "\\AlneVia.exe\"", (string)exec.Element(ns + "Command"));
            Assert.Equal(target, (string)exec.Element(ns + "WorkingDirectory"));
        }
    }
}
