/*
 * Downloads a game client split into numbered parts, checks each against an MD5 digest fetched
 * from the server, unpacks every part as a zip into the working directory and then deletes the
 * parts. Run starts one background task that calls DownloadAsync, Install and Cleanup in that
 * order and stops at the first step that returns false or throws. Each step derives part names
 * from the configured ClientUrl by appending .1, .2 and so on, and keeps them in the current
 * directory under the name after the last slash. All progress and the final Finished or Failed
 * state go out through the Progress property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;
using static System.Net.Mime.MediaTypeNames;

namespace TorbeNia
{
    internal class InstallWorker
    {
        /// <summary>
        /// Snapshot sent to Progress; when only state is set, both counters stay 0. The counters
        /// are bytes while downloading and entry counts while installing.
        /// </summary>
        public class InstallWorkerProgressState
        {
            public InstallWorkerState state;
            public long progressCurrent;
            public long progressTotal;
        }

        public enum InstallWorkerState
        {
            Starting,
            Downloading,
            Verifying,
            Retrying,
            Installing,
            Cleanup,
            Finished,
            Failed
        }

        /// <summary>
        /// One client shared by the HEAD, digest and part requests of this worker.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Must be set before Run, because every step reports through it without a null check.
        /// </summary>
        public IProgress<InstallWorkerProgressState> Progress { get; set; }

        public InstallWorker()
        {
            _client = new HttpClient();
        }

        /// <summary>
        /// Downloads, verifies and installs the game.
        /// This method is fire-and-forget and usage will be signaled through Progress property
        /// </summary>
        public void Run()
        {
            // Any exception from a step, including extraction failures rethrown by the FastZip
            // handlers, is logged and turned into one Failed report; the caller never awaits this
            // task.
            _ = Task.Run(async () =>
            {
                try
                {
                    Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Starting });

                    if (!await DownloadAsync())
                    {
                        Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Failed });
                        return;
                    }

                    if (!Install())
                    {
                        Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Failed });
                        return;
                    }

                    if (!Cleanup())
                    {
                        Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Failed });
                        return;
                    }

                    Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Finished });
                }
                catch (Exception e)
                {
                    Log.PublishExceptionLog(e);
                    Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Failed });
                }
            });
        }

        /// <summary>
        /// Returns false only when a part still fails its check after retries; network errors throw
        /// to Run instead.
        /// </summary>
        private async Task<bool> DownloadAsync()
        {
            var clientUrl = Configuration.LoadEntry("ClientUrl");

            long totalDownloadSize = 0;
            var filesToDownload = new List<KeyValuePair<string, byte[]>>();

            // download verification
            for (int i = 1; ; i++)
            {
                // Example: with ClientUrl ending in /pack, part 2 is requested as pack.2 and saved
                // locally as pack.2.
                var downloadPartUrl = $"{clientUrl}.{i}";
                var downloadPartName = downloadPartUrl.Substring(downloadPartUrl.LastIndexOf('/') + 1);

                // check if the url exists, if not, bail out
                var contentLength = await GetContentLengthAsync(downloadPartUrl);
                // A failed HEAD or a missing or zero Content-Length ends the scan, so the parts on
                // the server must be numbered without gaps.
                if (contentLength == null || contentLength == 0)
                    break;

                // download the md5 file and verify existing file
                var hash = await _client.GetByteArrayAsync(downloadPartUrl + ".md5");
                // The .md5 body is compared byte for byte with the raw MD5 digest, so it must hold
                // the 16 digest bytes rather than hex text. A local part that already matches is
                // skipped and adds nothing to the download total.
                if (File.Exists(downloadPartName))
                {
                    Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Verifying });
                    if (IsFileValid(downloadPartName, hash))
                        continue;
                }

                filesToDownload.Add(new KeyValuePair<string, byte[]>(downloadPartUrl, hash));
                totalDownloadSize += (long)contentLength;
            }

            // download files
            if (filesToDownload.Count > 0)
            {
                Progress.Report(new InstallWorkerProgressState()
                {
                    state = InstallWorkerState.Downloading,
                    progressCurrent = 0,
                    progressTotal = totalDownloadSize,
                });
            }

            // Bytes of the parts already finished; each report adds the current part's count to
            // it, so with parts of 100 and 50 bytes, 30 bytes into the second reports 130 of 150.
            long progressTotal = 0;
            foreach (var fileToDownload in filesToDownload)
            {
                long progressCurrent = 0;
                await DownloadAsync(fileToDownload.Key, new Progress<long>(progress =>
                {
                    progressCurrent = progress;
                    Progress.Report(new InstallWorkerProgressState()
                    {
                        state = InstallWorkerState.Downloading,
                        progressCurrent = progressTotal + progress,
                        progressTotal = totalDownloadSize,
                    });
                }));

                progressTotal += progressCurrent;
            }

            // File verification after download, only retry files that failed, not all
            Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Verifying });
            // Every fetched part is checked again; a failing part is downloaded again at most
            // twice, because the third failed check brings retries to 3 and the method returns
            // false.
            foreach (var fileToDownload in filesToDownload)
            {
                int retries = 0;
                long? downloadSize = null;
                var downloadPartName = fileToDownload.Key.Substring(fileToDownload.Key.LastIndexOf('/') + 1);

                while (!IsFileValid(downloadPartName, fileToDownload.Value))
                {
                    if (++retries >= 3)
                    {
                        Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Verifying });
                        return false;
                    }

                    // The size is asked for once per part and kept; if the server gives none, the
                    // total shown equals the current count.
                    downloadSize ??= await GetContentLengthAsync(fileToDownload.Key);
                    await DownloadAsync(fileToDownload.Key, new Progress<long>(progress =>
                    {
                        Progress.Report(new InstallWorkerProgressState()
                        {
                            state = InstallWorkerState.Retrying,
                            progressCurrent = progress,
                            progressTotal = downloadSize ?? progress,
                        });
                    }));
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null for a non-success status or a response without Content-Length; only headers
        /// are read and the response is disposed right away.
        /// </summary>
        private async Task<long?> GetContentLengthAsync(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // An error page has a length of its own, so a part that doesn't exist has none.
            return response.IsSuccessStatusCode ? response.Content.Headers.ContentLength : null;
        }

        /// <summary>
        /// Throws if the file is missing; callers use it only for files that exist or were just
        /// written.
        /// </summary>
        private bool IsFileValid(string fileName, byte[] hash)
        {
            using var stream = File.OpenRead(fileName);
            using var md5 = MD5.Create();
            return md5.ComputeHash(stream).SequenceEqual(hash);
        }

        private async Task DownloadAsync(string fileUrl, IProgress<long> progress)
        {
            var fileName = fileUrl.Substring(fileUrl.LastIndexOf('/') + 1);
            // FileMode.Create truncates an existing file, so a retry overwrites the bad copy
            // instead of appending to it.
            using var fileStream = File.Open(fileName, FileMode.Create);
            using var stream = await _client.GetStreamAsync(fileUrl);

            // This CopyToAsync takes an IProgress<long>; the callers treat each value as the bytes
            // copied so far for this part.
            await stream.CopyToAsync(fileStream, progress);
        }

        /// <summary>
        /// Returns true whenever it completes; extraction problems come out as exceptions.
        /// </summary>
        private bool Install()
        {
            // Installing is reported at once with a total of 100, replaced by the real entry count
            // when any part holds entries.
            Progress.Report(new InstallWorkerProgressState() { state = InstallWorkerState.Installing, progressCurrent = 0, progressTotal = 100 });

            var clientUrl = Configuration.LoadEntry("ClientUrl");

            // calculate number of entries
            long totalFiles = 0;
            // First pass opens each local part as a zip only to count its entries, stopping at the
            // first missing number.
            for (int i = 1; ; i++)
            {
                var downloadPartUrl = $"{clientUrl}.{i}";
                var downloadPartName = downloadPartUrl.Substring(downloadPartUrl.LastIndexOf('/') + 1);

                if (!File.Exists(downloadPartName))
                    break;

                using var zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(downloadPartName);
                totalFiles += zipFile.Count;
            }

            if (totalFiles > 0)
            {
                Progress.Report(new InstallWorkerProgressState()
                {
                    state = InstallWorkerState.Installing,
                    progressCurrent = 0,
                    progressTotal = totalFiles,
                });
            }

            // extract files
            long processedFiles = 0;
            for (int i = 1; ; i++)
            {
                var downloadPartUrl = $"{clientUrl}.{i}";
                var downloadPartName = downloadPartUrl.Substring(downloadPartUrl.LastIndexOf('/') + 1);

                // Break out if file doesn't exist
                if (!File.Exists(downloadPartName))
                    break;

                // Each part is a complete zip on its own and is unpacked into the current
                // directory with no file filter.
                var extract = new FastZip(new FastZipEvents()
                {
                    CompletedFile = (o, e) =>
                    {
                        // processedFiles runs across all parts, so progress continues from one
                        // part to the next against the combined total.
                        Progress.Report(new InstallWorkerProgressState()
                        {
                            state = InstallWorkerState.Installing,
                            progressCurrent = ++processedFiles,
                            progressTotal = totalFiles
                        });
                    },
                    DirectoryFailure = (o, e) =>
                    {
                        // Stops extraction, logs the error with its message box, then throws so
                        // Run logs it again and reports Failed.
                        e.ContinueRunning = false;
                        Log.PublishExceptionLog(e.Exception);
                        throw new Exception("DirectoryFailure while extracting", e.Exception);
                    },
                    FileFailure = (o, e) =>
                    {
                        e.ContinueRunning = false;
                        Log.PublishExceptionLog(e.Exception);
                        throw new Exception("FileFailure while extracting", e.Exception);
                    },
                });

                extract.ExtractZip(downloadPartName, ".", null);
            }

            return true;
        }

        /// <summary>
        /// Deletes parts from .1 upward until a number is missing; a failed delete throws to Run.
        /// </summary>
        private bool Cleanup()
        {
            var clientUrl = Configuration.LoadEntry("ClientUrl");

            for (int i = 1; ; i++)
            {
                var downloadPartUrl = $"{clientUrl}.{i}";
                var downloadPartName = downloadPartUrl.Substring(downloadPartUrl.LastIndexOf('/') + 1);

                // Break out if file doesn't exist
                if (!File.Exists(downloadPartName))
                    break;

                File.Delete(downloadPartName);
            }

            return true;
        }
    }
}
