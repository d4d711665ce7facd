using System.Text;

namespace TorbeNia.Patcher_Handlers
{
    /// <summary>
    /// Reads the version files and packed files of the patch server, and the local version files.
    /// </summary>
    public class Fetcher
    {
        // The server's version record and version info as fetched in this run, for SwapVerFiles.
        private static byte[] ServerVerRec;
        private static byte[] ServerVerInfo;

        /// <summary>
        /// An empty string when there is no local version record yet, as on a fresh install.
        /// </summary>
        public static string FetchLocalVerRec()
        {
            string path = Configuration.LoadEntry("LocalVer");
            return File.Exists(path) ? ReadText(File.ReadAllBytes(path)) : "";
        }

        public static string FetchServerVerRec()
        {
            ServerVerRec = WebClientHelper.DownloadBytes(Configuration.LoadEntry("VerUri"));
            return ReadText(ServerVerRec);
        }

        public static string[] FetchLocalVerInfo()
        {
            string path = Configuration.LoadEntry("LocalVerInfo");
            return File.Exists(path) ? ReadLines(File.ReadAllBytes(path)) : Array.Empty<string>();
        }

        /// <summary>
        /// Each line is "file name,md5 hash,length".
        /// </summary>
        public static string[] FetchServerVerInfo()
        {
            ServerVerInfo = WebClientHelper.DownloadBytes(Configuration.LoadEntry("VerInfoUri"));
            return ReadLines(ServerVerInfo);
        }

        /// <summary>
        /// Paths relative to the game folder of files that are no longer used.
        /// </summary>
        public static string[] FetchServerVerRem()
        {
            return ReadLines(WebClientHelper.DownloadBytes(Configuration.LoadEntry("VerRemUri")));
        }

        /// <summary>
        /// Downloads name.pack and saves it at that relative path under the current directory. The
        /// hash goes on the URL as its query, so that no cache hands out an older pack of the same
        /// name. A failed download is logged and leaves no file at the returned path.
        /// </summary>
        public static string FetchFileFromServer(string fileName, string fileHash)
        {
            string packPath = fileName.Replace('\\', '/').TrimStart('/') + ".pack";
            string url = Configuration.LoadEntry("FileBaseUri") + packPath + (string.IsNullOrEmpty(fileHash) ? "" : "?" + fileHash);
            try
            {
                byte[] data = WebClientHelper.DownloadBytes(url);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(packPath)));
                File.WriteAllBytes(packPath, data);
            }
            catch (Exception ex)
            {
                Log.PublishExceptionWarning(ex, false);
            }
            return packPath;
        }

        /// <summary>
        /// The server's version files fetched in this run become the local ones.
        /// </summary>
        public static void SwapVerFiles(object state)
        {
            File.WriteAllBytes(Configuration.LoadEntry("LocalVer"), ServerVerRec);
            File.WriteAllBytes(Configuration.LoadEntry("LocalVerInfo"), ServerVerInfo);
        }

        private static string ReadText(byte[] data)
        {
            using (StreamReader reader = new StreamReader(new MemoryStream(data), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static string[] ReadLines(byte[] data)
        {
            return ReadText(data).ReplaceLineEndings("\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
