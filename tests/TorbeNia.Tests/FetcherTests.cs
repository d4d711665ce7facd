/*
 * Drives Fetcher against a local HTTP server. Every server URI points at that server, and the
 * local version files are relative names inside the temporary folder.
 */
using System.Text;

namespace TorbeNia.Tests
{
    public class FetcherTests : ServerTest
    {
        public FetcherTests()
        {
            // The local names match the server's paths, but they resolve to files in the current
            // directory.
            WriteConfiguration(
                ("VerUri", Server.Url + "ver.txt"),
                ("VerInfoUri", Server.Url + "verinfo.txt"),
                ("VerRemUri", Server.Url + "verrem.txt"),
                ("FileBaseUri", Server.Url + "files/"),
                ("LocalVer", "ver.txt"),
                ("LocalVerInfo", "verinfo.txt"));
        }

        [Fact]
        public void GetCommandFetchesAndUnpacksTheFileUnderTheNameAsked()
        {
            byte[] content = Encoding.UTF8.GetBytes("new game data");
            // The path is the "/files/" of FileBaseUri plus the name plus ".pack". Its body is
            // gzip data, which Unpack has to turn back into the original bytes.
            Server.Files["/files/notice.txt.pack"] = Gzip(content);

            // As App.OnStartup runs "-get notice.txt".
            Fetcher.FetchFileFromServer("notice.txt", "");
            PackerHelper.Unpack("notice.txt" + ".pack", "notice.txt");

            Assert.Equal(content, File.ReadAllBytes("notice.txt"));
        }

        [Fact]
        public void ANameWithBackslashesLandsInTheMatchingFoldersAndTheHashGoesOnTheUrl()
        {
            Server.Files["/files/data/maps/map1.dat.pack"] = Gzip(new byte[] { 1, 2, 3 });

            // "\data\maps\map1.dat" becomes "data/maps/map1.dat.pack". It is requested as
            // "/files/data/maps/map1.dat.pack?0123abcd" and saved under data/maps.
            string packPath = Fetcher.FetchFileFromServer(@"\data\maps\map1.dat", "0123abcd");

            Assert.True(File.Exists(Path.Combine("data", "maps", "map1.dat.pack")));
            // Full paths are compared because the returned path uses '/' separators.
            Assert.Equal(Path.GetFullPath(Path.Combine("data", "maps", "map1.dat.pack")), Path.GetFullPath(packPath));
            Assert.Contains("/files/data/maps/map1.dat.pack?0123abcd", Server.Requests);
        }

        [Fact]
        public void SwapVerFilesMakesTheServersVersionFilesTheLocalOnes()
        {
            Server.Files["/ver.txt"] = Encoding.UTF8.GetBytes("1042");
            Server.Files["/verinfo.txt"] = Encoding.UTF8.GetBytes("a.txt,0cc175b9c0f1b6a831c399e269772661,1\r\ndata/b.txt,92eb5ffee6ae2fec3ad71c777531578f,1\r\n");
            // Before any swap, neither local file exists, so the record is "" and the info is
            // empty.
            Assert.Equal("", Fetcher.FetchLocalVerRec());
            Assert.Empty(Fetcher.FetchLocalVerInfo());

            string serverVerRec = Fetcher.FetchServerVerRec();
            string[] serverVerInfo = Fetcher.FetchServerVerInfo();
            // SwapVerFiles writes the bytes kept by the two fetches, so it has to come after both
            // of them.
            Fetcher.SwapVerFiles(null);

            Assert.Equal("1042", serverVerRec);
            // ReadLines drops the CRLF endings and the empty line after the last one.
            Assert.Equal(new[] { "a.txt,0cc175b9c0f1b6a831c399e269772661,1", "data/b.txt,92eb5ffee6ae2fec3ad71c777531578f,1" }, serverVerInfo);
            Assert.Equal(serverVerRec, Fetcher.FetchLocalVerRec());
            Assert.Equal(serverVerInfo, Fetcher.FetchLocalVerInfo());
        }

        [Fact]
        public void FetchServerVerRemListsTheObsoletePaths()
        {
            Server.Files["/verrem.txt"] = Encoding.UTF8.GetBytes("old.dll\r\ndata/old map.dat\n");

            // Both "\r\n" and "\n" split lines, and a space inside a path is kept.
            Assert.Equal(new[] { "old.dll", "data/old map.dat" }, Fetcher.FetchServerVerRem());
        }
    }
}
