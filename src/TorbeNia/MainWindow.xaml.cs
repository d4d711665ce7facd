/*
 * Runs a game launcher window that installs or updates the client, lists servers with their stats
 * and news, and starts the game. The constructor queues either an install or an update, depending
 * on whether a "system" folder exists. It also starts the server list loader and a once-a-second
 * clock. The Commands queue holds the installer, updater, version check and relaunch steps, and
 * ProcessQueueCommand takes one of them each time an operation reports it has finished. Worker
 * progress becomes status text and progress bar values through the Status helpers. Picking a
 * server hides its stat labels, loads its stats on a background worker and fetches its news on a
 * task, then fills fixed labels on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Technewlogic.WpfDialogManagement;
using Technewlogic.WpfDialogManagement.Contracts;

namespace TorbeNia
{
    public partial class MainWindow : Window     {
        /// <summary>
        /// The steps the launcher can queue. ExecuteQueueCommand maps each value to one action, and
        /// they run in the order they were enqueued.
        /// </summary>
        public enum QueueCommand {
            RunInstaller,
            RunUpdater,
            VersionCheck,
            Relaunch
        }
        /// <summary>
        /// Unlike the updater and server list workers, the installer reports through an IProgress
        /// callback rather than through BackgroundWorker-style events.
        /// </summary>
        private InstallWorker InstallWorkerInstance { get; set; }
        private UpdateWorker UpdateWorkerInstance { get; set; }
        private ServerListWorker ServerListWorkerInstance { get; set; }
        /// <summary>
        /// The launcher's file name without its extension, with any trailing "_d" removed. Relaunch
        /// starts a process by this name.
        /// </summary>
        public string CurrentLauncherFilename;
        /// <summary>
        /// Bound from the news labels. The integer parameter is the slot index of the clicked news
        /// entry, from 0 to 5.
        /// </summary>
        public ICommand LblNews_ClickCommand { get; private set; }

        /// <summary>
        /// Pending steps, taken one at a time by ProcessQueueCommand. The version check button
        /// clears it, so a version check replaces whatever was waiting.
        /// </summary>
        private readonly Queue<QueueCommand> Commands = new Queue<QueueCommand>();
        /// <summary>
        /// Thread ids of the news currently shown, in slot order. UpdateNews replaces the list on
        /// the UI thread, and LblNews_Click indexes it.
        /// </summary>
        private readonly List<int> ids = new();

        /// <summary>
        /// Clock worker. It only reports progress, so the clock label is updated by the
        /// ProgressChanged handler on the UI thread.
        /// </summary>
        private readonly BackgroundWorker Timer;
        /// <summary>
        /// Loads the selected server's stats off the UI thread and hands the result back through
        /// ReportProgress.
        /// </summary>
        private readonly BackgroundWorker serverInfoLoaderWorker;

        /// <summary>
        /// Shows the version check and options dialogs inside this window, using its Dispatcher.
        /// </summary>
        private readonly IDialogManager dialogManager;

        public MainWindow() {
            InitializeComponent();

            // Set before DataContext: the property raises no change notification, so a binding
            // reads it only when the DataContext is set.
            LblNews_ClickCommand = new RelayCommand<int?>(LblNews_Click);
            // Bindings in the XAML resolve against this window's own properties, such as
            // LblNews_ClickCommand.
            DataContext = this;

            // Progress<T> captures the synchronization context that is current when it is
            // constructed. Because the constructor runs on the UI thread,
            // InstallWorkerInstance_Progress runs there too and may touch controls.
            InstallWorkerInstance = new InstallWorker {
                Progress = new Progress<InstallWorker.InstallWorkerProgressState>(InstallWorkerInstance_Progress)
            };

            UpdateWorkerInstance = new UpdateWorker();
            UpdateWorkerInstance.ProgressChanged += UpdateWorkerInstance_ProgressChanged;
            UpdateWorkerInstance.RunWorkerCompleted += UpdateWorkerInstance_RunWorkerCompleted;

            ServerListWorkerInstance = new ServerListWorker();
            ServerListWorkerInstance.RunWorkerCompleted += ServerListWorkerInstance_RunWorkerCompleted;
            // Starts right away. Its completion handler exits the process if no server list was
            // loaded, and otherwise may take the next queued command.
            ServerListWorkerInstance.RunWorkerAsync();

            Timer = new BackgroundWorker {
                WorkerReportsProgress = true
            };
            Timer.ProgressChanged += Timer_ProgressChanged;
            Timer.DoWork += Timer_DoWork;
            // Starts the clock loop for the lifetime of the window.
            Timer.RunWorkerAsync();

            dialogManager = new DialogManager(this, Dispatcher);

            serverInfoLoaderWorker = new BackgroundWorker();
            serverInfoLoaderWorker.DoWork += ServerInfoLoader_DoWork;
            serverInfoLoaderWorker.ProgressChanged += ServerInfoLoader_ProgressChanged;
            serverInfoLoaderWorker.RunWorkerCompleted += ServerInfoLoader_RunWorkerCompleted;
            serverInfoLoaderWorker.WorkerReportsProgress = true;

            // The relative path resolves against the working directory. An existing "system"
            // folder means an installed client, so only the updater is queued. Otherwise the
            // installer runs first, and its Finished state queues the updater.
            if (Directory.Exists("system")) {
                Commands.Enqueue(QueueCommand.RunUpdater);
            } else {
                Commands.Enqueue(QueueCommand.RunInstaller);
            }

            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            // The text is built from all four parts of the assembly version, for example "Version
            // 1.2 build 3, rev 4".
            StatusVersionLabel.Text = $"Version {assemblyName.Version.Major}.{assemblyName.Version.Minor} " +
                $"build {assemblyName.Version.Build}, rev {assemblyName.Version.Revision}";

            // Remove _d suffix from current file name
            string currentFilename = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
            // The Length check keeps a name that is exactly "_d" unchanged. For example,
            // "Launcher_d" becomes "Launcher", and "Launcher" stays as it is.
            if (currentFilename.EndsWith("_d") && currentFilename.Length > 2) {
                CurrentLauncherFilename = currentFilename.Substring(0, currentFilename.Length - 2);
            } else {
                CurrentLauncherFilename = currentFilename;
            }

            // Takes RunUpdater or RunInstaller off the queue. The server list worker started above
            // runs alongside it, and its completion handler calls ProcessQueueCommand again unless
            // the updater is still running.
            ProcessQueueCommand();
        }

        #region Buttons
        // Click Handlers
        private void Btnfb_Click(object sender, RoutedEventArgs e) {
            // Each link button opens a page through the shell so the default browser handles it.
            // On .NET Core, UseShellExecute defaults to false, and a URL cannot be started without
            // it.
            Process.Start(new ProcessStartInfo("https://www.facebook.com/examplegamecommunity")
            {
                UseShellExecute = true
            });
        }

        private void Btnhome_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://game-portal.example/")
            {
                UseShellExecute = true
            });
        }

        private void Btnforum_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://forum.game-portal.example/")
            {
                UseShellExecute = true
            });
        }

        private void Btndiscord_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://discord.gg/EXAMPLEINVITE")
            {
                UseShellExecute = true
            });
        }

        private void Btninsta_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://www.instagram.com/examplegamecommunity/")
            {
                UseShellExecute = true
            });
        }

        private void Btnyt_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://www.youtube.com/channel/EXAMPLE_CHANNEL_ID")
            {
                UseShellExecute = true
            });
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window.
            Close();
        }
        #endregion

        private void FrmMain_Loaded(object sender, RoutedEventArgs e)
        {
            // Random.Next excludes its upper bound, so any index is valid. With one entry, the
            // index is always 0.
            string[] bgs = {
                "pack://application:,,,/Img/bgs/bg1.png"
            };
            // Load random background
            
            int index = new Random().Next(0, bgs.Length);
            Background = new ImageBrush(new BitmapImage(new Uri(bgs[index])));
        }

        #region
     	// Server loading
        // DateTime Stuffs
        private void Timer_DoWork(object sender, DoWorkEventArgs e)
        {
            // ReportProgress pushes one tick per second to Timer_ProgressChanged on the UI thread.
            while (!e.Cancel) {
                Timer.ReportProgress(0);
                Thread.Sleep(1000);
            }
        }

        private void Timer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // On each tick, local time is converted to this fixed Windows time zone id. The result
            // is shown as the day, the abbreviated month, the year and the 24-hour time.
            TimeZoneInfo serverZone = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");
            DateTime serverTime = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.Local, serverZone);
            lblServerTime.Content = serverTime.ToString("d MMM yyyy, HH:mm:ss");
        }
        #endregion
        // Server selection generating
        private void ServerListWorkerInstance_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A null list means the loader found nothing. The launcher shows a message and ends
            // the process with exit code 0.
            if(ServerCollection.LoadedServerCollectionList == null) {
                MessageBox.Show("No available server found! Launcher will close itself now!");
                Environment.Exit(0);
            }

            // An empty but non-null list leaves the selector empty. UpdateNews then returns early
            // because no index is selected.
            if(ServerCollection.LoadedServerCollectionList.Count > 0) {
                UpdateServerList();
            }
            UpdateNews();
            // While the updater runs, its own completion handler takes the next command, such as
            // a queued relaunch.
            if (!UpdateWorkerInstance.IsBusy) {
                // Only taken when the updater is idle. Otherwise the updater's completion handler
                // dequeues the next step.
                ProcessQueueCommand();
            }
        }
        public void UpdateServerList()
        {
            // Clear resets SelectedIndex to -1. Setting it to 0 afterwards raises
            // SelectionChanged, which loads stats and news for the first server.
            cbServerSelection.Items.Clear();
            foreach (var serversCollection in ServerCollection.LoadedServerCollectionList)
            {
                // The combobox holds names in the list's order, so a selected index also indexes
                // LoadedServerCollectionList.
                cbServerSelection.Items.Add(serversCollection.Name);
            }
            if(ServerCollection.LoadedServerCollectionList.Count > 0) {
                cbServerSelection.SelectedIndex = 0;
            }
        }
        #region Installer progress and actions
        // Installation progress update

        private void InstallWorkerInstance_Progress(InstallWorker.InstallWorkerProgressState progress)
        {
            // Called on the UI thread through Progress<T>. Download, retry and install states
            // carry current/total counts, which become a percentage.
            InstallWorker.InstallWorkerState state = progress.state;
            switch (state) {
                case InstallWorker.InstallWorkerState.Starting:
                    Status("Starting installer...");
                    StatusProgressBar.Value = StatusProgressBar.Minimum;
                    break;
                case InstallWorker.InstallWorkerState.Downloading: {
                    // For example, 512 of 2048 bytes gives 100 * 512 / 2048 = 25.
                    float progressCurrent = (100 * (float)progress.progressCurrent / progress.progressTotal);
                    string bytesCurrentString = FormatBytes(progress.progressCurrent);
                    string bytesTotalString = FormatBytes(progress.progressTotal);
                    Status("Downloading " + bytesCurrentString + " / " + bytesTotalString, progressCurrent);
                    break;
                }
                case InstallWorker.InstallWorkerState.Verifying: {
                    FinishProgress();
                    Status("Verifying...");
                    break;
                }
                case InstallWorker.InstallWorkerState.Retrying: {
                    float progressCurrent = (100 * (float)progress.progressCurrent / progress.progressTotal);
                    string bytesCurrentString = FormatBytes(progress.progressCurrent);
                    string bytesTotalString = FormatBytes(progress.progressTotal);
                    Status("Retrying failed download " + bytesCurrentString + " / " + bytesTotalString, progressCurrent);
                    break;
                }
                case InstallWorker.InstallWorkerState.Installing: {
                    float progressCurrent = (100 * (float)progress.progressCurrent / progress.progressTotal);
                    Status("Installing", progressCurrent);
                    break;
                }
                case InstallWorker.InstallWorkerState.Cleanup: {
                    FinishProgress();
                    Status("Cleaning up...");
                    break;
                }
                case InstallWorker.InstallWorkerState.Finished: {
                    FinishProgress();
                    Status("Installation completed");
                    // The updater always follows a finished install, and it is started at once
                    // rather than waiting for any other handler.
                    Commands.Enqueue(QueueCommand.RunUpdater);
                    ProcessQueueCommand();
                    break;
                }
                case InstallWorker.InstallWorkerState.Failed: {
                    FinishProgress();
                    // A failure queues nothing more, so the launcher stays idle with this message.
                    Status("Error occurred while installing");
                    break;
                }
            }
        }

        /// <summary>
        /// Scales a byte count to B, KB, MB or GB, with one decimal digit above bytes.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB" };

            int i;
            long remainder = 0;

            // Divides by 1024 while the value is above 1024, stopping at GB. Only the last step's
            // remainder is kept. For example, 1536 gives i = 1, bytes = 1 and remainder = 512,
            // which prints "1.5 KB". Exactly 1024 stays "1024 B".
            for (i = 0; i + 1 < Suffix.Length && bytes > 1024; i++) {
                (bytes, remainder) = Math.DivRem(bytes, 1024);
            }

            if (i == 0)
                return $"{bytes} {Suffix[i]}";

            // The remainder in tenths of the unit is printed after the point. A remainder of 512
            // becomes "5".
            return $"{bytes}.{remainder * 10 / 1024} {Suffix[i]}";
        }

        #endregion

        #region Updater progress and actions
        // Updater's actions, and more
        private void UpdateWorkerInstance_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Each report from the updater carries its state object in UserState. That object
            // supplies the state, current file, file count and byte counts.
            UpdateWorker.UpdateWorkerProgressState userState = (UpdateWorker.UpdateWorkerProgressState)e.UserState;
            UpdateWorker.UpdateWorkerState state = userState.state;
            switch (state)
            {
                case UpdateWorker.UpdateWorkerState.Starting:
                {
                    // Play and version check stay disabled until
                    // UpdateWorkerInstance_RunWorkerCompleted enables them again.
                    Play1.IsEnabled = false;
                    btnVersionCheck.IsEnabled = false;
                    Status("Starting updater...");
                    StatusProgressBar.Value = StatusProgressBar.Minimum;
                    break;
                }
                case UpdateWorker.UpdateWorkerState.FetchingVer: {
                    Status("Fetching version...");
                    break;
                }
                case UpdateWorker.UpdateWorkerState.FetchingVerInfo: {
                    Status("Version mismatch. Fetching version information...");
                    break;
                }
                case UpdateWorker.UpdateWorkerState.UpdatingDiff: {
                    // lblStatusVersion is written three times here. The text left showing is the
                    // files-left/MB line from StatusDetails.
                    StatusProgressBar.Value = e.ProgressPercentage;
                    lblStatusVersion.Content = $"{e.ProgressPercentage}% Completed...";
                    Status($"Updating file - {userState.currentFile}", e.ProgressPercentage);
                    StatusDetails(userState.filesLeft, userState.bytesTotal, userState.bytesLoaded);
                    break;
                }
                case UpdateWorker.UpdateWorkerState.Finished: {
                    FinishProgress();
                    Status("Your client up to date - you are ready to play SysaTia!");
                    break;
                }
                case UpdateWorker.UpdateWorkerState.CheckingFiles: {
                    Status("Checking files mode.");
                    break;
                }
                case UpdateWorker.UpdateWorkerState.CheckingFilesError: {
                    Status("Checking files failed.");
                    FinishProgress();
                    // A null file name means the busy file could not be identified, so a generic
                    // message is shown.
                    if (userState.currentFile == null) {
                        MessageBox.Show("Unknown file busy. Close all client and launch updater again please!", "Launcher::Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    } else {
                        MessageBox.Show($"File {userState.currentFile} busy.\n\nClose ALL clients and launch updater again!", "Launcher::Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    // Closing the window after the message ends the launch attempt.
                    Close();
                    break;
                }
                case UpdateWorker.UpdateWorkerState.VerinfoFail: {
                    FinishProgress();
                    Status("Checking files failed!");
                    MessageBox.Show("Checking last game version fail for some reason!", "Launcher::Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    break;
                }
                case UpdateWorker.UpdateWorkerState.Redists: {
                    FinishProgress();
                    Status("Installing redistributables...");
                    break;
                }
                case UpdateWorker.UpdateWorkerState.Relaunch: {
                    // The relaunch only waits in the queue. It runs when the updater completes and
                    // its completion handler dequeues it.
                    Commands.Enqueue(QueueCommand.Relaunch);
                    break;
                }
                case UpdateWorker.UpdateWorkerState.Failed: {
                    FinishProgress();
                    Status("Error occurred while updating");
                    Close();
                    break;
                }
                case UpdateWorker.UpdateWorkerState.Cleanup: {
                    FinishProgress();
                    Status("Cleaning up...");
                    break;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread when the updater ends, whatever the outcome. It re-enables the
        /// buttons and takes the next queued step, such as a relaunch.
        /// </summary>
        private void UpdateWorkerInstance_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Play1.IsEnabled = true;
            btnVersionCheck.IsEnabled = true;
            ProcessQueueCommand();
        }
        
        #endregion

        #region Command Processing

        /// <summary>
        /// Takes at most one command. An empty queue does nothing. It is called from the
        /// constructor, from the server list and updater completion handlers, from the installer's
        /// Finished state, from the version check button and from the version check dialog.
        /// </summary>
        private void ProcessQueueCommand()
        {
            if (Commands.Count != 0)
            {
                QueueCommand command = Commands.Dequeue();
                ExecuteQueueCommand(command);
            }
        }

        private void ExecuteQueueCommand(QueueCommand command)
        {
            switch (command)
            {
                case QueueCommand.RunInstaller:
                    InstallWorkerInstance.Run();
                    break;
                case QueueCommand.RunUpdater:
                    // The version check button sets Cancel to true, so the flag is reset before
                    // each new run.
                    UpdateWorkerInstance.Cancel = false;
                    UpdateWorkerInstance.RunWorkerAsync();
                    break;
                case QueueCommand.Relaunch:
                    Relaunch();
                    break;
                case QueueCommand.VersionCheck:
                    // The dialog runs the version check. When its worker completes, the updater is
                    // queued. The updater starts at once only if no other worker is busy, and
                    // otherwise a completion handler picks it up.
                    VersionCheckControl versionCheckControl = new VersionCheckControl();
                    ICustomContentDialog customDialog = dialogManager.CreateCustomContentDialog(versionCheckControl, "Version Check", DialogMode.None);
                    versionCheckControl.Dialog = customDialog;
                    versionCheckControl.WorkerComplete += () => {
                        Commands.Enqueue(QueueCommand.RunUpdater);
                        if (!UpdateWorkerInstance.IsBusy && !ServerListWorkerInstance.IsBusy) {
                            // Continue server list generation loader and updater
                            ProcessQueueCommand();
                        }
                    };
                    customDialog.Show();
                    break;
            }
        }

        private void Relaunch()
        {
            // Starts the launcher by its stored name with the " -wait" argument. The current
            // process exits whether or not the start succeeded.
            ProcessStartInfo startInfo = new ProcessStartInfo(CurrentLauncherFilename);
            startInfo.Arguments = " -wait";
            try {
                Process.Start(startInfo);
            } catch (Exception e) {
                // A failed start is logged and reported to the user, and the process still exits.
                Log.PublishExceptionWarning(e, false);
                MessageBox.Show("Unable to restart the launcher!");
            }
            Environment.Exit(0);
        }
        #endregion

        #region Status
        // Status Events
        public void Status(string status, float percentage)
        {
            // Status text goes to the log only when the "StatusToLog" configuration entry is true.
            // It defaults to false.
            if (Configuration.LoadBooleanEntry("StatusToLog", false)) {
                Log.PublishLog(status);
            }
            lblStatusVersion.Content = status;
            // The label truncates the value, so 99.7 shows "99%". The bar value is clamped into
            // the bar's range, so 130 sets it to Maximum.
            lblUpdatePercentage.Content = ((int)percentage).ToString() + "% Completed...";
            lblUpdatePercentage.Visibility = Visibility.Visible;
            StatusProgressBar.Value = Math.Max(Math.Min(percentage, StatusProgressBar.Maximum), StatusProgressBar.Minimum);
        }

        /// <summary>
        /// Sets the text only. The bar and the percentage label keep their last values.
        /// </summary>
        public void Status(string status) {
            if (Configuration.LoadBooleanEntry("StatusToLog", false)) {
                Log.PublishLog(status);
            }
            lblStatusVersion.Content = status;
        }

        public void StatusDetails(int filesLeft, long bytesTotal, long bytesLoaded)
        {
            // Converts bytes to MB by dividing by 1024 twice. For example, 5,242,880 bytes is 5
            // MB, and the values are printed with up to two decimals.
            float totalMB = (float)bytesTotal / 1024 / 1024;
            float downloadMB = (float)bytesLoaded / 1024 / 1024;

            lblStatusVersion.Content = $"{filesLeft} files left" + " - " + $"{downloadMB:0.##} MB / {totalMB:0.##} MB";
        }

        /// <summary>
        /// Fills the bar, clears the status text and hides the percentage label. Callers usually
        /// set new text right after.
        /// </summary>
        private void FinishProgress() {
            StatusProgressBar.Value = StatusProgressBar.Maximum;
            lblStatusVersion.Content = "";
            lblUpdatePercentage.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Server info (Ranking boards)

        /// <summary>
        /// Maps a server key to a stats URL, which a configuration entry can override. An unknown
        /// key returns null, which the loader treats as a server with no stats. The URL is used as
        /// a format string, with the selected server's key at {0}.
        /// </summary>
        private static LauncherStats LoadServerInfo(string key)
        {
            string detailsUri = null;
            // Find server info
            switch (key) {
                case "SI":
                    detailsUri = Configuration.LoadEntry("ServerDetailsUri", "https://server-one.game-portal.example/launcherstats");
                    break;
                case "CS":
                    detailsUri = Configuration.LoadEntry("ServerDetailsUri", "https://server-two.game-portal.example/launcherstats");
                    break;
                default:
                    break;
            }
            if (detailsUri == null) {
                return null;
            }

            var response = WebClientHelper.DownloadBytes(string.Format(detailsUri, ServerCollection.SelectedCollection.Key));
            return JsonSerializer.Deserialize<LauncherStats>(response);
        }

        private void ServerInfoLoader_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. The result goes to ServerInfoLoader_ProgressChanged on
            // the UI thread. An exception here reaches RunWorkerCompleted as e.Error.
            serverInfoLoaderWorker.ReportProgress(0, LoadServerInfo(e.Argument as string));
        }

        private void ServerInfoLoader_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Load serverInfo statistics
            LauncherStats launcherStats = e.UserState as LauncherStats;
            // A null result leaves the stat labels hidden. The selector is restored in
            // RunWorkerCompleted.
            if (launcherStats == null) {
                return;
            }

            if (launcherStats.RankingGuild != null) {
                // Each known key fills one label. Unknown keys are ignored, and a key that is
                // missing leaves its label's previous text.
                foreach (KeyValuePair<string, string> entry in launcherStats.RankingGuild)
                {
                    switch (entry.Key) {
                        case "Top1Guild":
                            lblTop1Guild.Content = entry.Value;
                            break;
                        case "Top1Members":
                            lblTop1Members.Content = entry.Value;
                            break;
                        case "Top2Guild":
                            lblTop2Guild.Content = entry.Value;
                            break;
                        case "Top2Members":
                            lblTop2Members.Content = entry.Value;
                            break;
                        case "Top3Guild":
                            lblTop3Guild.Content = entry.Value;
                            break;
                        case "Top3Members":
                            lblTop3Members.Content = entry.Value;
                            break;
                    }
                }
            }

            if (launcherStats.RankingLevel != null) {
                foreach (KeyValuePair<string, string> entry in launcherStats.RankingLevel)
                {
                    switch (entry.Key) {
                        case "Top1Player":
                            lblTop1Name.Content = entry.Value;
                            break;
                        case "Top1Level":
                            lblTop1Rank.Content = entry.Value;
                            break;
                        case "Top2Player":
                            lblTop2Name.Content = entry.Value;
                            break;
                        case "Top2Level":
                            lblTop2Rank.Content = entry.Value;
                            break;
                        case "Top3Player":
                            lblTop3Name.Content = entry.Value;
                            break;
                        case "Top3Level":
                            lblTop3Rank.Content = entry.Value;
                            break;
                    }
                }
            }

            lblPlayersOnline.Content = launcherStats.OnlinePlayers;

            // Only the player count and the selector are made visible here. The ranking labels
            // keep the visibility that DisableAllServerInfo gave them.
            EnableAllServerInfo();
        }

        private void ServerInfoLoader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Stats that failed to load, or of a server with no stats, stay hidden, but another
            // server can still be picked.
            if (e.Error != null) {
                // Load errors are only logged, and the window carries on.
                Log.PublishExceptionWarning(e.Error, false);
            }
            cbServerSelection.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides all stat labels and the selector while a server's stats load.
        /// </summary>
        public void DisableAllServerInfo() {
            lblTop1Guild.Visibility = Visibility.Hidden;
            lblTop2Guild.Visibility = Visibility.Hidden;
            lblTop3Guild.Visibility = Visibility.Hidden;
            lblTop1Members.Visibility = Visibility.Hidden;
            lblTop2Members.Visibility = Visibility.Hidden;
            lblTop3Members.Visibility = Visibility.Hidden;
            lblTop1Name.Visibility = Visibility.Hidden;
            lblTop2Name.Visibility = Visibility.Hidden;
            lblTop3Name.Visibility = Visibility.Hidden;
            lblTop1Rank.Visibility = Visibility.Hidden;
            lblTop2Rank.Visibility = Visibility.Hidden;
            lblTop3Rank.Visibility = Visibility.Hidden;
            lblPlayersOnline.Visibility = Visibility.Hidden;
            cbServerSelection.Visibility = Visibility.Hidden;
        }

        public void EnableAllServerInfo()
        {
            lblPlayersOnline.Visibility = Visibility.Visible;
            cbServerSelection.Visibility = Visibility.Visible;
        }

        #endregion

        /// <summary>
        /// Ignores the selection when no server list was loaded or the index is out of range,
        /// including the -1 after Clear.
        /// </summary>
        private void CbServerSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(ServerCollection.LoadedServerCollectionList != null) {
                if (cbServerSelection.SelectedIndex >= 0
                     && cbServerSelection.SelectedIndex < ServerCollection.LoadedServerCollectionList.Count) {
                    // This also hides the selector. It reappears when
                    // ServerInfoLoader_ProgressChanged receives a non-null result or the loader
                    // completes, so a second selection cannot start the loader while it is busy.
                    DisableAllServerInfo();
                    ServerCollection.SelectedCollection = ServerCollection.LoadedServerCollectionList[cbServerSelection.SelectedIndex];
                    // The server key is passed as e.Argument to ServerInfoLoader_DoWork.
                    serverInfoLoaderWorker.RunWorkerAsync(ServerCollection.SelectedCollection.Key);
                    UpdateNews();
                }
            }
        }

        #region Buttons & Server Selection
        // Start game
        private void Play1_Click(object sender, RoutedEventArgs e)
        {
            // SelectedCollection is set only by a valid server selection.
            if (ServerCollection.SelectedCollection != null) {
                StartGame();
            } else {
                MessageBox.Show("No selected server to launch!", "Game::StartGame", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void StartGame()
        {
            // After the game starts, the window is minimized and the launcher process exits.
            Game.Run();
            WindowState = WindowState.Minimized;
            Environment.Exit(0);
        }


        // Open news
        private void LblNews_Click(int? index) {
            // A null index is ignored, and so is an index beyond the loaded ids, such as a blank
            // slot when fewer than six threads were fetched. The URL is the selected server's
            // ForumUrl followed by the thread id.
            if(index != null) {
                if (ids.Count > (int)index) {
                    Process.Start(new ProcessStartInfo(ServerCollection.LoadedServerCollectionList[cbServerSelection.SelectedIndex].ForumUrl + ids[(int)index])
                    {
                        UseShellExecute = true
                    });
                }
            }
        }

        // Open version check
        private void BtnVersionCheck_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Signals the updater and the server list loader to stop, and replaces any queued
            // steps with a single version check.
            UpdateWorkerInstance.Cancel = true;
            ServerListWorkerInstance.CancelAsync();
            Commands.Clear();
            Commands.Enqueue(QueueCommand.VersionCheck);
            // While either worker is busy, that worker's completion handler starts the version
            // check. Otherwise it starts now.
            if (UpdateWorkerInstance.IsBusy) {
                Status("Version check begin after current active operation finished");
            } else if (!UpdateWorkerInstance.IsBusy && ServerListWorkerInstance.IsBusy) {
                Status("Version check begin after current active operation finished");
            } else {
                ProcessQueueCommand();
            }
        }

        // Drag the launcher
        private void FrmMain_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove returns when the button is released and swallows that release. A synthetic
            // MouseLeftButtonUp is raised afterwards so handlers waiting for the up event still
            // receive one.
            DragMove();
            MouseButtonEventArgs args = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left);
            args.RoutedEvent = MouseLeftButtonUpEvent;
            RaiseEvent(args);
        }

        // Open vote page
        private void Btnvote_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://vote.game-portal.example/vote")
            {
                UseShellExecute = true
            });
        }

        // Open options window
        private void BtnOptions_Click(object sender, RoutedEventArgs e)
        {
            // Opens the options in a dialog inside this window. The control keeps a reference to
            // the dialog so it can close itself.
            OptionsControl optionsControl = new OptionsControl();
            ICustomContentDialog customDialog = dialogManager.CreateCustomContentDialog(optionsControl, "Options", DialogMode.None);
            optionsControl.Dialog = customDialog;
            customDialog.Show();
        }

        // Button minimize
        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        #endregion

        #region News stuffs
        
        /// <summary>
        /// Returns when no valid server is selected or the server has no news URL. Otherwise it
        /// fetches a JSON list of forum threads on the thread pool.
        /// </summary>
        private void UpdateNews() {
            if (cbServerSelection.SelectedIndex < 0
                || cbServerSelection.SelectedIndex >= ServerCollection.LoadedServerCollectionList.Count) {
                return;
            }
            string newsUrl = ServerCollection.LoadedServerCollectionList[cbServerSelection.SelectedIndex].News;
            if (string.IsNullOrEmpty(newsUrl)) {
                return;
            }

            Task.Run(() =>
            {
                var client = new System.Net.WebClient();
                // Headers sent with the news request.
                client.Headers.Add("Accept: text/html, application/xhtml+xml, */*");
                client.Headers.Add("User-Agent: Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)");
                
                List<string> titles = new List<string>();
                List<int> ids = new List<int>();
                List<string> createdAt = new List<string>();

                // A download or parse failure is swallowed, and the slots are then filled with
                // placeholders below.
                try {
                    var response = client.DownloadString(newsUrl);
                    var result = JsonSerializer.Deserialize<List<ForumThread>>(response);
                    foreach(ForumThread item in result) {
                        titles.Add(item.ThreadTitle);
                        ids.Add(item.ThreadId);
                        createdAt.Add(item.ThreadCreatedAt);
                    }
                } catch (Exception) {

                }
                // Fill with empty cells
                for (int i = titles.Count; i < 6; i++) {
                    // Pads the lists to six slots. With four threads, slots 4 and 5 are blank.
                    // With none, slot 0 reads "Failed to get news" and the rest are blank. Beyond
                    // six, only the first six titles are shown, but ids keeps them all.
                    if(i == 0) {
                        titles.Add("Failed to get news");
                        createdAt.Add("");
                    } else {
                        titles.Add("");
                        createdAt.Add("");
                    }
                }
                // The local ids list shadows the field. The field is replaced here, on the UI
                // thread, where LblNews_Click reads it.
                Dispatcher.Invoke(() =>
                {
                    this.ids.Clear();
                    this.ids.AddRange(ids);
                    lblNews1H.Content = titles[0];
                    lblNews1D.Content = createdAt[0];
                    lblNews2H.Content = titles[1];
                    lblNews2D.Content = createdAt[1];
                    lblNews3H.Content = titles[2];
                    lblNews3D.Content = createdAt[2];
                    lblNews4H.Content = titles[3];
                    lblNews4D.Content = createdAt[3];
                    lblNews5H.Content = titles[4];
                    lblNews5D.Content = createdAt[4];
                    lblNews6H.Content = titles[5];
                    lblNews6D.Content = createdAt[5];
                });
            });
        }
        #endregion

        #region Import kernel32.dll
#pragma warning disable CA1401 // P/Invokes should not be visible
        // Import libs
        [System.Runtime.InteropServices.DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Win32 INI helpers. GetPrivateProfileInt reads an integer from a section and key of an
        /// INI file, returning nDefault when the entry is absent. WritePrivateProfileString writes
        /// a string entry.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32")]
        static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);
#pragma warning restore CA1401 // P/Invokes should not be visible
        #endregion
    }
}
