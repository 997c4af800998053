using System.Diagnostics;
using Xunit;

namespace Tests
{
    // The offline build: the world's signed stand-in installer for Ulaa 1.1.0 embedded in the exe.
    public class OfflineJobTests
    {
        private static World OfflineWorld()
        {
            var world = new World();
            string installer = Path.Combine(world.Dir, "www", "files", "ulaa-1.1.0-mini_installer.exe");
            // The properties embed the installer and its version into this build. Copying with
            // overwrite replaces the exe the World constructor placed in Dir/run, so every Start
            // below runs the offline build.
            File.Copy(world.Build("offline", $"-p:OfflineInstaller=\"{installer}\" -p:OfflineVersion=1.1.0"), world.Exe, true);
            return world;
        }

        private static void StopUpdateServer(World world)
        {
            // server.pid holds the update server's pid. Waiting for it to exit ensures later
            // downloads find nothing listening, so only the embedded installer can serve.
            using var server = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(world.Dir, "server.pid")).Trim()));
            server.Kill();
            server.WaitForExit();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OfflineBuildInstallsTheBundledBrowser(bool online)
        {
            using var world = OfflineWorld();
            if (!online)
            {
                StopUpdateServer(world);
            }

            world.Start(world.Exe, "--install --user-level" + (online ? " --online" : ""));

            World.WaitForLog(world.Exe, "Installation completed.");
            string log = World.Log(world.Exe);
            Assert.Contains(online ? "via Online installer" : "via Offline installer", log);
            // The download line must appear exactly when online: the online run fetches, the
            // offline run never reaches the server.
            Assert.Equal(online, log.Contains("Downloading file from https://updates.example/files/ulaa-1.1.0-mini_installer.exe"));
            Assert.True(File.Exists(Path.Combine(world.InstallDir, "ulaa.exe")));
            Assert.Equal("1.1.0", world.Reg(false, @"Software\Evdeza\Ulaa\UlaaBrowser", "Version"));
            string staging = Path.Combine(world.InstallDir, "UlaaUpdateAssistant", "staging");
            // The staged installer and its version.json are removed after a successful install, in
            // both modes.
            Assert.False(File.Exists(Path.Combine(staging, "OfflineMiniInstaller.exe")));
            Assert.False(File.Exists(Path.Combine(staging, "version.json")));
        }

        [Fact]
        public void OfflineBuildDoesNotDowngradeANewerBrowser()
        {
            using var world = OfflineWorld();
            world.Sh("publish-ulaa", "1.2.0");
            string onlineExe = Path.Combine(world.Dir, "online", "UlaaUpdateAssistant.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(onlineExe)!);
            File.Copy(World.BuiltExe, onlineExe);
            // A plain (non-offline) build installs the published 1.2.0 first, so the offline 1.1.0
            // bundle is older than what is installed.
            Assert.Equal(0, world.Run(onlineExe, "--msi-install --user-level"));
            StopUpdateServer(world);

            var install = world.Start(world.Exe, "--install --user-level");
            world.Click("Information", 0.5, 0.76); // OK on the downgrade message

            Assert.True(install.WaitForExit(60000), World.Log(world.Exe));
            Assert.Equal(0, install.ExitCode);
            Assert.Equal("1.2.0", world.Reg(false, @"Software\Evdeza\Ulaa\UlaaBrowser", "Version"));
            // This is the file version the 1.2.0 publication installs (its folder name in
            // ResidentUpdaterTests), so the bundle's files did not replace it.
            Assert.Equal("131.0.6778.86", FileVersionInfo.GetVersionInfo(Path.Combine(world.InstallDir, "ulaa.exe")).ProductVersion);
        }
    }
}
