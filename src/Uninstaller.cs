/*
 * Removes the update assistant for a system-level or user-level install and then ends the process
 * with exit code 0. UninstallUpdateAssistant first tears down whatever keeps the updater running:
 * either the service, or the scheduled tasks and COM registration, plus every running copy of the
 * installed exe except this one. It then branches. An MSI-driven uninstall strips registry state,
 * schedules a deferred cleanup, and empties the folder through PreserveUninstallLog and
 * CleanUpdaterDirectoryForMsi. Otherwise the folder is deleted directly, or its removal is
 * deferred to a helper when this process runs from it.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace UlaaUpdateAssistant
{
    class Uninstaller
    {
        /// <summary>
        /// isSystemLevel picks the install directory, the registry hive and the teardown steps.
        /// msiDriven selects the branch that leaves the installed files to msiexec. On success both
        /// branches call Environment.Exit(0), so the method never returns normally; any exception
        /// is logged and rethrown.
        /// </summary>
        public static void UninstallUpdateAssistant(bool isSystemLevel, bool msiDriven=false)
        {
            try
            {
                // Paths Resolution
                string baseInstallDir = isSystemLevel ? Constants.SystemLevelUlaaInstallationDir : Constants.UserLevelUlaaInstallationDir;
                string updaterDirPath = Path.Combine(baseInstallDir, "UlaaUpdateAssistant");
                string updateAssistantExePath = Path.Combine(updaterDirPath, "UlaaUpdateAssistant.exe");
                
                // This reg query command for the MsiInstalled value is only built here and handed
                // to ScheduleDeferredDirectoryCleanup as its third argument; this method never
                // runs it.
                string msiOwnerCheckCommand = $"reg query \"{(isSystemLevel ? "HKLM" : "HKCU")}\\Software\\Evdeza\\Ulaa\\UpdateAssistant\" /v MsiInstalled";

                // Stop Updater Service (if system-level)
                if (isSystemLevel)
                {
                    // The service and the system task plus COM registration are treated as
                    // alternatives. A service install is stopped if it is running and then
                    // removed; otherwise the task and the COM server entries are removed instead.
                    if (ServiceInstaller.IsServiceInstalled("Ulaa Update Assistant Service"))
                    {
                        if (ServiceInstaller.IsServiceRunning("Ulaa Update Assistant Service"))
                        {
                            ServiceInstaller.StopService("Ulaa Update Assistant Service");
                        }
                        ServiceInstaller.UninstallService("Ulaa Update Assistant Service");
                    }
                    else
                    {
                        TaskScheduler.RemoveScheduledTaskIfExists("Ulaa Updater System Level");
                        // The first GUID is the same class ID declared on UpdaterCom.
                        ComServerRegistration.UnregisterComServerInRegistry("{A94ECF12-8DA4-4A1D-9034-6D6F84E8293E}", "UlaaUpdateAssistant.UpdaterCom", "{BC4A8D45-25CD-4FA6-865E-0C18D16F7543}");
                    }
                    // The restart task is removed in both system-level cases, whether or not a
                    // service was found.
                    TaskScheduler.RemoveScheduledTaskIfExists("RestartUlaaUpdater");

                    // Stop all running updater processes from this location
                    ProcessHelper.KillAllProcessesWithPathExceptCurrent(updateAssistantExePath);
                }
                else
                {
                    // For user-level installation, remove the scheduled task and stop running updaters
                    TaskScheduler.RemoveScheduledUserTask("Ulaa Updater User Level");
                    // Other running copies are killed so they no longer hold files in the
                    // directory removed below; the current process is spared so the uninstall can
                    // finish.
                    ProcessHelper.KillAllProcessesWithPathExceptCurrent(updateAssistantExePath);
                }
                // This branch ends in Environment.Exit, so everything after it runs only for
                // uninstalls that are not MSI-driven.
                if (msiDriven)
                {
                    // Strip our custom registry state; msiexec removes the files it installed
                    Utils.RemoveRegistryKeyTree("Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel);
                    Utils.RemoveRegistryKeyTree("Software\\Evdeza\\Ulaa\\UpdateAssistant", isSystemLevel);
                    // The parent key is removed only when it is empty, so any other keys under it
                    // survive.
                    Utils.RemoveRegistryKeyIfEmpty("Software\\Evdeza\\Ulaa", isSystemLevel);

                    // Per-user entry lives under HKCU
                    if (!isSystemLevel)
                    {
                        MsiRegistration.RemoveUserLevelArpEntry();
                    }

                    Program.Log("Ulaa Update Assistant is uninstalled successfully (msiexec removes the remaining files)");
                    // The deferred cleanup gets delay argument 15 here and 3 in the non-MSI path,
                    // and it carries the MSI check command.
                    ProcessHelper.ScheduleDeferredDirectoryCleanup(updaterDirPath,
                        15, msiOwnerCheckCommand);
                    // The log is copied out first because CleanUpdaterDirectoryForMsi deletes
                    // every loose file except the running exe, and the log file would be among
                    // them.
                    PreserveUninstallLog(updaterDirPath);
                    CleanUpdaterDirectoryForMsi(updaterDirPath, updateAssistantExePath);
                    Environment.Exit(0);
                }
                // A process cannot delete the directory holding its own running image, so the
                // direct removal happens only when this exe is not the installed one.
                if (!Application.ExecutablePath.Equals(updateAssistantExePath, StringComparison.OrdinalIgnoreCase))
                {
                    // If not running from the updater directory, remove the updater directory
                    for (int i = 0; i < 3; i++)
                    {
                        // There are at most three attempts. The when filter catches
                        // UnauthorizedAccessException only for i = 0 and i = 1: a failure, a 2 s
                        // wait, a second failure and another 2 s wait, then a third failure
                        // escapes to the outer catch. Any other exception type escapes on the
                        // first try.
                        try
                        {
                            // Attempt to remove the updater directory
                            Utils.RemoveDirectory(updaterDirPath);
                            break;
                        }
                        catch (UnauthorizedAccessException) when (i < 2)
                        {
                            Program.Log($"Directory removal attempt {i + 1} failed, retrying after delay...");
                            Thread.Sleep(2000);
                        }
                    }
                }
                else
                {
                    // Running from the updater's own folder: defer the removal to a
                    // helper. If the browser is gone too, remove the whole folder.
                    bool hasBrowserLeftover = System.IO.File.Exists(
                        isSystemLevel ? Constants.SystemLevelUlaaExePath : Constants.UserLevelUlaaExePath);
                    // When the browser exe still exists, only the updater folder is removed;
                    // otherwise the whole base install directory is removed. The delay argument
                    // here is 3.
                    ProcessHelper.ScheduleDeferredDirectoryCleanup(
                        hasBrowserLeftover ? updaterDirPath : baseInstallDir,
                        3, msiOwnerCheckCommand);
                }
                // Remove the user-level Add/Remove Programs entry
                if (!isSystemLevel)
                {
                    // This is reached only without msiDriven; the MSI branch made the same call
                    // before it exited.
                    MsiRegistration.RemoveUserLevelArpEntry();
                }

                // Instead of deleting these keys, the non-MSI path keeps them and sets their
                // Version value to 0.0.0.
                Utils.AddRegistryEntry("Version", "0.0.0", "Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel);
                Utils.AddRegistryEntry("Version", "0.0.0", "Software\\Evdeza\\Ulaa\\UpdateAssistant", isSystemLevel);
                // Cleanup any temp updater copies
                var currentDir = Path.GetDirectoryName(Application.ExecutablePath);
                // A temp copy must pass all three checks: it is not the installed folder, the
                // folder is named UlaaUpdateAssistant, and its path contains a \Temp\ segment,
                // e.g. ...\Temp\abc\UlaaUpdateAssistant. Such a folder is cleaned with delay 20
                // and no check command.
                if (currentDir != null && !currentDir.Equals(updaterDirPath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetFileName(currentDir), "UlaaUpdateAssistant", StringComparison.OrdinalIgnoreCase) &&
                    currentDir.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase))
                {
                    ProcessHelper.ScheduleDeferredDirectoryCleanup(currentDir,
                        20,
                        null);
                }

                Program.Log("Ulaa Update Assistant is uninstalled successfully");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // The full exception is logged and then rethrown, so the caller still sees the
                // failure.
                Program.Log($"Error during uninstallation: {ex}");
                throw;
            }
        }

        // Keeps a copy of the updater log in %TEMP% before the directory is removed.
        static void PreserveUninstallLog(string updaterDirPath)
        {
            // Every failure is swallowed, so the log copy can never stop the uninstall.
            try
            {
                string updaterLog = Path.Combine(updaterDirPath, "UlaaUpdateAssistant.log");
                if (!File.Exists(updaterLog)) return;
                // The temp file name is fixed, so each uninstall replaces the copy left by the
                // previous one.
                string preserved = Path.Combine(Path.GetTempPath(), "UlaaUpdateAssistant-uninstall.log");
                Program.Log("Uninstall log preserved at " + preserved);
                if (File.Exists(preserved))
                {
                    // Don't let a planted reparse point at the shared temp
                    // location redirect the write outside %TEMP%.
                    if ((File.GetAttributes(preserved) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                        return;
                    // The existing file is deleted first because the copy below passes overwrite
                    // false. If a file reappears in between, the copy throws and the catch
                    // swallows the error.
                    File.Delete(preserved);
                }
                else if (Directory.Exists(preserved))
                {
                    return;
                }
                // The copy is reached only when the target is absent or was just deleted as a
                // plain file.
                File.Copy(updaterLog, preserved, false);
            }
            catch { /* logging-only copy; best effort */ }
        }

        // Removes the subdirectories and every loose file except the running exe.
        static void CleanUpdaterDirectoryForMsi(string updaterDirPath, string exePath)
        {
            // If the directory is missing or cannot be listed, nothing is removed and no error is
            // raised.
            try
            {
                if (!Directory.Exists(updaterDirPath)) return;

                foreach (var dir in Directory.GetDirectories(updaterDirPath))
                {
                    // Each subdirectory is deleted recursively in its own try, so one locked item
                    // does not stop the others.
                    try { Directory.Delete(dir, true); } catch { }
                }

                // The running exe can't be deleted while this process lives
                string runningExe = Path.GetFullPath(exePath);
                foreach (var file in Directory.GetFiles(updaterDirPath))
                {
                    // Both sides go through GetFullPath and are compared case-insensitively, so
                    // different spellings of the exe path still match and the exe is skipped.
                    if (!string.Equals(Path.GetFullPath(file), runningExe, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
