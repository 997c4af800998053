using System.Diagnostics;
using Xunit;

namespace Tests
{
    // The resident updater's jobs, each run after the MSI pass installed Ulaa 1.1.0 and ran the user task.
    public class LifecycleJobTests
    {
        private const string UserTask = "Ulaa Updater User Level";

        // The MSI pass, then the user task's updater running in the background (past its window system's start).
        private static World Installed()
        {
            var world = new World();
            try
            {
                Assert.Equal(0, world.Run(world.Exe, World.MsiPass));
                world.WaitForTaskUpdater(UserTask);
                return world;
            }
            catch
            {
                world.Dispose();
                throw;
            }
        }

        private static void End(int pid)
        {
            try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            World.WaitFor(() => !World.Alive(pid), () => $"process {pid} to end", 10);
        }

        [Fact]
        public void StopInstancesRollbackAndRestartDriveTheUserTask()
        {
            using var world = Installed();
            int first = world.TaskPid(UserTask);

            Assert.Equal(0, world.Run(world.Exe, "--stop-instances"));
            Assert.Contains("\"enabled\": false", world.Task(UserTask));
            // On Windows --stop-instances also ends the updater by its main module, which is mono itself here.
            End(first);

            Assert.Equal(0, world.Run(world.Exe, "--msi-rollback --user-level"));
            Assert.Contains("\"enabled\": true", world.Task(UserTask));

            Assert.Equal(0, world.Run(world.Exe, "--restart --user-level"));
            Assert.Contains("Restart complete in User level.", World.Log(world.Exe));
            Assert.NotEqual(first, world.TaskPid(UserTask));
            Assert.True(World.Alive(world.TaskPid(UserTask)), "the restarted task's updater runs");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InstallUpgradesTheV1UpdaterToV2(bool background)
        {
            using var world = Installed();
            // V1 had neither the V2 user task nor its running updater (which would see the marker and upgrade itself).
            End(world.TaskPid(UserTask));
            File.Delete(Path.Combine(world.Dir, "tasks", UserTask + ".json"));
            string updaterDir = Path.GetDirectoryName(world.InstalledExe)!;
            File.WriteAllText(Path.Combine(updaterDir, "webview.dll"), "");
            File.WriteAllText(Path.Combine(updaterDir, "WebView2Loader.dll"), "");
            world.Sh("publish-ulaa", "1.2.0");
            File.Delete(Path.Combine(world.Dir, "run", "UlaaUpdateAssistant.log"));

            if (background)
            {
                Assert.Equal(0, world.Run(world.Exe, "--install --background"));
            }
            else
            {
                var prompt = world.Start(world.Exe, "--install");
                // World.Click waits for the window for ever: first see the window system up (logged after it).
                World.WaitFor(() => prompt.HasExited || World.Log(world.Exe).Contains("Online installer"), () => "the prompt");
                Assert.False(prompt.HasExited, World.Log(world.Exe));
                world.Click("Ulaa Installer", (179 + 91 / 2.0) / 577, (199 + 46 / 2.0) / 273); // Yes
                World.WaitForLog(world.Exe, "New Ulaa Update Assistant started running...");
                Thread.Sleep(1000);
                Assert.False(prompt.HasExited, "the window waits at Done");
            }

            Assert.Contains("New Ulaa Update Assistant started running...", World.Log(world.Exe));
            Assert.Empty(Directory.GetFiles(updaterDir, "*.dll"));
            Assert.Equal(File.ReadAllBytes(World.BuiltExe), File.ReadAllBytes(world.InstalledExe));
            Assert.True(File.Exists(Path.Combine(world.InstallDir, "131.0.6778.86", "Installer", "setup.exe")));
            Assert.Equal("1.2.0", world.Reg(false, @"Software\Evdeza\Ulaa\UlaaBrowser", "Version"));
            Assert.Equal(World.UpdaterVersion, world.Reg(false, @"Software\Evdeza\Ulaa\UpdateAssistant", "Version"));
            Assert.True(World.Alive(world.TaskPid(UserTask)), "the new user task's updater runs");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesTheUpdater(bool msiUninstall)
        {
            using var world = Installed();
            int updater = world.TaskPid(UserTask);
            string updaterDir = Path.GetDirectoryName(world.InstalledExe)!;

            Assert.Equal(0, world.Run(world.Exe, "--uninstall --user-level" + (msiUninstall ? " --msi-uninstall" : "")));

            World.WaitFor(() => !World.Alive(updater), () => "the task's updater to end", 10);
            Assert.Null(world.Task(UserTask));
            Assert.Null(world.Reg(false, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\UlaaUpdateAssistant", "UninstallString"));
            // An MSI removes our registry keys; msiexec, not the updater, removes the exe it installed.
            Assert.Equal(msiUninstall ? null : "0.0.0", world.Reg(false, @"Software\Evdeza\Ulaa\UlaaBrowser", "Version"));
            Assert.Equal(msiUninstall ? null : "0.0.0", world.Reg(false, @"Software\Evdeza\Ulaa\UpdateAssistant", "Version"));
            Assert.Equal(msiUninstall ? new[] { world.InstalledExe } : null,
                Directory.Exists(updaterDir) ? Directory.GetFileSystemEntries(updaterDir) : null);
        }
    }
}
