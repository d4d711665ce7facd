/*
 * Makes the app run from a copy of its own executable whose name ends in "_d", leaving the
 * original file free while the app runs. OnStartup hooks exception logging and handles "-get" by
 * fetching and unpacking one named item, then exiting. Otherwise CheckCopy takes over: from the
 * original file it replaces any old copy, starts the copy with "-wait" and the same arguments, and
 * exits. If file access is denied, RunAsAdmin restarts the original elevated, and a copy started
 * with "-wait" sleeps a second, then starts normally.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.IO;
using System.Windows;
using System.Linq;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;

namespace TorbeNia
{
    public partial class App : Application
    {
        public App() : base()
        {
            InitializeComponent();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            foreach (var arg in e.Args)
            {
                if (arg == "-wait")
                    Thread.Sleep(1000);
                if (arg == "-get")
                {
                    // The argument after the first "-get" names both the item fetched and, with
                    // ".pack" added, the archive unpacked into it; if "-get" is last, the index is
                    // out of range.
                    Fetcher.FetchFileFromServer(e.Args[Array.IndexOf(e.Args, arg) + 1], "");
                    PackerHelper.Unpack(e.Args[Array.IndexOf(e.Args, arg) + 1] + ".pack", e.Args[Array.IndexOf(e.Args, arg) + 1]);
                    Environment.Exit(0);
                }
            }

            CheckCopy(e.Args);
            base.OnStartup(e);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.PublishExceptionLog((Exception)e.ExceptionObject);
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.PublishLog(e.Exception.ToString());
        }

        // this is my hacky fix for not being able to replace running file
        private static void CheckCopy(string[] args)
        {
            // Under a debugger no copy is made, so the debugged process keeps running.
            if (Debugger.IsAttached) return;

            string currentFile = Environment.ProcessPath!;
            string currentName = Path.GetFileNameWithoutExtension(currentFile);

            if (currentName.EndsWith("_d"))
            {
                // A copy started without "-wait" starts the file named without the suffix, e.g.
                // "Launcher_d" starts "Launcher", and then exits.
                if (args.Any(arg => arg == "-wait")) return;

                Process.Start(new ProcessStartInfo(currentName.Substring(0, currentName.Length - 2)));
                Environment.Exit(0);
            }

            // time to clone
            string folder = Path.GetDirectoryName(currentFile)!;
            string ext = Path.GetExtension(currentFile);
            // For "Launcher.exe" this gives "Launcher_d.exe" in the same folder.
            string childFile = Path.Join(folder, currentName + "_d" + ext);

            if (File.Exists(childFile))
            {
                try
                {
                    File.Delete(childFile);
                } 
                catch (UnauthorizedAccessException ex)
                {
                    WindowsPrincipal principal = new(WindowsIdentity.GetCurrent());
                    bool hasAdministrativeRight = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    
                    // An administrator who still cannot delete the copy is told the launcher may
                    // already be running, and the app exits.
                    if (hasAdministrativeRight) 
                    {
                        MessageBox.Show($"Unable to start SysaTia Launcher!\nIs launcher already running?\nSee log file for more information: {Log.LogPath}");
                        Log.PublishExceptionWarning(ex, false);
                        Environment.Exit(0);
                    }

                    // RunAsAdmin always exits or throws, so the copy below is not reached from
                    // here.
                    RunAsAdmin(currentFile);
                }
            }

            try
            {
                File.Copy(currentFile, childFile);
            }
            catch (UnauthorizedAccessException)
            {
                RunAsAdmin(currentFile);
            }


            var info = new ProcessStartInfo(childFile)
            {
                Arguments = " -wait ",
            };

            // Each argument is added with a trailing space, so ["-x"] gives " -wait -x ".
            for (int i = 0; i < args.Length; i++)
                info.Arguments += $"{args[i]} ";

            Process.Start(info);
            Environment.Exit(0);
        }

        private static void RunAsAdmin(string filename)
        {
            try
            {
                Process.Start(new ProcessStartInfo(filename)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
            }
            catch (Win32Exception ex)
            {
                // 1223 is the Win32 code for a cancelled operation, raised when the user declines
                // the elevation prompt, and the app exits quietly; any other error is rethrown.
                if (ex.NativeErrorCode == 1223)
                    Environment.Exit(0);

                else throw;
            }

            Environment.Exit(0);
        }
    }
}
