/*
 * Plain data holder that System.Text.Json fills from thread records whose snake_case keys map onto
 * these properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorbeNia
{
    internal class ForumThread
    {
        [JsonPropertyName("thread_title")]
        public string ThreadTitle { get; set; }

        /// <summary>
        /// Expects a JSON number; without AllowReadingFromString a quoted id fails to deserialize.
        /// </summary>
        [JsonPropertyName("thread_id")]
        public int ThreadId { get; set; }

        [JsonPropertyName("thread_created_at")]
        public string ThreadCreatedAt { get; set; }

        [JsonPropertyName("thread_author")]
        public string ThreadAuthor { get; set; }

        [JsonPropertyName("thread_image")]
        public string ThreadImage { get; set; }
    }
}
