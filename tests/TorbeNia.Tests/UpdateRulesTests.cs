/*
 * Checks how VerInfo parses lines, how Difference compares a local and a server VerInfo, how
 * Update applies the result, and how UpdateWorker picks out the launcher's own files. Info builds
 * a VerInfo keyed by name, with a length of 1 for each file.
 */
using System.Collections.Concurrent;

namespace TorbeNia.Tests
{
    public class UpdateRulesTests : TempFolderTest
    {
        private static VerInfo Info(params (string Name, string Hash)[] files)
        {
            return new VerInfo
            {
                Files = new ConcurrentDictionary<string, VerInfoEntry>(files.ToDictionary(
                    f => f.Name, f => new VerInfoEntry { FileName = f.Name, FileHash = f.Hash, FileLength = 1 }))
            };
        }

        [Fact]
        public void ParseSkipsLinesWithoutThreeFieldsAndUsesBackslashes()
        {
            // "broken line" and "a,b" lack three comma-separated fields and are skipped. Forward
            // slashes in names become backslashes in the keys.
            VerInfo info = VerInfo.Parse(new[] { "data/maps/map1.dat,abc,12", "broken line", "a,b", "game.exe,def,34" });

            Assert.Equal(new[] { @"data\maps\map1.dat", "game.exe" }, info.Files.Keys.OrderBy(k => k));
            Assert.Equal("abc", info.Files[@"data\maps\map1.dat"].FileHash);
            Assert.Equal(12, info.Files[@"data\maps\map1.dat"].FileLength);
        }

        [Fact]
        public void AFileOver2GiBKeepsItsLengthFromTheVersionCheckToTheUpdater()
        {
            // 3L << 30 is 3,221,225,472 bytes, above int.MaxValue (2,147,483,647), so the length
            // only survives if it is carried as a long.
            using (FileStream file = File.Create("big.pak"))
                file.SetLength(3L << 30);

            // As VersionCheckControl writes the line and the updater parses it.
            VerInfo info = VerInfo.Parse(new[] { "big.pak,abc," + PackerHelper.GetFileLength("big.pak"), "game.exe,def,34" });

            Assert.Equal(3L << 30, info.Files["big.pak"].FileLength);
            Assert.Equal(34, info.Files["game.exe"].FileLength);
        }

        [Fact]
        public void DifferenceListsChangedRemovedAndAddedFilesAndUpdateAppliesIt()
        {
            VerInfo local = Info(("same.dat", "1"), ("changed.dat", "2"), ("gone.dat", "3"));
            VerInfo server = Info(("same.dat", "1"), ("changed.dat", "2b"), ("new.dat", "4"));

            VerInfo difference = VerInfo.Difference(local, server);

            // A file only present locally is keyed with a leading "-" to mark its removal. Changed
            // and new files keep their plain names, and unchanged files are left out. Ordinal
            // order puts '-' before letters.
            Assert.Equal(new[] { "-gone.dat", "changed.dat", "new.dat" }, difference.Files.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // A changed file's entry carries the server's hash.
            Assert.Equal("2b", difference.Files["changed.dat"].FileHash);

            // Update drops gone.dat, replaces changed.dat and adds new.dat, so a second Difference
            // against the server finds nothing.
            local.Update(difference);

            Assert.Equal(new[] { "changed.dat", "new.dat", "same.dat" }, local.Files.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("2b", local.Files["changed.dat"].FileHash);
            Assert.Empty(VerInfo.Difference(local, server).Files);
        }

        [Fact]
        public void ContainsPatcherFilesPicksOutOnlyTheLaunchersOwnFiles()
        {
            VerInfo difference = Info((@"\SysaTia Launcher.exe", "1"), ("/CONFIGURATION.xml", "2"), (@"data\game.dat", "3"));

            // The launcher's files match despite a leading slash or backslash and different letter
            // case. data\game.dat does not match, and the keys stay as given.
            Assert.True(UpdateWorker.ContainsPatcherFiles(difference, out VerInfo patcherFiles));
            Assert.Equal(new[] { "/CONFIGURATION.xml", @"\SysaTia Launcher.exe" }, patcherFiles.Files.Keys.OrderBy(k => k, StringComparer.Ordinal));

            // With no match, the out value is an empty VerInfo rather than null.
            Assert.False(UpdateWorker.ContainsPatcherFiles(Info((@"data\game.dat", "3")), out VerInfo none));
            Assert.Empty(none.Files);
        }
    }
}
