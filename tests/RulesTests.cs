using System.Security.Cryptography;
using Microsoft.Win32;
using UlaaUpdateAssistant;
using Xunit;

namespace Tests
{
    // The rules the jobs rest on, called as src/ calls them (tests/run.sh gives this process a registry of its own).
    public class RulesTests
    {
        [Fact]
        public void HashCheckAcceptsTheRightHashAndRefusesAWrongOne()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "mini installer");
            string sha;
            using (var sha256 = SHA256.Create())
            {
                // Lower-case hex without dashes, e.g. bytes AB-CD become "abcd".
                sha = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            }

            using (var pinned = Utils.OpenForExclusiveExecute(file))
            {
                // A non-zero start shows the check hashes from the beginning and rewinds to 0
                // afterwards.
                pinned.Position = 3;
                // An upper-case digest is accepted: the comparison ignores case.
                Utils.VerifyFileHashOrThrow(pinned, sha.ToUpperInvariant());
                Assert.Equal(0, pinned.Position);
                // Right length, wrong digest: the check throws.
                Assert.ThrowsAny<Exception>(() => Utils.VerifyFileHashOrThrow(pinned, new string('0', 64)));
                // Constants.RequireManifestHash is false: a manifest without a hash is accepted.
                Utils.VerifyFileHashOrThrow(pinned, "");
                // Held open: nobody may write the verified file before it runs.
                Assert.Throws<IOException>(() => File.OpenWrite(file).Dispose());
            }
        }

        [Fact]
        public void VersionsAreReadFromAndWrittenToTheRegistry()
        {
            const string subKey = @"Software\Evdeza\UlaaTest\UlaaBrowser";
            // Cleared first so leftovers from an earlier run cannot change the results; a missing
            // key reads as 0.0.0.
            Utils.RemoveRegistryKeyTree(subKey, false);
            Assert.Equal("0.0.0", Utils.GetInstalledVersion(subKey, false).ToString());

            Utils.AddRegistryEntry("Version", "1.2.3", subKey);
            Assert.Equal(new Version(1, 2, 3), Utils.GetInstalledVersion(subKey, false));
            Assert.Equal(new Version(1, 2, 3), Utils.GetLoggedInUserInstalledVersion(subKey));
            // System level reads the machine hive, where nothing was written.
            Assert.Equal("0.0.0", Utils.GetInstalledVersion(subKey, true).ToString());

            // A value that does not parse reads as 0.0.0 instead of throwing.
            Utils.AddRegistryEntry("Version", "not a version", subKey, isSystemLevel: true);
            Assert.Equal("0.0.0", Utils.GetInstalledVersion(subKey, true).ToString());

            Utils.RemoveRegistryKeyTree(subKey, false);
            // The parent goes only once empty, which it is after the subtree removal.
            Utils.RemoveRegistryKeyIfEmpty(@"Software\Evdeza\UlaaTest", false);
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Evdeza\UlaaTest"));
        }

        [Fact]
        public void AutoUpdateIsDisabledOnlyByThePolicyValueOne()
        {
            // Policy is read from the 64-bit view of HKLM.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // false: a missing key is not an error.
            hklm.DeleteSubKeyTree(Constants.PolicyPath, false);
            Assert.False(PolicyHelper.IsAutoUpdateDisabledByPolicy());
            using (var policy = hklm.CreateSubKey(Constants.PolicyPath))
            {
                // Zero does not disable; only 1 does.
                policy.SetValue(Constants.DisableAutoUpdateKeyName, 0, RegistryValueKind.DWord);
                Assert.False(PolicyHelper.IsAutoUpdateDisabledByPolicy());
                policy.SetValue(Constants.DisableAutoUpdateKeyName, 1, RegistryValueKind.DWord);
                Assert.True(PolicyHelper.IsAutoUpdateDisabledByPolicy());
            }
            // Removed again so other tests see no policy.
            hklm.DeleteSubKeyTree(Constants.PolicyPath, false);
        }

        [Fact]
        public void RotatedLogsGoToTheBackupFolderAndOnlyTheNewestAreKept()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string backups = Directory.CreateDirectory(Path.Combine(dir, "UlaaUpdateAssistantBackupLogs")).FullName;
            for (int i = 0; i < 6; i++)
            {
                // Six dated backups, 20200100 to 20200105. Rotation adds the current log, making
                // seven; five are kept, so at least the oldest must go.
                File.WriteAllText(Path.Combine(backups, $"UlaaUpdateAssistant_2020010{i}_000000_000.log"), "old");
            }
            string log = Path.Combine(dir, "UlaaUpdateAssistant.log");
            File.WriteAllText(log, "full log");

            Utils.RotateLogs("UlaaUpdateAssistantBackupLogs", log);

            Assert.False(File.Exists(log));
            var kept = Directory.GetFiles(backups).Select(Path.GetFileName).ToList();
            Assert.Equal(5, kept.Count);
            // The rotated log gets a new, non-2020 name and keeps its content.
            Assert.Contains(kept, name => !name!.StartsWith("UlaaUpdateAssistant_2020") && File.ReadAllText(Path.Combine(backups, name!)) == "full log");
            Assert.DoesNotContain("UlaaUpdateAssistant_20200100_000000_000.log", kept);
        }

        [Fact]
        public void OfflineBundleVersionComesFromTheStagedVersionJson()
        {
            string staging = Utils.PrepareOfflineStagingDir(false);
            File.WriteAllText(Path.Combine(staging, "version.json"), "{ \"version\": \"1.4.2\" }");
            // Only the presence of the installer matters here; the version comes from
            // version.json.
            File.WriteAllText(Path.Combine(staging, "OfflineMiniInstaller.exe"), "x");

            Assert.Equal("1.4.2", Utils.GetOfflineBundledBrowserVersion(false));

            Utils.CleanupOfflineStagingArtifacts(false);
            // Cleanup removes the files but leaves the folder, or GetFiles would throw.
            Assert.Empty(Directory.GetFiles(staging));
            // Without version.json the bundled version cannot be read.
            Assert.ThrowsAny<Exception>(() => Utils.GetOfflineBundledBrowserVersion(false));
        }

        [Fact]
        public void DownloadsAndManifestsMustUseHttpsExceptOnLoopback()
        {
            UpdateInfoProvider.EnsureAllowedUrl("https://updates.example/release/win/release-manifest.json", "manifest fetch");
            // Plain http is allowed only on loopback.
            UpdateInfoProvider.EnsureAllowedUrl("http://127.0.0.1:8080/files/a.exe", "download");
            Assert.ThrowsAny<Exception>(() => UpdateInfoProvider.EnsureAllowedUrl("http://updates.example/files/a.exe", "download"));
            // Relative URLs and other schemes are refused outright.
            Assert.ThrowsAny<Exception>(() => UpdateInfoProvider.EnsureAllowedUrl("files/a.exe", "download"));
            Assert.ThrowsAny<Exception>(() => UpdateInfoProvider.EnsureAllowedUrl("ftp://updates.example/a.exe", "download"));
        }

        [Fact]
        public void SignerNameMatchesOnlyTheWholeName()
        {
            // Whitespace is trimmed and case ignored, but prefixes, extensions and truncations do
            // not match.
            Assert.True(SignatureVerifier.NameMatches(" evdeza ", "Evdeza"));
            Assert.False(SignatureVerifier.NameMatches("Evdeza Labs", "Evdeza"));
            Assert.False(SignatureVerifier.NameMatches("EvdezaX", "Evdeza"));
            Assert.False(SignatureVerifier.NameMatches("Evde", "Evdeza"));
        }

        [Fact]
        public void ExternalUpdateCycleIsRefusedWhileRunningAndDuringTheCoolDown()
        {
            // The state is static: after this test the cycle is ended and in its cool-down for the
            // rest of the process.
            Assert.True(UlaaUpdateAssistant.UlaaUpdateAssistant.TryBeginExternalUpdateCycle(out _));
            Assert.False(UlaaUpdateAssistant.UlaaUpdateAssistant.TryBeginExternalUpdateCycle(out string busy));
            Assert.Contains("already running", busy);
            UlaaUpdateAssistant.UlaaUpdateAssistant.EndExternalUpdateCycle();
            Assert.False(UlaaUpdateAssistant.UlaaUpdateAssistant.TryBeginExternalUpdateCycle(out string coolDown));
            Assert.Contains("cool-down", coolDown);
            // A refused request leaves the cycle free.
            Assert.False(UlaaUpdateAssistant.UlaaUpdateAssistant.TryBeginExternalUpdateCycle(out coolDown));
            Assert.Contains("cool-down", coolDown);
        }

        [Fact]
        public void InstallerExitCodesBecomeDescribedFailuresAndTimeoutsKill()
        {
            var failure = Assert.Throws<ProcessExitException>(() =>
                Utils.RunExecutable("/bin/sh", new[] { "-c", "exit 4" }, false, describeExitCode: Utils.DescribeInstallerExitCode));
            Assert.Equal(4, failure.ExitCode);
            Assert.Contains("HIGHER_VERSION_EXISTS", failure.Message);
            // Codes without a name are shown as "unknown (n)".
            Assert.Equal("unknown (99)", Utils.DescribeInstallerExitCode(99));

            // The folder does not exist yet: RunExecutable creates the working directory, and the
            // script writes its file there.
            string workDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "installer_temp");
            Utils.RunExecutable("/bin/sh", new[] { "-c", "pwd > where" }, false, workingDirectory: workDir);
            Assert.True(File.Exists(Path.Combine(workDir, "where")));

            Assert.Throws<TimeoutException>(() =>
                Utils.RunExecutable("/bin/sh", new[] { "-c", "exec sleep 30" }, false, timeout: TimeSpan.FromMilliseconds(300)));
        }

        [Fact]
        public void MsiProductsAreFoundUnderTheirPackedCodes()
        {
            // Packed form: the first three groups are reversed, and each remaining byte swaps its
            // two hex digits. 12345678 becomes 87654321, 9ABC becomes CBA9, and 1234 becomes 2143.
            const string product = "{12345678-9ABC-DEF0-1234-56789ABCDEF0}", packedProduct = "87654321CBA90FED21436587A9CBED0F";
            const string orphan = "{0FEDCBA9-8765-4321-0FED-CBA987654321}", uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
            const string exe = "/opt/Ulaa/UlaaUpdateAssistant/UlaaUpdateAssistant.exe";
            // A per-user product of our upgrade code {AB4CFF37-DBE3-4754-8D26-88986FDAA026} follows the self-updated binary.
            using (var upgrade = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Installer\UpgradeCodes\73FFC4BA3EBD4574D8628889F6AD0A62"))
            {
                // The upgrade code's key, also packed, lists its products by packed code as value
                // names.
                upgrade.SetValue(packedProduct, "");
            }
            // An existing per-user entry. Reconciling rewrites its version and icon to the given
            // binary.
            Registry.CurrentUser.CreateSubKey(uninstall + product).Dispose();

            MsiRegistration.ReconcileLegacyProducts(false, exe, "2.0.1");

            using (var entry = Registry.CurrentUser.OpenSubKey(uninstall + product)!)
            {
                Assert.Equal("2.0.1", entry.GetValue("DisplayVersion"));
                Assert.Equal(exe, entry.GetValue("DisplayIcon"));
            }

            // Our per-machine entries stay only while Windows Installer knows their product.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            foreach (string code in new[] { product, orphan })
            {
                using var entry = hklm.CreateSubKey(uninstall + code);
                // DisplayName and Publisher mark the entries as ours; only such entries are
                // candidates for removal.
                entry.SetValue("DisplayName", Constants.MsiProductDisplayName);
                entry.SetValue("Publisher", Constants.MsiManufacturer);
            }
            // Only the first product is registered with Windows Installer, so the other is the
            // orphan.
            hklm.CreateSubKey(@"SOFTWARE\Classes\Installer\Products\" + packedProduct).Dispose();

            MsiRegistration.RemoveOrphanArpEntries();

            Assert.NotNull(hklm.OpenSubKey(uninstall + product));
            Assert.Null(hklm.OpenSubKey(uninstall + orphan));
        }
    }
}
