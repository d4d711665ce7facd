using System.IO.Compression;
using System.Security;

// The launcher works in the current directory, which is shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorbeNia.Tests
{
    /// <summary>
    /// Runs each test in a fresh temporary folder as the current directory, with no configuration
    /// loaded yet.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string folder = Directory.CreateTempSubdirectory("torbenia-tests-").FullName;

        protected TempFolderTest()
        {
            Environment.CurrentDirectory = folder;
            Configuration.ConfigurationDocument = null;
            Configuration.Cache = null;
        }

        /// <summary>
        /// Writes configuration.xml under the name the launcher reads it from.
        /// </summary>
        protected static void WriteConfiguration(params (string Entry, string Value)[] entries)
        {
            File.WriteAllText(@".\configuration.xml",
                "<SysaTiaLauncher><ConfigurationCollection>"
                + string.Concat(entries.Select(e => $"<Configuration Entry=\"{e.Entry}\" Value=\"{SecurityElement.Escape(e.Value)}\" />"))
                + "</ConfigurationCollection></SysaTiaLauncher>");
        }

        protected static byte[] Gzip(byte[] data)
        {
            using var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionMode.Compress))
            {
                gzip.Write(data);
            }
            return packed.ToArray();
        }

        public virtual void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(folder, true);
        }
    }
}
