/*
 * On load, a background worker fetches the server's version info and hashes each listed file it
 * finds under the current directory, reporting each file to the label and progress bar. When the
 * worker ends, any error is logged, Dialog is closed and WorkerComplete is raised. Dialog must
 * therefore be set before the work finishes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Technewlogic.WpfDialogManagement.Contracts;

namespace TorbeNia
{
    /// <summary>
    /// Hashes the game files that the server lists and writes what it found as the local version
    /// info, emptying the local version record, so that the updater that follows fetches every file
    /// that is missing or differs.
    /// </summary>
    public partial class VersionCheckControl : UserControl
    {
        public IDialog Dialog { get; set; }

        public event Action WorkerComplete;

        private readonly BaseBackgroundWorker worker = new BaseBackgroundWorker();

        public VersionCheckControl()
        {
            InitializeComponent();
            worker.DoWork += Worker_DoWork;
            worker.ProgressChanged += Worker_ProgressChanged;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        private void VersionCheckControl_Loaded(object sender, RoutedEventArgs e)
        {
            worker.RunWorkerAsync();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            VerInfo serverVerInfo = VerInfo.Parse(Fetcher.FetchServerVerInfo());
            List<string> localVerInfo = new List<string>();
            int currentFileNum = 0;
            foreach (VerInfoEntry entry in serverVerInfo.Files.Values)
            {
                // The percentage is taken before the increment and multiplied before the integer
                // division. With 4 files it reports 0, 25, 50 and 75. An empty list never enters
                // the loop, so there is no division by zero.
                worker.ReportProgress(100 * currentFileNum++ / serverVerInfo.Files.Count, entry.FileName);
                // Backslashes become '/' and leading separators are trimmed, so that Path.Combine
                // does not treat the name as rooted. For example, "\data\a.dat" resolves to
                // data/a.dat under the current directory.
                string filePath = Path.Combine(Environment.CurrentDirectory, entry.FileName.Replace('\\', '/').TrimStart('/'));
                if (File.Exists(filePath))
                {
                    // Uses the "name,hash,length" form that VerInfo.Parse reads. A missing file
                    // gets no line at all.
                    localVerInfo.Add(entry.FileName + "," + PackerHelper.HashFromFile(filePath) + "," + PackerHelper.GetFileLength(filePath));
                }
            }

            File.WriteAllLines(Configuration.LoadEntry("LocalVerInfo", null), localVerInfo);
            // An empty record reads the same as the one FetchLocalVerRec returns when the file is
            // missing.
            File.WriteAllText(Configuration.LoadEntry("LocalVer", null), "");
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            txtCurrentFile.Text = $"Checking {e.UserState}";
            progressBar.Value = e.ProgressPercentage;
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception from DoWork arrives here in e.Error. It is logged, but the dialog still
            // closes and WorkerComplete still fires, so the next step runs after a failed check
            // too.
            if (e.Error != null)
            {
                Log.PublishExceptionWarning(e.Error);
            }

            Dialog.Close();
            WorkerComplete?.Invoke();
        }
    }
}
