/*
 * Reads settings and the server list from XML files in the working directory. The settings
 * document is loaded on the first lookup that misses the cache, and is seeded from an embedded
 * default when no file exists yet. Found values are memoized in a shared cache, and lookups are
 * serialized by a lock on the type. The server list is downloaded on every call, saved to disk and
 * parsed into ServerCollection records; when the download fails, the last saved file is used
 * instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using static System.Collections.Specialized.BitVector32;

namespace TorbeNia
{
    public class Configuration
    {
        public static XmlDocument ConfigurationDocument { get; set; }

        /// <summary>
        /// Maps keys to values and is filled only with entries found in the document. Misses and
        /// defaults are never stored, so each caller can pass its own default.
        /// </summary>
        public static Dictionary<string, string> Cache { get; set; }

        private static bool LoadConfiguration()
        {
            try
            {
                // The default text is parsed before it is written, so a resource that fails to
                // parse is never copied to disk.
                if (!File.Exists(@".\configuration.xml"))
                {
                    using StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("TorbeNia.Resources.configuration_origin.xml"));
                    string ConfigurationPlain = reader.ReadToEnd();
                    ConfigurationDocument = new XmlDocument();
                    ConfigurationDocument.LoadXml(ConfigurationPlain);

                    File.WriteAllText(@".\configuration.xml", ConfigurationPlain);
                }
                else
                {
                    ConfigurationDocument = new XmlDocument();
                    ConfigurationDocument.Load(@".\configuration.xml");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from reading the resource to writing the copy, is logged and
                // reported as false instead of being thrown.
                Log.PublishExceptionLog(ex);
                return false;
            }

        }

        /// <summary>
        /// On a static method, Synchronized locks on the type. Cache creation, the check-then-add
        /// and the lazy document load therefore cannot interleave between threads, which also keeps
        /// Cache.Add from meeting a duplicate key.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string LoadEntry(string key, string defaultValue = null)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Key");
            }

            if (Cache == null)
                Cache = new Dictionary<string, string>();

            string ReturnValue;
            if (Cache.TryGetValue(key, out ReturnValue))
            {
                return ReturnValue;
            }

            // The document is loaded lazily on the first uncached lookup, and a failed load yields
            // the caller's default.
            if (ConfigurationDocument == null && !LoadConfiguration())
            {
                return defaultValue;
            }

            try
            {
                XmlNode ConfigurationEntry = ConfigurationDocument.SelectSingleNode(string.Format("//SysaTiaLauncher/ConfigurationCollection/Configuration[@Entry='{0}']", key));
                if (ConfigurationEntry == null)
                {
                    return defaultValue;
                }
                // An entry without a Value attribute throws here. The catch below logs it and
                // returns the default, which is not cached.
                ReturnValue = ConfigurationEntry.Attributes["Value"].Value;
                Cache.Add(key, ReturnValue);
            }
            catch (Exception ex)
            {
                Log.PublishExceptionLog(ex);
                ReturnValue = defaultValue;
            }
            return ReturnValue;

        }

        public static bool LoadBooleanEntry(string Entry, bool defaultValue = true)
        {
            try
            {
                // No default is passed, so a missing entry gives null. bool.Parse rejects null and
                // anything but true or false in any letter case, so Value="yes" returns
                // defaultValue.
                return bool.Parse(Configuration.LoadEntry(Entry));
            }
            catch
            {
                return defaultValue;
            }
        }

        public static List<ServerCollection> LoadServerList()
        {
            List<ServerCollection> ret = new List<ServerCollection>();
            try
            {
                XmlDocument xml = new XmlDocument();
                try
                {
                    // A failed download is only a warning, because the servers.xml saved by an
                    // earlier call is used instead.
                    byte[] fileWeb = WebClientHelper.DownloadBytes(Configuration.LoadEntry("ServerListUri"));
                    // An empty response returns an empty list at once and leaves any saved
                    // servers.xml untouched.
                    if (fileWeb.Length == 0)
                    {
                        Log.PublishExceptionWarningText(new Exception("Zero length of servers.xml"), "Unable load servers list. Firewall/antivirus or something else is blocking launcher from retrieving server list", true);
                        return ret;
                    }
                    File.WriteAllBytes(@".\servers.xml", fileWeb);
                }
                catch (Exception ex)
                {
                    Log.PublishExceptionWarning(ex, true);
                }

                if (!File.Exists(@".\servers.xml"))
                {
                    // Caught by the outer handler, which logs it and returns the still empty list.
                    throw new FileNotFoundException("Server list was not found");
                }

                try
                {
                    xml.Load(@".\servers.xml");
                }
                catch (XmlException e)
                {
                    // Parse errors are only warned about, and execution continues to the node loop
                    // instead of returning.
                    Log.PublishExceptionWarningText(new Exception("Unable parse servers.xml", e), "Unable parse servers list.", true);
                }
                catch (Exception ex)
                {
                    Log.PublishExceptionWarning(ex, true);
                }

                foreach (XmlNode node in xml.SelectNodes("//ServerCollection"))
                {
                    // The fallback name uses the 1-based position in the result, so a third server
                    // without a Name becomes "Server 3".
                    string Name = "Server " + (ret.Count + 1);
                    string Key = "main";
                    string News = string.Empty;
                    string ForumUrl = "https://forum.example/index.php?threads/";

                    if (node.Attributes["Name"] != null)
                    {
                        Name = node.Attributes["Name"].Value;
                    }

                    if (node.Attributes["Key"] != null)
                    {
                        Key = node.Attributes["Key"].Value;
                    }

                    if (node.Attributes["News"] != null)
                    {
                        News = node.Attributes["News"].Value;
                    }

                    if (node.Attributes["ForumUrl"] != null)
                    {
                        ForumUrl = node.Attributes["ForumUrl"].Value;
                    }

                    ret.Add(new ServerCollection() { Name = Name, Key = Key, News = News, ForumUrl = ForumUrl });

                }
            }
            catch (Exception ex)
            {
                // An exception mid-loop stops parsing, but servers added before it are still
                // returned.
                Log.PublishExceptionLog(ex);
            }

            return ret;
        }


    }
}
