using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace UlaaUpdateAssistant
{
    // Update Assistant release manifest: {"releases":[...]}, the last release is the latest.
    class UpdateAssistantManifest
    {
        [JsonPropertyName("releases")]
        public List<UpdateAssistantManifestReleases> Releases { get; set; } = new List<UpdateAssistantManifestReleases>();
    }
}
