/*
 * Deserialization target for launcher statistics: a player count accepted as a JSON number or
 * string, and two string-to-string ranking tables.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace TorbeNia
{
    internal class LauncherStats
    {
        // Player count
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int OnlinePlayers { get; set; }

        // Stat Tables
        public Dictionary<string, string> RankingGuild { get; set; }
        public Dictionary<string, string> RankingLevel { get; set; }
    }
}
