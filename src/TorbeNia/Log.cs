using System.Windows;
using System.IO;
using System.Text;
using System;
using System.Reflection;

namespace TorbeNia
{
    /// <summary>
    /// Used for logging messages and exceptions.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Resolved against the current directory on each call, so changing the working directory
        /// moves the log.
        /// </summary>
        public static string LogPath { get { return Path.Join(Environment.CurrentDirectory, "SysaTiaLauncherLog.txt"); } }

        /// <summary>
        /// One shared lock serialises writes from every thread in the process, such as the install
        /// worker, so lines never interleave.
        /// </summary>
        private static readonly object lock_ = new object();

        /// <summary>
        /// Prints a message into the log.
        /// 
        /// If the log file is inaccessible, a message with system exception is shown and the launcher closes.
        /// This is a very severe error and should be avoided at all costs.
        /// </summary>
        /// <param name="message"></param>
        public static bool PublishLog(string message)
        {
            try
            {
                lock (lock_)
                {
                    // The file is opened in append mode and closed after each message, so nothing
                    // stays buffered between calls.
                    using (StreamWriter sw = new StreamWriter(LogPath, true, Encoding.UTF8))
                    {
                        // Line format is "[time] :: assembly version :: message"; PublishWarning
                        // writes the same without the version.
                        sw.WriteLine($"[{DateTime.Now}] :: {Assembly.GetExecutingAssembly().GetName().Version} :: {message}");
                    }
                }
            }
            catch(Exception e)
            {
                MessageBox.Show("SysaTia Launcher failed to write to log!\n" +
                        $"A system exception has been thrown:\n{e.Message}\n" +
                        $"Original message:\n{message}", "SysaTiaLauncher::Log::PublishLog", MessageBoxButton.OK, MessageBoxImage.Error);
                
                // Shutdown goes through the dispatcher because this can be called from a worker
                // thread, such as the install task.
                Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());

                // Returning false makes PublishExceptionLog skip its second message box.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called to log a warning, prints the warning message to the log.
        /// If the log cannot be written, an error message is shown but the launcher keeps running.
        /// </summary>
        /// <param name="msg"></param>
        public static void PublishWarning(string msg)
        {
            // Unlike PublishLog, a failed write here only shows a message and the launcher keeps
            // running.
            try
            {
                lock (lock_)
                {
                    using (StreamWriter sw = new StreamWriter(LogPath, true, Encoding.UTF8))
                    {
                        sw.WriteLine("[{0}] :: {1}", DateTime.Now, msg);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("SysaTia Launcher failed to write to log!\n" +
                        "A system exception has been thrown:\n" + e.Message, "SysaTiaLauncher::Log::PublishWarning", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Called to log an exception, should be called on all CATCH blocks (mainly non-critical exceptions).
        /// Once the exception is logged, an error message pointing to the log is shown to the user.
        /// </summary>
        /// <param name="e"></param>
        public static void PublishExceptionLog(Exception e)
        {
            // The box pointing to the log is shown only when the entry was actually written.
            if (PublishLog(e.ToString()))
            {
                MessageBox.Show("SysaTia has encountered an internal problem!\n" +
                    "Please send us your technical log containing support information. You need to send this log to one of our admins." + "\n" +
                    "Log location: " + LogPath, "SysaTiaLauncher::Log::PublishExceptionLog", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This is called by the user or internal functions and return exception info to a GUI.
        /// Essentially a log.PublishWarning + returns from function
        /// message box is called to the user
        /// </summary>
        /// <param name="e"></param>
        /// <param name="show_message">Defaults to true -> message box</param>
        public static void PublishExceptionWarning(Exception e, bool show_message = true)
        {
            // MessageBox.Show blocks, so the warning reaches the log only after the user closes
            // the box.
            if(show_message)
                MessageBox.Show("SysaTia has encountered a internal problem!\n" +
                        "Please send us your technical log containing support information. You need to send this log to one of our admins." + "\n" +
                        "Log location: " + LogPath, "SysaTiaLauncher::Log::PublishExceptionWarning", MessageBoxButton.OK, MessageBoxImage.Warning);

            // TargetSite can be null; string.Format renders a null argument as an empty string.
            PublishWarning(string.Format("{0} threw an exception: {1} => {2}", e.TargetSite, e.Message, e.ToString()));
        }

        /// <summary>
        /// This is called by the user or internal functions and return exception info to a GUI.
        /// Has text variable to differentialte what caused the exception (for easier logging)
        /// Essentially a log.PublishWarning + returns from function
        /// </summary>
        /// <param name="e"></param>
        /// <param name="text"></param>
        /// <param name="show_message">Defaults to true -> message box</param>
        public static void PublishExceptionWarningText(Exception e, string text, bool show_message = true)
        {
            // Same as PublishExceptionWarning, with text added to the box but not written to the
            // log.
            if (show_message)
                MessageBox.Show("SysaTia has encountered a internal problem!\n" +
                        "Please send us your technical log containing support information. You need to send this log to one of our admins." + "\n" +
                        text + "\n" +
                        "Log location: " + LogPath, "SysaTiaLauncher::Log::PublishExceptionWarning", MessageBoxButton.OK, MessageBoxImage.Warning);

            PublishWarning(string.Format("{0} threw an exception: {1} => {2}", e.TargetSite, e.Message, e.ToString()));
        }

        public static void PublishDebugLog(string message)
        {
            return;
        }
    }
}
