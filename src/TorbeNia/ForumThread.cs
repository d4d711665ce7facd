using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorbeNia
{
    internal class ForumThread
    {
        [System.Text.Json.Serialization.JsonPropertyName("thread_title")]
        public string ThreadTitle { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("thread_id")]
        public int ThreadId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("thread_created_at")]
        public string ThreadCreatedAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("thread_author")]
        public string ThreadAuthor { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("thread_image")]
        public string ThreadImage { get; set; }
    }
}
