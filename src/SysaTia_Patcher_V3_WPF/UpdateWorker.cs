/*
 * Brings a game install in line with the server's file list as background work and reports each
 * phase through an UpdateWorkerProgressState. The DoWork handler compares the local and server
 * version records and makes the user close running game instances from this install. It then runs
 * DoUpdate, the redistributable installers and cleanup. DoUpdate diffs the two VerInfo lists: if
 * any patcher files differ, only those are replaced, one by one, with .tmp backups that are
 * restored on failure. Otherwise the other files are checked for write access and fetched by up to
 * four parallel tasks, and the merged local list is written back.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace SysaTia_Patcher_V3_WPF
{
    public class UpdateWorker : BaseBackgroundWorker
    {
        /// <summary>
        /// A difference in any of these sends DoUpdate down the patcher-only path; an entry matches
        /// when its file name, with all slashes removed, equals one of these ignoring case.
        /// </summary>
        private static readonly string[] PatcherFiles =
        {
            "configuration.xml",
            "SysaTia Launcher.exe",
            "ICSharpCode.SharpZipLib.dll",
            "Newtonsoft.Json.dll",
            "System.Buffers.dll",
            "System.Memory.dll",
            "System.Numerics.Vectors.dll",
            "System.Runtime.CompilerServices.Unsafe.dll",
            "System.Threading.Tasks.Extensions.dll"
        };
        /// <summary>
        /// Process names without extension, compared exactly with Process.ProcessName when looking
        /// for running game instances.
        /// </summary>
        private static readonly string[] gameExeFiles = { "Game_30FPS", "Game_60FPS" };

        public UpdateWorker()
        {
            DoWork += UpdateWorker_DoWork;
        }

        // State of our progress.
        public class UpdateWorkerProgressState
        {
            /// <summary>
            /// A class rather than a struct, because UpdateFiles passes one instance to every
            /// ReportProgress call while background tasks keep changing its fields.
            /// </summary>
            public UpdateWorkerState state;
            public string? currentFile;
            /// <summary>
            /// Files not yet counted as done, computed as total minus the shared counter; for
            /// example, 12 files with 3 done gives 9.
            /// </summary>
            public int filesLeft;
            /// <summary>
            /// Sum of FileLength over every entry being updated; bytesLoaded grows by a file's
            /// whole length only once that file is verified or already matches, not during its
            /// download.
            /// </summary>
            public long bytesTotal;
            public long bytesLoaded;
        }

        // All the different states.
        public enum UpdateWorkerState
        {
            Starting,
            FetchingVer,
            FetchingVerInfo,
            CheckingDiff,
            FetchingDiff,
            UpdatingDiff,
            FileDownloaded,
            Finished,
            CheckingFiles,
            CheckingFilesError,
            VerinfoFail,
            Relaunch,
            Failed,
            Cleanup,
            Redists
        }

        /// <summary>
        /// Polled between files by TestFiles and UpdateFiles, and once more before normal files are
        /// fetched; the patcher-file path does not check it. It is reset to false at the start of
        /// each run.
        /// </summary>
        public bool Cancel { get; set; }

        private void UpdateWorker_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs eventArgs)
        {
            try
            {
                Cancel = false;
                ReportProgress(0,
                new UpdateWorkerProgressState()
                {
                    state = UpdateWorkerState.Starting,
                });

                // Only the two version record strings are compared, so any difference in the text,
                // not just a newer server version, counts as an update.
                if (!IsUpdateNeeded())
                {
                    Log.PublishDebugLog("Update not needed");
                }
                else
                {
                    Log.PublishDebugLog("Update needed");
                    List<Process> procs;
                    // The check is repeated after every answer: Yes kills the matching processes
                    // and checks again, No just checks again so the user can close them, and
                    // Cancel or closing the box reports Failed and stops.
                    while ((procs = GetGameProcesses()).Count > 0)
                    {
                        MessageBoxResult res = MessageBox.Show("Please close the game before updating\nClick yes to attempt to close the all running instances", "Warning!", MessageBoxButton.YesNoCancel);
                        switch (res)
                        {
                            case MessageBoxResult.Yes:
                                foreach (Process proc in procs)
                                {
                                    proc.Kill();
                                }
                                break;
                            case MessageBoxResult.No:
                                break;
                            default:
                                ReportProgress(100, new UpdateWorkerProgressState() { state = UpdateWorkerState.Failed });
                                return;
                        }
                        // Processes from GetGameProcesses are owned here and disposed after each
                        // round; the next pass fetches a fresh list.
                        procs.ForEach(proc => proc.Dispose());
                    }
                    // Do update
                    if (!DoUpdate())
                    {
                        // On a false result (files in use, cancellation, or a patcher update that
                        // was rolled back) the method returns without a Finished report, and
                        // redists and cleanup are skipped.
                        return;
                    }

                    // This also runs after the patcher path, which has already reported Relaunch.
                    DoRedists();
                    DoCleanup();
                    // Now the update is finished
                }
                ReportProgress(100,
                    new UpdateWorkerProgressState()
                    {
                        state = UpdateWorkerState.Finished,
                    });
            }
            catch (Exception ex)
            {
                // Errors from background file tasks arrive wrapped in an AggregateException from
                // Task.WaitAll. When every inner error is a UserMappedFileException, the first one
                // is logged as a warning and its file is reported as CheckingFilesError instead of
                // a general failure.
                if (ex is AggregateException ae && ae.InnerExceptions.All(e => e is UserMappedFileException))
                {
                    UserMappedFileException umfe = (UserMappedFileException)ae.InnerExceptions.First();
                    Log.PublishExceptionWarning(umfe, false);
                    ReportProgress(0, new UpdateWorkerProgressState() { state = UpdateWorkerState.CheckingFilesError, currentFile = umfe.File });
                    return;
                }
                Log.PublishExceptionLog(ex);
                ReportProgress(100, new UpdateWorkerProgressState() { state = UpdateWorkerState.Failed });
            }
        }

        private bool IsUpdateNeeded()
        {
            ReportProgress(0,
                new UpdateWorkerProgressState()
                {
                    state = UpdateWorkerState.FetchingVer,
                });

            string localVerRec = Fetcher.FetchLocalVerRec();
            string serverVerRec = Fetcher.FetchServerVerRec();
            Log.PublishDebugLog($"LocalVerRec: {localVerRec}, ServerVerRec: {serverVerRec}");
            return localVerRec != serverVerRec;
        }

        private bool DoUpdate()
        {
            ReportProgress(0,
                new UpdateWorkerProgressState()
                {
                    state = UpdateWorkerState.FetchingVerInfo,
                });

            // Both lists are parsed from name,hash,length lines. The difference holds changed or
            // new server entries plus '-'-prefixed keys for files only the local list has.
            VerInfo localVerInfo = VerInfo.Parse(Fetcher.FetchLocalVerInfo());
            VerInfo serverVerInfo = VerInfo.Parse(Fetcher.FetchServerVerInfo());
            VerInfo difference = VerInfo.Difference(localVerInfo, serverVerInfo);

            ReportProgress(0,
                new UpdateWorkerProgressState()
                {
                    state = UpdateWorkerState.FetchingDiff,
                });

            // Patcher files are handled on their own, and this call leaves every other difference
            // untouched.
            if (ContainsPatcherFiles(difference, out VerInfo patcherFiles))
            {
                Log.PublishDebugLog("Patching patcher files");
                if (!UpdateFiles(patcherFiles, true, out VerInfo updatedFiles))
                {
                    return false;
                }

                foreach (VerInfoEntry entry in updatedFiles.Files.Values)
                {
                    // UpdateFile leaves backups next to each file with a .tmp suffix. They are
                    // removed only after every patcher file succeeded, and a failed delete is
                    // ignored so that one leftover backup does not undo the update.
                    string filePathTarget = Path.Combine(Environment.CurrentDirectory, entry.FileName.Replace('\\', '/').TrimStart('/') + ".tmp");
                    if (File.Exists(filePathTarget))
                    {
                        try
                        {
                            File.Delete(filePathTarget);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                ReportProgress(100,
                    new UpdateWorkerProgressState()
                    {
                        state = UpdateWorkerState.Relaunch,
                    });
                // The local list is merged and written back in the same name,hash,length form that
                // Parse reads, so the next Difference does not fetch these files again.
                localVerInfo.Update(updatedFiles);
                File.WriteAllLines(Configuration.LoadEntry("LocalVerInfo", null), localVerInfo.Files.Values.Select(x => x.FileName + "," + x.FileHash + "," + x.FileLength));

                return true;
            }

            Log.PublishDebugLog("Patching normal files");
            // Each existing target is opened for writing first, so a locked file stops the update
            // before anything is downloaded.
            if (!TestFiles(difference))
            {
                Log.PublishDebugLog("Files in use");
                return false;
            }

            // TestFiles returns true when it is cancelled, so the cancellation is caught here
            // instead.
            if (Cancel)
                return false;

            // If Cancel is set partway through, UpdateFiles returns only the files finished so
            // far, and only those are merged into the local list.
            UpdateFiles(difference, false, out VerInfo updatedFilesNonPatcher);
            localVerInfo.Update(updatedFilesNonPatcher);

            File.WriteAllLines(Configuration.LoadEntry("LocalVerInfo", null), localVerInfo.Files.Values.Select(x => x.FileName + "," + x.FileHash + "," + x.FileLength));

            // Any entry that failed all its retries, or was skipped by cancellation, stays in this
            // difference; only an empty difference lets Fetcher.SwapVerFiles run.
            VerInfo remainingDifference = VerInfo.Difference(localVerInfo, serverVerInfo);
            if (remainingDifference.Files.Count == 0)
            {
                Fetcher.SwapVerFiles(null);
                Log.PublishDebugLog("Patching complete");
            }

            else { Log.PublishDebugLog("Patching incomplete"); }
            ReportProgress(100,
            new UpdateWorkerProgressState()
            {
                state = UpdateWorkerState.Finished,
            });

            return true;
        }

        /// <summary>
        /// Sums the bytes of all entries, then updates each one, either sequentially for patcher
        /// files or through four task slots otherwise, and collects the successes in
        /// updatedFilesOut. Only the patcher path returns false, and only after restoring every
        /// .tmp backup taken so far, including the one for the entry that failed.
        /// </summary>
        private bool UpdateFiles(VerInfo files, bool isPatcherUpdate, out VerInfo updatedFilesOut)
        {
            var updatedFiles = new VerInfo
            {
                Files = new ConcurrentDictionary<string, VerInfoEntry>()
            };

            var updateState = new UpdateWorkerProgressState
            {
                state = UpdateWorkerState.UpdatingDiff,
                currentFile = "",
                filesLeft = 0,
                bytesTotal = 0,
                bytesLoaded = 0
            };

            foreach (VerInfoEntry changedFile in files.Files.Values)
            {
                updateState.bytesTotal += changedFile.FileLength;
            }

            int currentFileNum = 0;
            var totalFileNum = files.Files.Count;
            updateState.filesLeft = totalFileNum - currentFileNum;

            // This guards the division: an empty list reports nothing and goes straight to the
            // final WaitAll with no tasks.
            if (totalFileNum != 0)
                ReportProgress(100 * currentFileNum / totalFileNum, updateState);

            // A fixed pool of four slots, where a null slot has never been used, so at most four
            // files are fetched at once.
            var backgroundTasks = new Task[4];

            Dictionary<string, OptionsControl.TweakInfo> tweakFiles = OptionsControl.GetTweakFiles();
            foreach (var entry in files.Files)
            {
                // Cancellation waits for the running tasks to finish, then returns what has been
                // done as a successful partial result.
                if (Cancel && !isPatcherUpdate)
                {
                    Task.WaitAll(backgroundTasks.Where(task => task != null).ToArray());
                    updatedFilesOut = updatedFiles;
                    return true;
                }

                try
                {
                    if (isPatcherUpdate)
                    {
                        UpdateFile(entry, updatedFiles, tweakFiles, updateState, ref currentFileNum, totalFileNum, isPatcherUpdate); // Sequential update in the current thread
                    }
                    else
                    {
                        KeyValuePair<string, VerInfoEntry> entryCopy = new(entry.Key, entry.Value);

                        // Takes the first empty slot; when all are busy, Task.WaitAny blocks and
                        // returns the index of a finished task whose slot is then reused. For
                        // example, with four slots busy and slot 2 finishing first, the next file
                        // goes into slot 2, unless that task faulted, in which case the loop
                        // stops.
                        int backTaskIdx = 0;
                        // Look for an unused task slot
                        for (; backTaskIdx < backgroundTasks.Length; ++backTaskIdx)
                        {
                            if (backgroundTasks[backTaskIdx] == null)
                            {
                                break;
                            }
                        }
                        // Wait for any to free up if looped through all tasks
                        if (backTaskIdx == backgroundTasks.Length)
                            backTaskIdx = Task.WaitAny(backgroundTasks);
                        // A failed task keeps its slot, so that the WaitAll below throws its error
                        if (backgroundTasks[backTaskIdx]?.IsFaulted == true)
                            break;
                        // updatedFiles, updateState and the captured currentFileNum are shared by
                        // all tasks; updatedFiles is a ConcurrentDictionary and the counter is
                        // changed with Interlocked.
                        backgroundTasks[backTaskIdx] = Task.Run(() =>
                        {
                            try
                            {
                                UpdateFile(entryCopy, updatedFiles, tweakFiles, updateState, ref currentFileNum, totalFileNum, isPatcherUpdate); // ThreadSafe update in the background
                            }
                            catch (UserMappedFileException)
                            {
                                // Rethrown without logging, because DoWork logs it as a warning
                                // once it arrives there.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                Log.PublishExceptionLog(ex);
                                throw;
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Only errors thrown on this thread land here, which means the sequential
                    // patcher update or starting a task. Background errors surface from the
                    // WaitAll calls instead, and for normal files the loop just goes on.
                    Log.PublishExceptionLog(ex);
                    if (isPatcherUpdate)
                    {
                        Log.PublishDebugLog("Patching failed during patcher update");
                        try
                        {
                            // Rolls back every file replaced so far, plus the failing one. Where
                            // both the file and its backup exist, the file is deleted, then the
                            // .tmp backup is moved back into place; a file without a backup is
                            // left as it is.
                            foreach (VerInfoEntry entryN in updatedFiles.Files.Values.Append(entry.Value))
                            {
                                string filePathOrig = Path.Combine(Environment.CurrentDirectory, entryN.FileName.Replace('\\', '/').TrimStart('/'));
                                string filePathTarget = filePathOrig + ".tmp";

                                if (File.Exists(filePathOrig) && File.Exists(filePathTarget))
                                {
                                    File.Delete(filePathOrig);
                                }

                                if (File.Exists(filePathTarget))
                                {
                                    File.Move(filePathTarget, filePathOrig);
                                }
                            }
                        }
                        catch (Exception ex2)
                        {
                            Log.PublishExceptionLog(ex2);
                        }
                        // Emptied so that no file counts as updated after the rollback.
                        updatedFiles.Files.Clear();
                        updatedFilesOut = updatedFiles;
                        return false;
                    }
                }
            }

            // Rethrows, as an AggregateException, any error from a background task, including a
            // faulted task whose slot was kept when the loop stopped early.
            Task.WaitAll(backgroundTasks.Where(task => task != null).ToArray());
            updatedFilesOut = updatedFiles;
            return true;
        }

        /// <summary>
        /// Brings one entry in line with the server: '-' entries are removed or backed up, files
        /// whose hash already matches are skipped, and otherwise the packed file is fetched and
        /// unpacked up to three times and its hash checked. Each success is added to updatedFiles
        /// and advances the shared file counter and byte total. A normal entry that fails all three
        /// attempts is simply left out.
        /// </summary>
        private void UpdateFile(KeyValuePair<string, VerInfoEntry> entry, VerInfo updatedFiles, Dictionary<string, OptionsControl.TweakInfo> tweakFiles, UpdateWorkerProgressState updateState, ref int currentFileNum, int totalFileNum, bool isPatcherUpdate)
        {
            // currentFile is shared by all tasks, so each write to it is made under the state
            // object's lock.
            lock (updateState)
            {
                updateState.currentFile = entry.Value.FileInfo.Name;
            }
            // Percentage of files done so far; for example, 3 of 12 done gives 100*3/12 = 25.
            // totalFileNum is at least 1 here, since an entry exists.
            ReportProgress(100 * currentFileNum / totalFileNum, updateState);

            string filePath = Path.Combine(Environment.CurrentDirectory, entry.Value.FileName.Replace('\\', '/').TrimStart('/'));

            // A leading '-' on the key marks a file the server no longer lists, as
            // VerInfo.Difference builds it; the path itself comes from the entry's FileName.
            if (entry.Key.StartsWith("-"))
            {
                // If patcher update, create temporary file for later removal once done
                if (isPatcherUpdate)
                {
                    string filePathTarget = filePath + ".tmp";
                    if (File.Exists(filePathTarget))
                        File.Delete(filePathTarget);

                    if (File.Exists(filePath))
                        File.Move(filePath, filePathTarget);
                }
                // Otherwise delete right away
                else
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }

                Log.PublishDebugLog($"Successfully deleted file: {entry.Key}");
                // Deletions are recorded as updated, but they do not move the file counter or
                // bytesLoaded.
                updatedFiles.Files.TryAdd(entry.Key, entry.Value);
                return;
            }

            if (File.Exists(filePath))
            {
                // A file already on disk with the expected hash counts as done without a download.
                if (PackerHelper.HashFromFile(filePath) == entry.Value.FileHash)
                {
                    Log.PublishDebugLog($"File already updated: {entry.Key}");
                    updatedFiles.Files.TryAdd(entry.Key, entry.Value);

                    Interlocked.Increment(ref currentFileNum);
                    Interlocked.Add(ref updateState.bytesLoaded, entry.Value.FileLength);
                    updateState.filesLeft = totalFileNum - currentFileNum;
                    return;
                }
            }

            string? realPath = null;
            if (!isPatcherUpdate)
            {
                // Tweak lookup uses a lowercase, forward-slash form of the name without a leading
                // slash; for example, '\Data\X.dat' becomes 'data/x.dat'. Patcher files never go
                // through tweak redirection.
                string unifiedName = entry.Value.FileName.Replace('\\', '/').TrimStart('/').ToLower();
                if (tweakFiles.TryGetValue(unifiedName, out OptionsControl.TweakInfo tweakInfo) && tweakInfo.active)
                {
                    // complex tweak file
                    if (unifiedName.StartsWith(tweakInfo.path.ToLower()))
                    {
                        // When the name lies under the tweak's path, the target is the real_path
                        // of the tweak file whose file_name matches the bare file name. If none
                        // matches, realPath stays null and the default path below is used.
                        string smallFileName = Path.GetFileName(unifiedName);
                        foreach (OptionsControl.TweakFileInfo fileInfo in tweakInfo.files)
                        {
                            if (fileInfo.file_name.ToLower() == smallFileName)
                            {
                                realPath = Environment.CurrentDirectory + Path.DirectorySeparatorChar + fileInfo.real_path;
                                break;
                            }
                        }
                    }
                    // simple tweak file
                    else
                    {
                        // Otherwise the file goes directly under the tweak's path with its own
                        // file name, keeping the tweak path's original casing.
                        realPath = Environment.CurrentDirectory + Path.DirectorySeparatorChar + tweakInfo.path + Path.DirectorySeparatorChar + Path.GetFileName(unifiedName);
                    }
                    if (string.IsNullOrEmpty(realPath))
                    {
                        Log.PublishDebugLog($"Couldn't find real path for tweak file: {entry.Key}");
                    }
                    else
                    {
                        Log.PublishDebugLog($"Patching tweak file: {entry.Key}, real path: {realPath}");
                    }
                }
            }

            // Retry server fetch in case of errors
            bool backedUp = false;
            // Up to three fetch attempts. An attempt succeeds only when the unpacked file's hash
            // matches; a missing packed file just moves on to the next attempt.
            for (int fetchCtr = 0; fetchCtr < 3; fetchCtr++)
            {
                var filePackedPath = Fetcher.FetchFileFromServer(entry.Value.FileName, entry.Value.FileHash);

                if (File.Exists(filePackedPath))
                {
                    // Without a tweak target, the file is unpacked beside the packed copy, at the
                    // packed path with '.pack' removed.
                    if (string.IsNullOrEmpty(realPath))
                        realPath = filePackedPath.Replace(".pack", "");

                    // If patcher update, create temporary file for later removal once done; a retry keeps it
                    if (isPatcherUpdate && !backedUp)
                    {
                        string filePathTarget = realPath + ".tmp";
                        if (File.Exists(filePathTarget))
                            File.Delete(filePathTarget);

                        if (File.Exists(realPath))
                            File.Move(realPath, filePathTarget);
                        // Setting this keeps a retry from moving a failed attempt's unpacked
                        // output over the real backup.
                        backedUp = true;
                    }

                    try
                    {
                        PackerHelper.Unpack(filePackedPath, realPath);
                    }
                    catch (IOException ex)
                    {
                        // One specific IOException HResult becomes a UserMappedFileException
                        // carrying the target path, which DoWork reports as a file error instead
                        // of a general failure; other IO errors propagate unchanged.
                        if (ex.HResult == -2147023672)
                        {
                            throw new UserMappedFileException(ex, realPath);
                        }
                        else
                        {
                            throw;
                        }
                    }

                    string actualHash = PackerHelper.HashFromFile(realPath);
                    if (actualHash == entry.Value.FileHash)
                    {
                        Log.PublishDebugLog($"Successfully patched file: {entry.Key}");
                        // The packed copy is removed only once the unpacked file has verified. On
                        // a hash mismatch it is left, and the next attempt fetches again.
                        File.Delete(filePackedPath);
                        updatedFiles.Files.TryAdd(entry.Key, entry.Value);

                        Interlocked.Increment(ref currentFileNum);
                        Interlocked.Add(ref updateState.bytesLoaded, entry.Value.FileLength);
                        updateState.filesLeft = totalFileNum - currentFileNum;
                        return;
                    }

                    Log.PublishLog($"Failed to patch file: {entry.Key}, hash: {actualHash}, should be: {entry.Value.FileHash}");
                }
            }

            // The patcher update rolls back and does not relaunch
            if (isPatcherUpdate)
                throw new Exception($"Failed to patch file: {entry.Key}");
        }

        /// <summary>
        /// Opens each listed file that exists for writing and closes it at once, reporting progress
        /// per file. The first failure is logged as a warning and reported as CheckingFilesError
        /// with that file's name. Cancellation returns true and leaves the Cancel check to
        /// DoUpdate.
        /// </summary>
        private bool TestFiles(VerInfo verInfo)
        {
            int currentFileNum = 0;
            int totalFileNum = verInfo.Files.Count;

            foreach (VerInfoEntry entry in verInfo.Files.Values)
            {
                if (Cancel)
                    return true;

                // The post-increment makes the first report 0 percent; for example, with 4 files
                // the reports are 0, 25, 50 and 75.
                ReportProgress(100 * currentFileNum++ / totalFileNum,
                new UpdateWorkerProgressState()
                {
                    state = UpdateWorkerState.CheckingFiles,
                });

                try
                {
                    // get joined file path
                    string filePath = Path.Combine(Environment.CurrentDirectory, entry.FileName.Replace('\\', '/').TrimStart('/'));

                    if (File.Exists(filePath))
                    {
                        File.Open(filePath, FileMode.Open, FileAccess.Write).Close();
                    }
                }
                catch (Exception ex)
                {
                    Log.PublishExceptionWarning(ex, false);
                    ReportProgress(0, new UpdateWorkerProgressState() { state = UpdateWorkerState.CheckingFilesError, currentFile = entry.FileName });
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Collects into patcherFilesVerInfo every entry whose file name, with all slashes removed
        /// and lowercased, equals one of PatcherFiles, and returns whether there was any. Because
        /// the slashes are dropped rather than the directory, 'sub\Newtonsoft.Json.dll' becomes
        /// 'subnewtonsoft.json.dll' and does not match.
        /// </summary>
        public static bool ContainsPatcherFiles(VerInfo verInfo, out VerInfo patcherFilesVerInfo)
        {
            patcherFilesVerInfo = new VerInfo()
            {
                Files = new ConcurrentDictionary<string, VerInfoEntry>()
            };

            foreach (var entry in verInfo.Files)
            {
                foreach (string fileName in PatcherFiles)
                {
                    if (entry.Value.FileName.Replace('\\', '/').Replace("/", "").ToLower() == fileName.ToLower())
                    {
                        patcherFilesVerInfo.Files.TryAdd(entry.Key, entry.Value);
                        Log.PublishDebugLog($"Need to patch patcher file: {entry.Key}");
                    }
                }
            }

            return (patcherFilesVerInfo.Files.Count != 0);
        }

        /// <summary>
        /// Runs whichever bundled installers exist at paths relative to the current directory, each
        /// one silently. They run one after another because every start waits for exit, and the x64
        /// runtime is skipped on a 32-bit OS.
        /// </summary>
        private void DoRedists()
        {
            ReportProgress(0,
                new UpdateWorkerProgressState()
                {
                    state = UpdateWorkerState.Redists,
                });

            var directXFilePath = "redists\\dx9\\DXSETUP.exe";
            if (File.Exists(directXFilePath))
            {
                Process.Start(directXFilePath, "/silent").WaitForExit();
            }

            var vcRedistX86FilePath = "redists\\vc\\VC_redist.x86.exe";
            if (File.Exists(vcRedistX86FilePath))
            {
                Process.Start(vcRedistX86FilePath, "/quiet /norestart").WaitForExit();
            }

            var vcRedistX64FilePath = "redists\\vc\\VC_redist.x64.exe";
            if (Environment.Is64BitOperatingSystem && File.Exists(vcRedistX64FilePath))
            {
                Process.Start(vcRedistX64FilePath, "/quiet /norestart").WaitForExit();
            }
        }

        /// <summary>
        /// Deletes each path listed by Fetcher.FetchServerVerRem that exists; a file that cannot be
        /// deleted is skipped without error.
        /// </summary>
        private void DoCleanup()
        {
            ReportProgress(0,
                new UpdateWorkerProgressState()
                {
                    state = UpdateWorkerState.Cleanup,
                });

            // Remove old update files
            foreach (var path in Fetcher.FetchServerVerRem())
            {
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Win32 call that writes a module's full path into lpBaseName. With a null module handle
        /// it gives the process's executable, and it returns 0 on failure.
        /// </summary>
        [DllImport("psapi.dll")]
        private static extern uint GetModuleFileNameEx(
        IntPtr hProcess,
        IntPtr hModule,
        [Out] StringBuilder lpBaseName,
        [In][MarshalAs(UnmanagedType.U4)] int nSize);

        /// <summary>
        /// Returns the running processes named after a game executable whose file lives in this
        /// install's system folder, so instances from other installs are left alone. The caller
        /// owns the returned processes and must dispose them; the rest are disposed here.
        /// </summary>
        private static List<Process> GetGameProcesses()
        {
            List<Process> procs = new();
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if (gameExeFiles.Any(gameExeFile => gameExeFile == process.ProcessName))
                {
                    StringBuilder buffer = new StringBuilder(4096);
                    try
                    {
                        // Processes whose handle or path cannot be read are skipped rather than
                        // returned.
                        if (GetModuleFileNameEx(process.Handle, IntPtr.Zero, buffer, buffer.Capacity) == 0)
                        {
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }


                    var clientDir = Path.Combine(Environment.CurrentDirectory, "system");
                    var processExeDir = Path.GetDirectoryName(buffer.ToString());
                    if (clientDir == processExeDir)
                    {
                        procs.Add(process);
                    }
                }
            }
            foreach (Process process in processes.Except(procs))
                process.Dispose();
            return procs;
        }
    }
}
