using System.Diagnostics;
using Xunit;

namespace Tests
{
    // The resident updater: the installed exe that the MSI pass's task "Ulaa Updater User Level" runs in the
    // background. ULAA_UPDATE_INTERVAL=1 reaches it through the task (it inherits the env of the schtasks /Run caller).
    public class ResidentUpdaterTests
    {
        private const string UpdaterStart = "Starting app with arguments: --install --background --user-level";
        private const string TaskName = "Ulaa Updater User Level";
        /// <summary>
        /// The value is read as minutes. It is passed to the MSI pass and to every task rerun,
        /// since the task takes the caller's environment.
        /// </summary>
        private static readonly Dictionary<string, string> Interval = new Dictionary<string, string> { ["ULAA_UPDATE_INTERVAL"] = "1" };

        // The MSI pass installs Ulaa 1.1.0 and runs the task; returns once the task's updater has started.
        private static void InstallAndStartUpdater(World world)
        {
            var pass = world.Start(world.Exe, World.MsiPass, Interval);
            Assert.True(pass.WaitForExit(120_000), "The MSI pass did not finish:\n" + World.Log(world.Exe));
            Assert.Equal(0, pass.ExitCode);
            world.WaitForTaskUpdater(TaskName, Interval);
        }

        // What the task's updater logged, from `from` on (its log starts with a copy of the MSI pass's).
        private static string UpdaterLog(World world, int from = 0)
        {
            string log = World.Log(world.InstalledExe);
            // Before this line the log is the copied MSI-pass text, which can already hold the
            // phrases the tests wait for.
            int start = log.IndexOf(UpdaterStart, StringComparison.Ordinal);
            // Empty until the updater has started, so waits keep polling. Math.Max keeps the
            // copied part out even for a small `from`: start 4000 with from 0 reads from 4000,
            // while from 5200 reads from 5200.
            return start < 0 ? string.Empty : log.Substring(Math.Max(start, from));
        }

        // A cycle is a minute: waits up to 150 s.
        private static void WaitForUpdaterLog(World world, string text, int from = 0)
        {
            // 150 s spans more than two one-minute cycles plus start-up.
            World.WaitFor(() => UpdaterLog(world, from).Contains(text), () => $"'{text}' in the updater's log:\n{World.Log(world.InstalledExe)}", 150);
        }

        [Fact]
        public void UpdaterShowsItsTrayAndInstallsANewerUlaaOnTheNextCycle()
        {
            using var world = new World();
            InstallAndStartUpdater(world);
            WaitForUpdaterLog(world, "Ulaa is up to date");

            // Mono docks a tray icon only where a tray manager owns _NET_SYSTEM_TRAY_S0, which Xvfb has none of:
            // the tray is seen in the line the constructor logs after SetTrayIcon, and in the process staying up.
            Assert.Contains("Running in background", UpdaterLog(world));
            Assert.Contains("Ulaa Update Interval: 1 minute(s)", UpdaterLog(world));
            // The record is JSON, so the quote closing the exe path appears escaped as \".
            Assert.Contains(world.InstalledExe + "\\\" --install --background --user-level", world.Task(TaskName));
            // The updater stays running after a cycle that found nothing to do.
            Assert.True(World.Alive(world.TaskPid(TaskName)));

            // Later waits only read past this length, so text from earlier cycles cannot satisfy
            // them.
            int published = World.Log(world.InstalledExe).Length;
            world.Sh("publish-ulaa", "1.2.0");
            WaitForUpdaterLog(world, "Version entry 1.2.0 added to the Current User Ulaa browser registry", published);

            Assert.Contains("Installing the latest version 1.2.0 of ulaa", UpdaterLog(world, published));
            Assert.Equal("1.2.0", world.Reg(false, @"Software\Evdeza\Ulaa\UlaaBrowser", "Version"));
            Assert.True(File.Exists(Path.Combine(world.InstallDir, "131.0.6778.86", "Installer", "setup.exe")));
            // Installing an update does not end the resident updater.
            Assert.True(World.Alive(world.TaskPid(TaskName)));
        }

