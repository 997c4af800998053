/*
 * One entry of UpdateAssistantManifest.Releases: version, url and sha256 strings; fields missing
 * from the JSON stay empty.
 */
using System.Text.Json.Serialization;

namespace UlaaUpdateAssistant
{
    class UpdateAssistantManifestReleases
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;
    }
}
