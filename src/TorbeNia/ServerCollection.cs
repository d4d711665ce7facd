/*
 * Holds one server collection's name, key, news text and forum URL, plus process-wide static
 * state: the loaded collections and the selected one.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorbeNia
{
    public class ServerCollection
    {
        public static List<ServerCollection> LoadedServerCollectionList { get; set; }
        public static ServerCollection SelectedCollection { get; set; }


        public string Name { get; set; }
        public string Key { get; set; }
        public string News { get; set; }
        public string ForumUrl { get; set; }

        public static void AddLoadedServerCollection(ServerCollection serverCollection)
        {
            // The list is created on first add, so it stays null until then and readers must allow
            // for null.
            if (LoadedServerCollectionList == null)
            { LoadedServerCollectionList = new List<ServerCollection>(); }

            LoadedServerCollectionList.Add(serverCollection);
        }
    }
}