        [Fact]
        public void UpdaterInstallsNothingWhenPolicyDisablesAutoUpdate()
        {
            using var world = new World();
            // Set machine-wide before the MSI pass, so the updater sees the policy from its first
            // cycle.
            world.SetReg(true, @"SOFTWARE\Policies\Evdeza\Ulaa\UpdateAssistant", "DisableAutoUpdate", "1", "int");
            InstallAndStartUpdater(world);

            int published = World.Log(world.InstalledExe).Length;
            world.Sh("publish-ulaa", "1.2.0");
            WaitForUpdaterLog(world, "Auto update is disabled. Skipping update cycle.", published);

            Assert.Contains("Auto Update Disabled by policy: True", UpdaterLog(world));
            Assert.DoesNotContain("Installing the latest version", UpdaterLog(world));
            Assert.Equal("1.1.0", world.Reg(false, @"Software\Evdeza\Ulaa\UlaaBrowser", "Version"));
            // No folder for the 1.2.0 files was created.
            Assert.False(Directory.Exists(Path.Combine(world.InstallDir, "131.0.6778.86")));
        }

        [Fact]
        public void UpdaterSkipsCyclesWhileAutoupdateIsUncheckedInItsTrayMenu()
        {
            using var world = new World();
            InstallAndStartUpdater(world);
            // The tray manager comes after the MSI pass; the task's updater is run again to dock its icon.
            world.StartTray();
            // Offset before the rerun: the first instance's start and up-to-date lines must not
            // count for the new one.
            int rerun = World.Log(world.InstalledExe).Length;
            world.RunTaskAgain(TaskName, Interval);
            world.WaitForTaskUpdater(TaskName, Interval, rerun);
            WaitForUpdaterLog(world, "Ulaa is up to date", rerun);

            // Autoupdate is the menu's third item, under two status lines.
            world.ClickTrayMenu(60, 57);
            WaitForUpdaterLog(world, "AutoUpdate Disabled", rerun);
            int published = World.Log(world.InstalledExe).Length;
            world.Sh("publish-ulaa", "1.2.0");
            WaitForUpdaterLog(world, "Auto update is disabled. Skipping update cycle.", published);

            // The skip comes from the menu, not from policy, which still reads False.
            Assert.Contains("Auto Update Disabled by policy: False", UpdaterLog(world, published));
            Assert.DoesNotContain("Installing the latest version", UpdaterLog(world, published));
            Assert.Equal("1.1.0", world.Reg(false, @"Software\Evdeza\Ulaa\UlaaBrowser", "Version"));

            // The same item toggles autoupdate back on; the next cycle installs the 1.2.0 already
            // published.
            world.ClickTrayMenu(60, 57);
            WaitForUpdaterLog(world, "Autoupdate enabled", published);
            WaitForUpdaterLog(world, "Version entry 1.2.0 added to the Current User Ulaa browser registry", published);
            Assert.Equal("1.2.0", world.Reg(false, @"Software\Evdeza\Ulaa\UlaaBrowser", "Version"));
        }

        [Fact]
        public void UpdaterReplacesItselfWithANewerSignedUpdater()
        {
            using var world = new World();
            string signed = Path.Combine(world.Dir, "UlaaUpdateAssistant-2.0.1.exe");
            // The 2.0.1 build is signed by the world script before it is published as the newer
            // updater.
            world.Sh("sign", world.Build("updater-2.0.1", "-p:Version=2.0.1"), signed);
            InstallAndStartUpdater(world);
            // Taken before publishing, so the wait below checks that this very instance exits
            // after replacing itself.
            int pid = world.TaskPid(TaskName);

            world.Sh("publish-updater", signed, "2.0.1");
            WaitForUpdaterLog(world, "Ulaa Updater Updated successfully...");
            World.WaitFor(() => !World.Alive(pid), () => "the updater to exit");

            // FileVersion has four parts: the 2.0.1 build reports 2.0.1.0.
            Assert.Equal("2.0.1.0", FileVersionInfo.GetVersionInfo(world.InstalledExe).FileVersion);
            string old = Path.Combine(Path.GetDirectoryName(world.InstalledExe)!, "old_UlaaUpdateAssistant.exe");
            // The replaced binary is kept beside the new one, still carrying the original build's
            // version.
            Assert.StartsWith(World.UpdaterVersion, FileVersionInfo.GetVersionInfo(old).FileVersion);
            Assert.Equal("2.0.1", world.Reg(false, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\UlaaUpdateAssistant", "DisplayVersion"));
            // The restart goes through cmd.exe, which Linux lacks: it is only logged.
            Assert.Contains("Error starting deferred command", UpdaterLog(world));
        }
    }
}
