/*
 * One entry of UlaaManifest.Releases, mapped from snake_case JSON names; fields missing from the
 * JSON stay empty strings.
 */
using System.Text.Json.Serialization;

namespace UlaaUpdateAssistant
{
    class UlaaManifestReleases
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        [JsonPropertyName("chromium_version")]
        public string ChromiumVersion { get; set; } = string.Empty;
    }
}
