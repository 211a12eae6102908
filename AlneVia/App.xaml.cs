/*
 * Keeps any command-line arguments in a static field and kills the newly started process when
 * another process with the same name is already running.
 */
using System.Windows;

namespace AlneVia
{
    public partial class App : Application
    {
        public static string[] Args;
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Args stays null when no arguments are given.
            if (e.Args.Length != 0) Args = e.Args;
            System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();
            System.Diagnostics.Process[] list = System.Diagnostics.Process.GetProcessesByName(current.ProcessName);
            // The list includes the current process, so more than one means another instance
            // exists.
            if (list.Length > 1)  
            { 
                current.Kill(); 
            }
        }

        private void OnExit(object sender, ExitEventArgs e)
        {

        }
    }
}
