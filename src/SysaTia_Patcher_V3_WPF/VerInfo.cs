/*
 * Holds a file list keyed by file name, each entry with its hash and length, and compares or
 * merges such lists. Parse builds a list from name,hash,length lines. The static Difference turns
 * a local and a server list into a work list in which removed files carry a '-'-prefixed key, and
 * Update merges a finished work list back. The two instance Difference methods trim the list in
 * place and return it.
 */
using System.Collections.Concurrent;

namespace SysaTia_Patcher_V3_WPF
{
    public class VerInfo
    {
        /// <summary>
        /// Keys are file names with backslashes, as Parse stores them; the concurrent dictionary
        /// lets background update tasks add entries at the same time.
        /// </summary>
        public ConcurrentDictionary<string, VerInfoEntry> Files { get; set; }

        public static VerInfo Difference(VerInfo localVerInfo, VerInfo serverVerInfo)
        {
            var result = new VerInfo
            {
                Files = new ConcurrentDictionary<string, VerInfoEntry>()
            };

            // We basically avoid the hashing of files that are in both version files this way
            foreach (var localFile in localVerInfo.Files)
            {
                if (serverVerInfo.Files.TryGetValue(localFile.Key, out var serverFile))
                {
                    // Only a changed hash makes a work item, and the server's entry is stored so
                    // that its hash and length become the target.
                    if (localFile.Value.FileHash != serverFile.FileHash)
                    {
                        result.Files.TryAdd(localFile.Key, serverFile);
                    }
                }
                else
                {
                    // Add with - to indicate to remove
                    result.Files.TryAdd("-" + localFile.Key, localFile.Value);
                }
            }

            // Do a check for the ones in the server but not on the client
            foreach (var serverFile in serverVerInfo.Files)
            {
                if (!result.Files.ContainsKey(serverFile.Key))
                {
                    // Example: local {A:h1, B:h2} and server {A:h3, C:h4} give {A:h3, -B:h2,
                    // C:h4}.
                    if (!localVerInfo.Files.TryGetValue(serverFile.Key, out var localFile) || serverFile.Value.FileHash != localFile.FileHash)
                    {
                        result.Files.TryAdd(serverFile.Key, serverFile.Value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes, in place, every key whose hash equals that key's hash in Source, and returns
        /// this same object; keys with a different hash stay.
        /// </summary>
        public VerInfo Difference(VerInfo Source)
        {
            var keysToRemove = new List<string>();

            foreach (var sourceItem in Source.Files)
            {
                if (Files.ContainsKey(sourceItem.Key) && sourceItem.Value.FileHash == Files[sourceItem.Key].FileHash)
                {
                    keysToRemove.Add(sourceItem.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                Files.TryRemove(key, out _);
            }

            return this;
        }

        /// <summary>
        /// Like Difference(Source), but removes every key present in Source whatever its hash.
        /// </summary>
        public VerInfo DifferenceWithoutHash(VerInfo Source)
        {
            var keysToRemove = new List<string>();

            foreach (var sourceItem in Source.Files)
            {
                if (Files.ContainsKey(sourceItem.Key))
                {
                    keysToRemove.Add(sourceItem.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                Files.TryRemove(key, out _);
            }

            return this;
        }

        /// <summary>
        /// Lines without exactly three comma-separated parts are skipped. A length that is not a
        /// number throws, and the empty catch then returns only the entries parsed before that
        /// line. Forward slashes become backslashes in both the key and FileName, and a duplicate
        /// name keeps its first entry.
        /// </summary>
        public static VerInfo Parse(string[] lines)
        {
            var result = new VerInfo
            {
                Files = new ConcurrentDictionary<string, VerInfoEntry>()
            };
            try
            {
                // Each line should be in the form "<file name>,<file hash>,<file length>"
                for (int lineIdx = 0; lineIdx < lines.Length; ++lineIdx)
                {
                    String[] entry = lines[lineIdx].Split(',');
                    if (entry.Length != 3)
                        continue;
                    var name = entry[0].Replace('/', '\\');
                    var hash = entry[1];
                    var length = entry[2];

                    var verInfoEntry = new VerInfoEntry()
                    {
                        FileName = name,
                        FileHash = hash,
                        FileLength = long.Parse(length)
                    };

                    // For '-' names the FileInfo is built from the name without the prefix; a
                    // relative name resolves against the current directory.
                    if (verInfoEntry.FileName.StartsWith("-"))
                    {
                        verInfoEntry.FileInfo = new FileInfo(name.Substring(1));
                    }
                    else
                    {
                        verInfoEntry.FileInfo = new FileInfo(name);
                    }

                    result.Files.TryAdd(name, verInfoEntry);
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Applies a work list in place: '-' keys remove the unprefixed name, known names get the
        /// new hash and length written into the existing entry object, and new names are added.
        /// </summary>
        public void Update(VerInfo update)
        {
            foreach (var changedFilesEntry in update.Files)
            {
                // Check if it is marked for removal
                if (changedFilesEntry.Key.StartsWith("-"))
                {
                    Files.TryRemove(changedFilesEntry.Key.Substring(1), out _);
                    continue;
                }

                if (Files.TryGetValue(changedFilesEntry.Key, out var fileInfo))
                {
                    fileInfo.FileHash = changedFilesEntry.Value.FileHash;
                    fileInfo.FileLength = changedFilesEntry.Value.FileLength;
                    continue;
                }

                Files.TryAdd(changedFilesEntry.Key, changedFilesEntry.Value);
            }
        }
    }
}
