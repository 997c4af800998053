/*
 * Fetches release manifests and downloads files over one shared HttpClient. A manifest URL comes
 * from a machine-scope test environment variable if one is set; otherwise it is the detected
 * territory mapped through Constants.TerritoryBaseUrlMap, with a fixed default as fallback. Every
 * URL passes EnsureAllowedUrl before it is requested. The three manifest readers deserialize JSON
 * and pick a release entry, logging and returning null on any failure. DownloadFile streams the
 * response body to disk under a 45-minute limit and throws on failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace UlaaUpdateAssistant
{
    class UpdateInfoProvider
    {
        /// <summary>
        /// Created once in the static constructor and shared by every request, so all requests
        /// carry the User-Agent header set there.
        /// </summary>
        private static readonly HttpClient httpClient;

        // Accept https from anywhere; allow plain http only for loopback so a
        // local test server keeps working.
        public static void EnsureAllowedUrl(string url, string what)
        {
            // Relative or unparsable strings are rejected. Https to any host passes, and http
            // passes only when the host is loopback such as localhost. Http to any other host, and
            // every other scheme, throws.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                throw new Exception($"Refusing {what}: '{url}' is not an absolute URL.");
            if (uri.Scheme == Uri.UriSchemeHttps) return;
            if (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) return;
            throw new Exception($"Refusing {what}: '{url}' must use https (http is accepted for loopback test servers only).");
        }
        /// <summary>
        /// Because the same token goes to GetAsync and to CopyToAsync, this limit covers the header
        /// wait and the body copy together.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(45);

        static UpdateInfoProvider()
        {
            httpClient = new HttpClient();
            // Set a User-Agent header
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            string userAgentValue = "UlaaUpdateAssistant/" + version;
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(userAgentValue);
        }

        /// <summary>
        /// FileMode.Create replaces any existing file at outPath. ResponseHeadersRead lets the body
        /// be streamed instead of buffered in memory.
        /// </summary>
        public static async Task DownloadFile(string downloadUrl, string outPath)
        {
            try
            {
                EnsureAllowedUrl(downloadUrl, "download");
                Program.Log("Downloading file from " + downloadUrl);
                // The token is cancelled once DownloadTimeout has elapsed since this line.
                using var timeout = new CancellationTokenSource(DownloadTimeout);
                using HttpResponseMessage response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                // A non-success status throws HttpRequestException, which the general catch below
                // rewraps.
                response.EnsureSuccessStatusCode();

                using Stream httpStream = await response.Content.ReadAsStreamAsync();
                using FileStream fileStream = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                await httpStream.CopyToAsync(fileStream, 81920, timeout.Token); // large buffer for speed
                Program.Log("File downloaded to " + outPath);
            }
            catch (OperationCanceledException ex)
            {
                // Any cancellation, including the timeout token firing, is reported as a
                // TimeoutException that keeps the original exception as its inner exception.
                throw new TimeoutException($"File download timed out after {DownloadTimeout.TotalMinutes:F0} minutes.", ex);
            }
            catch (System.Exception ex)
            {
                // Every other failure is rethrown as a plain Exception that carries only the
                // message; the original type and stack are not kept.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds the browser manifest URL. The result is not validated here; each caller passes it
        /// through EnsureAllowedUrl.
        /// </summary>
        private static string GetUlaaManifestUrl()
        {
            // Dev override: TEST_ULAA_MANIFEST (Machine scope) points the
            // updater at another manifest.
            var testUrl = Environment.GetEnvironmentVariable(
                "TEST_ULAA_MANIFEST",
                EnvironmentVariableTarget.Machine);
            // Unset or whitespace-only values are ignored, and any other value is returned as is.
            if (!string.IsNullOrWhiteSpace(testUrl))
            {
                Program.Log("Using TEST_ULAA_MANIFEST from environment variable.");
                return testUrl;
            }

            // This call sits outside the try, so an exception from territory detection reaches the
            // caller; only the steps below are guarded.
            string region = Utils.DetectCurrentTerritory();

            try
            {
                // An empty region returns the default URL. Otherwise the region is trimmed and
                // looked up. A found value is a base URL that gets the manifest path appended,
                // while a missing region falls through to the same default after the try.
                if (string.IsNullOrEmpty(region))
                {
                    Program.Log("Error while getting user region");
                    return "https://updates.example/release/win/release-manifest.json";
                }
                
                //  Map region to its territory code
                if (Constants.TerritoryBaseUrlMap.TryGetValue(region.Trim(), out var territoryCode))
                {
                    // Build the dynamic manifest URL
                    return territoryCode + "/release/win/release-manifest.json";
                }
                
            }
            catch (Exception ex) 
            {
                Program.Log("Error in getting User region : "+ex.Message);
            }

            // Default fallback
            return "https://updates.example/release/win/release-manifest.json"; 
        }
        /// <summary>
        /// The last entry in Releases is taken as the latest; no version comparison is done.
        /// </summary>
        public static async Task<UlaaManifestReleases?> GetUlaaLatestRelease()
        {
            var manifestUrl = GetUlaaManifestUrl();
            UlaaManifest? manifest = null;

            try
            {
                EnsureAllowedUrl(manifestUrl, "manifest fetch");
                var manifestResponse = await httpClient.GetStringAsync(manifestUrl);
                // A null or empty Releases list, including JSON null, is logged and gives null.
                // Malformed JSON lands in the general catch.
                manifest = JsonSerializer.Deserialize<UlaaManifest>(manifestResponse);

                if (manifest?.Releases?.Any() == true)
                {
                    return manifest.Releases[manifest.Releases.Count - 1];
                }

                Program.Log("No releases found in the manifest");
            }
            catch (HttpRequestException httpEx)
            {
                // Network failures and non-success statuses from GetStringAsync land here. A
                // rejection by EnsureAllowedUrl throws a plain Exception instead and is logged by
                // the catch below as a parse error.
                Program.Log("Request failed: " + httpEx.Message);
                if (httpEx.InnerException != null)
                {
                    Program.Log("Inner Exception: " + httpEx.InnerException.Message);
                }
            }
            catch (Exception ex)
            {
                Program.Log("Error in parsing manifest JSON: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Same flow as GetUlaaLatestRelease, but it reads the updater's own manifest into its own
        /// types.
        /// </summary>
        public static async Task<UpdateAssistantManifestReleases?> GetUpdateAssistantLatestRelease()
        {
            var updateAssistantManifestUrl = GetUpdateAssistantManifestUrl();
            UpdateAssistantManifest? manifest = null;

            try
            {
                EnsureAllowedUrl(updateAssistantManifestUrl, "manifest fetch");
                var manifestResponse = await httpClient.GetStringAsync(updateAssistantManifestUrl);
                manifest = JsonSerializer.Deserialize<UpdateAssistantManifest>(manifestResponse);

                if (manifest?.Releases?.Any() == true)
                {
                    return manifest.Releases[manifest.Releases.Count - 1];
                }

                Program.Log("No releases found in the manifest");
            }
            catch (HttpRequestException httpEx)
            {
                Program.Log("Request failed: " + httpEx.Message);
                if (httpEx.InnerException != null)
                {
                    Program.Log("Inner Exception: " + httpEx.InnerException.Message);
                }
            }
            catch (Exception ex)
            {
                Program.Log("Error in parsing manifest JSON: " + ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Mirrors GetUlaaManifestUrl, using the TEST_UPDATER_MANIFEST override and the updaterv2
        /// manifest file name.
        /// </summary>
        private static string GetUpdateAssistantManifestUrl()
        {
            // Dev override: TEST_UPDATER_MANIFEST (Machine scope) points the
            // updater at another manifest.
            var testUrl = Environment.GetEnvironmentVariable(
                "TEST_UPDATER_MANIFEST",
                EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(testUrl))
            {
                Program.Log("Using TEST_UPDATER_MANIFEST from environment variable.");
                return testUrl;
            }

            string region = Utils.DetectCurrentTerritory();

            try
            {
                if (string.IsNullOrEmpty(region))
                {
                    Program.Log("Error while getting user region");
                    return "https://updates.example/release/win/updaterv2-release-manifest.json";
                }

                //  Map region to its territory code
                if (Constants.TerritoryBaseUrlMap.TryGetValue(region.Trim(), out var territoryCode))
                {
                    // Build the dynamic manifest URL
                    return territoryCode + "/release/win/updaterv2-release-manifest.json";
                }

            }
            catch (Exception ex)
            {
                Program.Log("Error in getting User region : " + ex.Message);
            }

            // Default fallback
            return "https://updates.example/release/win/updaterv2-release-manifest.json";
        }
        /// <summary>
        /// Returns the Version of the release whose ChromiumVersion exactly equals the argument,
        /// with case and format both significant. When several releases match, the last one wins.
        /// No match, a fetch failure or a parse failure each give null.
        /// </summary>
        public static async Task<string?> GetUlaaVersionFromChromiumVersion(string chromiumVersion)
        {
            var ulaaManifestUrl = GetUlaaManifestUrl();
            UlaaManifest? manifest = null;

            try
            {
                EnsureAllowedUrl(ulaaManifestUrl, "manifest fetch");
                var manifestResponse = await httpClient.GetStringAsync(ulaaManifestUrl);
                manifest = JsonSerializer.Deserialize<UlaaManifest>(manifestResponse);
                if (manifest?.Releases?.Any() == true)
                {
                    return manifest.Releases?.LastOrDefault(r => r.ChromiumVersion == chromiumVersion)?.Version;
                }

                Program.Log("No releases found in the manifest");
            }
            catch (HttpRequestException httpEx)
            {
                Program.Log("Request failed: " + httpEx.Message);
                if (httpEx.InnerException != null)
                {
                    Program.Log("Inner Exception: " + httpEx.InnerException.Message);
                }
            }
            catch (Exception ex)
            {
                Program.Log("Error in parsing manifest JSON: " + ex.Message);
            }

            return null;
        }

    }
}
