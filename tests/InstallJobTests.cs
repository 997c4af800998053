using Xunit;

namespace Tests
{
    // The install jobs, run as a user runs them in the stand-in world.
    public class InstallJobTests
    {
        private static void AssertBrowserInstalled(World world)
        {
            Assert.True(File.Exists(Path.Combine(world.InstallDir, "ulaa.exe")));
            Assert.True(File.Exists(Path.Combine(world.InstallDir, "chrome_proxy.exe")));
            Assert.True(File.Exists(Path.Combine(world.InstallDir, "130.0.6723.92", "Installer", "setup.exe")));
            Assert.True(File.Exists(world.InstalledExe));
            Assert.Equal("1.1.0", world.Reg(false, @"Software\Evdeza\Ulaa\UlaaBrowser", "Version"));
            Assert.Equal(World.UpdaterVersion, world.Reg(false, @"Software\Evdeza\Ulaa\UpdateAssistant", "Version"));
            Assert.Contains("\"enabled\": true", world.Task("Ulaa Updater User Level"));
            Assert.DoesNotContain("\"pid\": null", world.Task("Ulaa Updater User Level"));
        }

        [Fact]
        public void MsiPassInstallsTheBrowserAndRegistersTheUpdater()
        {
            using var world = new World();

            Assert.Equal(0, world.Run(world.Exe, World.MsiPass));

            AssertBrowserInstalled(world);
            Assert.Equal("upto date", world.Reg(true, @"Software\Evdeza\Ulaa\UpdateAssistant", "InstallationStatus"));
            Assert.Equal("MsiExec.exe /X" + World.ProductCode,
                world.Reg(false, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\UlaaUpdateAssistant", "UninstallString"));
        }

        [Fact]
        public void SilentInstallWithTheUserLevelFlagInstallsForTheCurrentUser()
        {
            using var world = new World();

            Assert.Equal(0, world.Run(world.Exe, "--install --silent --user-level"));

            AssertBrowserInstalled(world);
        }

        [Theory]
        [InlineData("--wrong-sha")]
        [InlineData("--unsigned")]
        public void MsiPassRefusesAnInstallerThatFailsVerification(string servedInstaller)
        {
            using var world = new World();
            world.Sh("publish-ulaa", "1.1.0", servedInstaller);

            Assert.Equal(1, world.Run(world.Exe, World.MsiPass));

            Assert.False(File.Exists(Path.Combine(world.InstallDir, "ulaa.exe")));
            Assert.Equal("error", world.Reg(true, @"Software\Evdeza\Ulaa\UpdateAssistant", "InstallationStatus"));
            Assert.Contains("MSI-driven install failed", World.Log(world.Exe));
        }

        [Fact]
        public void MsiPassLeavesAnUpToDateBrowserAlone()
        {
            using var world = new World();
            Assert.Equal(0, world.Run(world.Exe, World.MsiPass));
            File.Delete(Path.Combine(world.Dir, "run", "UlaaUpdateAssistant.log"));

            Assert.Equal(0, world.Run(world.Exe, World.MsiPass));

            string log = World.Log(world.Exe);
            Assert.Contains("Ulaa is up to date", log);
            Assert.DoesNotContain("UlaaMiniInstaller.exe' exited", log);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InstallerWindowInstallsForTheCurrentUser(bool chooseInTheWindow)
        {
            using var world = new World();

            if (chooseInTheWindow)
            {
                world.Start(world.Exe, "--install");
                world.Click("Ulaa Installer", 0.5, 0.6);   // the user panel
                world.Click("Ulaa Installer", 0.88, 0.85); // Install
            }
            else
            {
                world.Start(world.Exe, "--install --user-level");
            }

            World.WaitForLog(world.Exe, "Installation completed.");
            string log = World.Log(world.Exe);
            // The manifest names the running updater: it is installed as it is, nothing is downloaded for it.
            Assert.Contains("Update Assistant is installing for version " + World.UpdaterVersion, log);
            AssertBrowserInstalled(world);
        }
    }
}
