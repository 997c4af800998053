using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace UlaaUpdateAssistant
{
    // Ulaa browser release manifest: {"releases":[...]}, the last release is the latest.
    class UlaaManifest
    {
        [JsonPropertyName("releases")]
        public List<UlaaManifestReleases> Releases { get; set; } = new List<UlaaManifestReleases>();
    }
}
