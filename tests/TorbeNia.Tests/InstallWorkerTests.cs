/*
 * Runs InstallWorker against a local server that serves the client archive as numbered zip parts.
 * Each part has an .md5 file holding the raw MD5 bytes of that part. The states the worker reports
 * are gathered by a recorder. Install waits up to 30 seconds for Finished or Failed.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using static TorbeNia.InstallWorker;

namespace TorbeNia.Tests
{
    public class InstallWorkerTests : ServerTest
    {
        /// <summary>
        /// Records the states reported, and completes when the worker has finished or failed.
        /// </summary>
        private sealed class StateRecorder : IProgress<InstallWorkerProgressState>
        {
            /// <summary>
            /// This is a concurrent queue because Report may be called from the worker's threads.
            /// </summary>
            public ConcurrentQueue<InstallWorkerState> States { get; } = new();
            /// <summary>
            /// Running continuations asynchronously keeps the awaiting test from resuming on the
            /// reporting thread inside Report.
            /// </summary>
            public TaskCompletionSource<InstallWorkerState> End { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public void Report(InstallWorkerProgressState value)
            {
                States.Enqueue(value.state);
                // TrySetResult lets a later terminal state pass without throwing.
                if (value.state is InstallWorkerState.Finished or InstallWorkerState.Failed)
                    End.TrySetResult(value.state);
            }
        }

        public InstallWorkerTests()
        {
            WriteConfiguration(("ClientUrl", Server.Url + "client/client.zip"));
        }

        private void ServePart(int number, string fileName, string text, byte[] md5 = null)
        {
            using var zip = new MemoryStream();
            // The archive has to be disposed before zip.ToArray, or the zip's central directory is
            // not yet written.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(fileName).Open()))
            {
                writer.Write(text);
            }
            Server.Files[$"/client/client.zip.{number}"] = zip.ToArray();
            // By default, the .md5 file matches the served bytes. Passing md5 lets a test serve a
            // hash that never matches.
            Server.Files[$"/client/client.zip.{number}.md5"] = md5 ?? MD5.HashData(zip.ToArray());
        }

        private static Task<InstallWorkerState> Install(StateRecorder recorder)
        {
            new InstallWorker { Progress = recorder }.Run();
            // The worker's end is seen only through the recorder. WaitAsync throws
            // TimeoutException after 30 seconds, so a hung worker fails the test.
            return recorder.End.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task InstallsEveryPartAndDeletesTheParts()
        {
            ServePart(1, "system/readme.txt", "part one");
            ServePart(2, "data/notes.txt", "part two");
            var recorder = new StateRecorder();

            Assert.Equal(InstallWorkerState.Finished, await Install(recorder));

            Assert.Equal("part one", File.ReadAllText(Path.Combine("system", "readme.txt")));
            Assert.Equal("part two", File.ReadAllText(Path.Combine("data", "notes.txt")));
            // Parts are saved in the current directory as client.zip.N and must be gone after
            // installing.
            Assert.False(File.Exists("client.zip.1"));
            Assert.False(File.Exists("client.zip.2"));
            Assert.Contains(InstallWorkerState.Downloading, recorder.States);
            Assert.Contains(InstallWorkerState.Installing, recorder.States);
        }

        [Fact]
        public async Task APartThatNeverMatchesItsMd5IsDownloadedAgainAndFails()
        {
            ServePart(1, "system/readme.txt", "part one", md5: MD5.HashData(Encoding.UTF8.GetBytes("other")));
            var recorder = new StateRecorder();

            Assert.Equal(InstallWorkerState.Failed, await Install(recorder));

            Assert.Contains(InstallWorkerState.Retrying, recorder.States);
            // Part 1 is requested three times before the worker reports Failed.
            Assert.Equal(3, Server.Requests.Count(r => r == "/client/client.zip.1"));
            // No part was extracted, since none passed its hash check.
            Assert.False(Directory.Exists("system"));
        }
    }
}
