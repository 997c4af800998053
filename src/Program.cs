using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace UlaaUpdateAssistant
{
    static class Program
    {
        static string logDirectory = "UlaaUpdateAssistantBackupLogs";
        private static string? logFilePath;
        /// <summary>
        /// 5 MiB, checked before each write in Log.
        /// </summary>
        private static readonly long MaxLogFileSize = 5 * 1024 * 1024;
        private static string executablePath = null!;
        private static bool systemLevel = false;
        private static bool userLevel = false;
        private static bool background = false;
        private static bool install = false;
        private static bool msiInstall = false;
        private static bool msiUninstall = false;
        private static bool stopInstances = false;
        private static bool msiRollback = false;
        private static bool uninstall = false;
        private static bool restart = false;
        private static bool silent = false;
        private static bool online = false;
        private static bool offline = false;
        private static bool upgrade = false;

        /// <summary>True when the install/uninstall is being driven by the Ulaa MSI.</summary>
        public static bool IsMsiDrivenInstall => msiInstall;

        /// <summary>ProductCode handed over by the MSI custom actions (null otherwise).</summary>
        public static string? MsiProductCode { get; private set; }

        private static byte[]? UlaaMiniInstallerExe;
        private static byte[]? VersionJson;
        /// <summary>
        /// WinForms UI and the message loops started below need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            executablePath = System.Windows.Forms.Application.ExecutablePath;
            // The log path must be set before the first Log call. Otherwise Log throws internally,
            // and a SYSTEM process would then write nothing at all.
            logFilePath = Path.Combine(Utils.GetExecutableDir(), "UlaaUpdateAssistant.log");
            Log("----------------------------------------------------");
            Log("Starting app with arguments: " + string.Join(" ", args));
            Log("Executable path: " + executablePath);
            Log($"User interactive: {Environment.UserInteractive}");

            // Parse command line arguments
            ParseArguments(args);

            // Do startup Cleanup
            RemoveOldUpdateAssistant();
            Utils.CleanupLegacyPublicTempArtifacts();
            Utils.CleanupLegacyTempCopy();

            // The MSI helper modes are checked before uninstall and restart, so --stop-instances
            // and then --msi-rollback win over any other flag in the same command line.
            if (stopInstances)
            {
                // MSI install/uninstall prelude - no UI, no elevation (already admin).
                HandleStopInstances();
                return;
            }

            if (msiRollback)
            {
                // MSI install rolled back - re-arm the Resident updater we disabled.
                HandleMsiRollback();
                return;
            }

            // If the uninstall flag is provided run the uninstallation.
            if (uninstall)
            {
                try
                {
                    HandleUninstallation();
                }
                catch (Exception ex)
                {
                    Log($"Fatal error during uninstallation: {ex}");
                    Environment.ExitCode = 1;
                }
                return;
            }

            if (restart)
            {
                HandleRestart();
                return;
            }

            // Interactive or installer-driven run
            if (Environment.UserInteractive || install || msiInstall)
            {
                // Enable visual styles if we have UI
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                try
                {
                    // Check for invalid flag combination and log an error if found
                    if (systemLevel && userLevel)
                    {
                        LogErrorAndExit("ERROR: Both --system-level and --user-level flags cannot be provided at the same time.");
                    }

                    ListEmbeddedResources();
                    LoadEmbeddedResources();
                    // The embedded bundle decides the mode: a non-empty installer means offline
                    // unless --online was passed. This overwrites whatever --offline set during
                    // parsing.
                    if (UlaaMiniInstallerExe != null && UlaaMiniInstallerExe.Length != 0 && !online)
                    {
                        Log("Info: Start installing via Offline installer");
                        offline = true;
                    }
                    else
                    {
                        Log("Info: Start installing via Online installer");
                        offline = false;
                    }
                    if (msiInstall)
                    {
                        // The MSI (SCCM/Intune friendly) install path: never show a UI,
                        // never auto-elevate, finish in ONE pass and exit.
                        background = true;
                        // The MSI path skips UpgradeToUpdaterV2, which can show UI or relaunch
                        // elevated, and only removes the legacy files.
                        RemoveLegacyV1Artifacts(systemLevel);
                    }
                    else
                    {
                        UpgradeToUpdaterV2();
                        // A copy running from an installed updater path always runs in the
                        // background at that path's level and always online, whatever flags were
                        // passed.
                        if (executablePath.Equals(Constants.SystemLevelInstallerPath))
                        {
                            systemLevel = true;
                            background = true;
                            offline = false;
                        }
                        else if (executablePath.Equals(Constants.UserLevelInstallerPath))
                        {
                            userLevel = true;
                            background = true;
                            offline = false;
                        }
                    }
                    if (background)
                    {
                        // Handle installation without UI
                        HandleInstallationWithoutUI(systemLevel, msiInstall);
                    }
                    else if (silent)
                    {
                        // Handle silent installation without elevation
                        HandleInstallationWithoutUI(!userLevel, msiInstall);
                    }
                    else
                    {
                        // Show a normal UI-based installation
                        ShowInstallerUI();
                    }
                }
                catch (Exception ex)
                {
                    Log("Error: " + ex.Message);
                    Environment.ExitCode = 1;
                }
            }
            else
            {
                // Default: run as a Windows Service
                ServiceBase.Run(new UpdaterService());
            }
        }

        /// <summary>
        /// Handle installation without showing UI
        /// </summary>
        static void HandleInstallationWithoutUI(bool systemLevel, bool runOnce = false)
        {
            try
            {
                Log("Running in " + (systemLevel ? "System" : "User") + " Level" + (runOnce ? " (single-pass, MSI driven)" : string.Empty));
                var ulaaUpdateAssistant = new UlaaUpdateAssistant(background);
                // The work runs on a thread-pool thread, which does not keep the process alive.
                // Application.Run() with no form pumps messages on the STA thread and blocks until
                // the message loop is exited.
                Task.Run(() => ulaaUpdateAssistant.RunAsBackgroundTask(offline, systemLevel, runOnce));
                System.Windows.Forms.Application.Run();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private static void HandleUninstallation()
        {
            try
            {
                Log("---------------Started Uninstallation----------------");
                // Get Ulaa Installed Version from registry
                if (systemLevel || userLevel)
                {
                    // Explicit level passed by the caller (e.g. the installer's uninstall step).
                    // Reading the version below would pick a level by HKLM-then-HKCU priority and
                    // ignore the flag, so honor it first.
                    Log("Uninstall level from arguments: " + (systemLevel ? "System" : "User"));
                }
                else if (!Utils.GetInstalledVersion("Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel: true).ToString().Equals("0.0.0"))
                {
                    systemLevel = true;
                }
                else if (!Utils.GetLoggedInUserInstalledVersion("Software\\Evdeza\\Ulaa\\UlaaBrowser").ToString().Equals("0.0.0"))
                {
                    systemLevel = false;
                }
                else
                {
                    // Write the version to the registry
                    Utils.AddRegistryEntry("Version", "0.0.0", "Software\\Evdeza\\Ulaa\\UlaaBrowser");
                    Utils.AddRegistryEntry("Version", "0.0.0", "Software\\Evdeza\\Ulaa\\UpdateAssistant");
                    Log("Ulaa is not installed!");
                    return;
                }

                // If Ulaa is installed at System Level and we are not admin, relaunch elevated
                if (systemLevel && !AdminPrivilegeManager.IsRunningAsAdmin())
                {
                    if (msiUninstall)
                    {
                        // MSI drives no UI / no elevation: it always owns an elevated process,
                        // so reaching here means a wrong engine level - fail fast so the
                        // packager makes the right (user vs device) choice.
                        throw new Exception("A system-level uninstall requires administrator rights.");
                    }
                    // Only the elevated copy performs the uninstall; this process returns right
                    // after launching it.
                    AdminPrivilegeManager.ExecuteExeWithElevation(Path.Combine(Constants.SystemLevelUpdaterDirPath, "UlaaUpdateAssistant.exe"), "--uninstall --system-level");
                    return;
                }

                // If both --system-level and --user-level were passed, systemLevel is true here,
                // so the uninstall runs at system level.
                Uninstaller.UninstallUpdateAssistant(systemLevel, msiUninstall);
            }
            catch (Exception ex)
            {
                Log($"Error during uninstallation: {ex}");
                throw;
            }
        }

        /// <summary>
        /// MSI Install/Uninstall prelude: stop only the running Update Assistant instances
        /// from the installer folder and pause the Resident updater. Browser processes are
        /// never touched.
        /// </summary>
        private static void HandleStopInstances()
        {
            Log("---------------Stopping running instances for the MSI----------------");

            // Pause the Resident updater so the running EXEs release their file locks.
            try
            {
                // Stopping a service needs administrator rights, so a non-admin run skips this
                // step instead of failing.
                if (AdminPrivilegeManager.IsRunningAsAdmin()
                    && ServiceInstaller.IsServiceInstalled("Ulaa Update Assistant Service")
                    && ServiceInstaller.IsServiceRunning("Ulaa Update Assistant Service"))
                {
                    ServiceInstaller.StopService("Ulaa Update Assistant Service");
                }
            }
            catch (Exception ex)
            {
                Log("Service stop skipped: " + ex.Message);
            }
            // Each step has its own try so a failure in one never prevents the following steps or
            // the process kill.
            try
            {
                TaskScheduler.DisableUserLevelTask();
            }
            catch (Exception ex)
            {
                Log("User task disable skipped: " + ex.Message);
            }

            // Safety net - never the current (orchestrating) process.
            ProcessHelper.KillAllProcessesWithPathExceptCurrent(System.Windows.Forms.Application.ExecutablePath);
            Log("Running instances stopped.");
        }

        /// <summary>
        /// MSI rollback: bring the Resident updater back so the machine is left the way a
        /// failed install found it.
        /// </summary>
        private static void HandleMsiRollback()
        {
            Log("---------------MSI rollback: restoring the resident updater----------------");
            try
            {
                UlaaUpdateAssistant.RestoreRegistrationAfterRollback(systemLevel);
            }
            catch (Exception ex)
            {
                // A failed restore is only logged; the exit code is left unchanged.
                Log("Rollback restore failed: " + ex.Message);
            }
        }

        private static void HandleRestart()
        {
            try
            {
                Log("---------------Starting Restart----------------");
                if (systemLevel)
                {
                    using (var service = new ServiceController("Ulaa Update Assistant Service"))
                    {
                        try
                        {
                            Log("Starting Ulaa Update Assistant Service...");
                            service.Start();
                            // If the service is not Running within 30 seconds, WaitForStatus
                            // throws. Start also throws when the service is already running. Both
                            // cases end with exit code 1.
                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                            Log("Restart complete in System level.");
                        }
                        catch (Exception ex)
                        {
                            Log("Error in restarting: " + ex.Message);
                            Environment.ExitCode = 1;
                        }
                    }
                }
                else
                {
                    TaskScheduler.RunScheduledTask("Ulaa Updater User Level");
                    Log("Restart complete in User level.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        private static void ShowInstallerUI()
        {
            try
            {
                // Install or Uninstall Mode - Show the WinForms UI
                var ulaaUpdateAssistant = new UlaaUpdateAssistant(offline, systemLevel, userLevel);
                BringFormToFront(ulaaUpdateAssistant);
                if (systemLevel || userLevel)
                {
                    // Level already known, start the installation right away
                    ulaaUpdateAssistant.InitializeInstallation();
                }
                System.Windows.Forms.Application.Run(ulaaUpdateAssistant);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        static void ParseArguments(string[] args)
        {
            // The plain flags are matched exactly and case-sensitively; "--System-Level" is not
            // recognised.
            systemLevel = args.Contains("--system-level");
            userLevel = args.Contains("--user-level");
            background = args.Contains("--background");
            offline = args.Contains("--offline");
            online = args.Contains("--online");
            silent = args.Contains("--silent");
            install = args.Contains("--install");
            msiInstall = args.Contains("--msi-install");
            msiUninstall = args.Contains("--msi-uninstall");
            stopInstances = args.Contains("--stop-instances");
            msiRollback = args.Contains("--msi-rollback");
            // The prefix is matched case-insensitively and surrounding quotes are trimmed. The
            // first value that parses as a GUID wins, so malformed values are skipped, and the
            // property stays null when none parses.
            MsiProductCode = args
                .Where(a => a.StartsWith("--msi-product-code=", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring("--msi-product-code=".Length).Trim('"'))
                .FirstOrDefault(code => Guid.TryParse(code, out _));
            restart = args.Contains("--restart");
            uninstall = args.Contains("--uninstall");
            upgrade = args.Contains("--upgrade");

        }

        static void LogErrorAndExit(string message)
        {
            Log(message);
            throw new Exception(message);
        }
        public static void Log(string message)
        {
            try
            {
                if (logFilePath == null)
                {
                    throw new Exception("Log file path will be null");
                }
                // Rotation happens before the write once the file exceeds 5 * 1024 * 1024 =
                // 5,242,880 bytes, so the file can grow past that by one message.
                if (File.Exists(logFilePath) && new FileInfo(logFilePath).Length > MaxLogFileSize)
                {
                    Utils.RotateLogs(logDirectory, logFilePath);
                }

                // Create a file stream with shared read access
                using (var fileStream = new FileStream(
                    logFilePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite // Allows other processes to read the file
                    ))
                {
                    // Use the FileStream as the writer
                    var writer = new StreamWriter(fileStream) { AutoFlush = true };

                    // Redirect standard output and error streams
                    Console.SetOut(writer);
                    Console.SetError(writer);

                    // Log messages with timestamps
                    Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
                }
            }
            catch (Exception ex)
            {
                // Never swallow a log failure silently: write to the fallback log instead.
                LogFallback(message, ex);
            }
        }

        // Last-resort log writer - simple writes that never depend on the shared FileStream.
        private static void LogFallback(string message, Exception cause)
        {
            try
            {
                string fallbackPath;
                if (UserImpersonation.IsRunningAsSystem())
                {
                    // SYSTEM process: keep using the directory of the primary log
                    string? dir = logFilePath != null ? Path.GetDirectoryName(logFilePath) : null;
                    // A SYSTEM process with no primary log directory writes nothing rather than
                    // falling back to its own TEMP.
                    if (string.IsNullOrEmpty(dir))
                        return;
                    fallbackPath = Path.Combine(dir, "UlaaUpdateAssistant.fallback.log");
                }
                else
                {
                    // User-level process: its own profile TEMP (per-user, writable)
                    string dir = Path.Combine(Path.GetTempPath(), "UlaaUpdateAssistant_logs");
                    Directory.CreateDirectory(dir);
                    fallbackPath = Path.Combine(dir, "UlaaUpdateAssistant.fallback.log");
                }
                File.AppendAllText(
                    fallbackPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}"
                    + $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} "
                    + $"(primary log '{logFilePath}' unavailable: {cause.Message}){Environment.NewLine}");
            }
            catch
            {
                // Nothing else to try.
            }
        }

        private static void RemoveOldUpdateAssistant()
        {
            try
            {
                // A failure here is only logged so that startup continues.
                Utils.RemoveFile(Path.Combine(Utils.GetExecutableDir(), "old_UlaaUpdateAssistant.exe"));
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        static void ListEmbeddedResources()
        {
            Log("List of Embedded resources: ");
            // Get the current assembly
            var assembly = Assembly.GetExecutingAssembly();

            // Get all resource names
            var resourceNames = assembly.GetManifestResourceNames();

            // List all embedded resource names
            foreach (var resourceName in resourceNames)
            {
                Log(resourceName);
            }
        }

        static void LoadEmbeddedResources()
        {
            try
            {
                UlaaMiniInstallerExe = Utils.ReadEmbeddedResourceAsBytes("UlaaUpdateAssistant.data.Ulaa-Browser-Mini-Installer.exe");
                VersionJson = Utils.ReadEmbeddedResourceAsBytes("UlaaUpdateAssistant.data.version.json");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Makes sure the offline mini-installer and version.json are on disk in the
        /// offline staging directory, re-extracting them from the embedded resources
        /// when they are missing and the resources are loaded in this process.
        /// </summary>
        public static void EnsureOfflineResourcesStaged(bool systemLevel)
        {
            string stagingDir = Utils.GetOfflineStagingDir(systemLevel);
            bool hasInstaller = File.Exists(Path.Combine(stagingDir, "OfflineMiniInstaller.exe"));
            bool hasVersionJson = File.Exists(Path.Combine(stagingDir, "version.json"));
            if (hasInstaller && hasVersionJson)
                return;

            // The bytes are loaded only by LoadEmbeddedResources in Main's interactive/installer
            // branch. In any other run, including the service branch, this logs and returns
            // without staging anything.
            if (UlaaMiniInstallerExe == null || VersionJson == null)
            {
                Log("Offline staging skipped: embedded installer resources are not loaded in this process.");
                return;
            }
            Log("Offline staging artifacts missing - re-extracting embedded resources.");
            ExtractEmbeddedResources(systemLevel);
        }

        /// <summary>
        /// Extracts the embedded bundle into the updater's offline staging directory.
        /// Files use fixed names and are overwritten on every extraction, keeping exactly
        /// one copy per bundle.
        /// </summary>
        private static void ExtractEmbeddedResources(bool systemLevel)
        {
            try
            {
                string extractionDir = Utils.PrepareOfflineStagingDir(systemLevel);
                string[] resourceNames = { "UlaaUpdateAssistant.data.Ulaa-Browser-Mini-Installer.exe", "UlaaUpdateAssistant.data.version.json" };
                byte[]?[] resourceBytes = { UlaaMiniInstallerExe, VersionJson };

                // Extract each embedded resource with its fixed staging file name
                for (int i = 0; i < resourceNames.Length; i++)
                {
                    string tempFilePath;
                    if (i == 0)
                    {
                        // Index 0 is the mini-installer. It gets a fixed name rather than the
                        // resource-derived one because the staging check looks for
                        // "OfflineMiniInstaller.exe".
                        tempFilePath = Path.Combine(extractionDir, "OfflineMiniInstaller.exe");
                    }
                    else
                    {
                        // Split with a limit of 3 keeps the dots in the remainder, so
                        // "UlaaUpdateAssistant.data.version.json" gives "UlaaUpdateAssistant",
                        // "data", "version.json" and the file is staged as "version.json", the
                        // name EnsureOfflineResourcesStaged checks for.
                        string[] parts = resourceNames[i].Split(new[] { '.' }, 3);
                        tempFilePath = Path.Combine(extractionDir, parts[2]);
                    }
                    Utils.ExtractResourceToTemp(resourceBytes[i]!, tempFilePath);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a failed extraction can leave just one of the two
                // files. EnsureOfflineResourcesStaged re-extracts both whenever either is missing.
                Log(ex.Message);
            }
        }

        /// <summary>
        /// MSI-driven install: best-effort cleanup of legacy V1 artifacts - the old
        /// WebView DLLs in the installation directory and any legacy "UlaaUpdater"
        /// scheduled task.
        /// </summary>
        private static void RemoveLegacyV1Artifacts(bool isSystemLevel)
        {
            try
            {
                string installationDir = isSystemLevel
                    ? Constants.SystemLevelUlaaInstallationDir
                    : Constants.UserLevelUlaaInstallationDir;
                Utils.RemoveFile(Path.Combine(installationDir, Constants.WebViewDllRelativePath));
                Utils.RemoveFile(Path.Combine(installationDir, Constants.WebView2LoaderDllRelativePath));
                TaskScheduler.RemoveScheduledTaskIfExists("UlaaUpdater");
            }
            catch (Exception ex)
            {
                Log($"Warning: legacy V1 cleanup skipped: {ex.Message}");
            }
        }

        private static void UpgradeToUpdaterV2()
        {
            try
            {
                if (File.Exists(Constants.SystemLevelUlaaExePath))
                {
                    HandleSystemLevelUpgrade();
                }
                else if (File.Exists(Constants.UserLevelUlaaExePath))
                {
                    // With --system-level given, a user-level install is left untouched and no
                    // upgrade or cleanup runs.
                    if (systemLevel) // If we know that the installation is System Level do not do anything
                    {
                        return;
                    }
                    HandleUserLevelUpgrade();
                }
                else
                {
                    HandleNoUlaaInstallation();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private static void HandleSystemLevelUpgrade()
        {
            if (ShouldUpgrade(Constants.SystemLevelUlaaInstallationDir, Constants.SystemLevelUpdaterDirPath))
            {
                PerformUpgrade(isSystemLevel: true);
            }
        }

        private static void HandleUserLevelUpgrade()
        {
            if (ShouldUpgrade(Constants.UserLevelUlaaInstallationDir, Constants.UserLevelUpdaterDirPath))
            {
                PerformUpgrade(isSystemLevel: false);
            }
        }

        private static bool ShouldUpgrade(string installationDir, string updaterDirPath)
        {
            string webViewDllPath = Path.Combine(installationDir, Constants.WebViewDllRelativePath);
            string webview2LoaderDllPath = Path.Combine(installationDir, Constants.WebView2LoaderDllRelativePath);

            // A legacy V1 install is recognised only when both WebView DLLs are present. One DLL
            // alone does not trigger the upgrade.
            return File.Exists(webViewDllPath) && File.Exists(webview2LoaderDllPath);
        }

        private static void PerformUpgrade(bool isSystemLevel)
        {
            var upgradeToV2 = new UpgradeToV2(systemLevel: isSystemLevel, Program.offline, Program.upgrade, Program.background);
            if (background)
            {
                // Same pattern as the background install: the upgrade runs on the thread pool
                // while the formless message loop keeps Main blocked. When the loop ends, Main
                // continues with the install steps.
                Task.Run(upgradeToV2.RunInBackground);
                System.Windows.Forms.Application.Run();
            }
            else
            {
                BringFormToFront(upgradeToV2);
                System.Windows.Forms.Application.Run(upgradeToV2);
            }
        }

        private static void HandleNoUlaaInstallation()
        {
            if (File.Exists(Constants.SystemLevelInstallerPath))
            {
                CleanupSystemLevelInstaller();
            }
            else if (File.Exists(Constants.UserLevelInstallerPath))
            {
                CleanupUserLevelInstaller();
            }
        }

        private static void CleanupSystemLevelInstaller()
        {
            if (!AdminPrivilegeManager.IsRunningAsAdmin())
            {
                // Only --install is passed to the elevated copy; the other flags of this run are
                // not forwarded. This process exits with code 0 right after launching it.
                AdminPrivilegeManager.ExecuteExeWithElevation(System.Windows.Forms.Application.ExecutablePath, "--install");
                Environment.Exit(0);
            }

            // Running copies are stopped first so the open executables do not block removing the
            // updater directory.
            ProcessHelper.KillAllProcessesWithPathExceptCurrent(Constants.SystemLevelInstallerPath);
            Utils.RemoveDirectory(Constants.SystemLevelUpdaterDirPath);
            Log("Ulaa was not installed, So Cleanup the Old Ulaa Update Assistant and started installing new Update assistant");
        }

        private static void CleanupUserLevelInstaller()
        {
            ProcessHelper.KillAllProcessesWithPathExceptCurrent(Constants.UserLevelInstallerPath);
            Utils.RemoveDirectory(Constants.UserLevelUpdaterDirPath);
            Log("Ulaa was not installed, So Cleanup the Old Ulaa Update Assistant and started installing new Update assistant");
        }

        private static void BringFormToFront(System.Windows.Forms.Form form)
        {
            // The handler runs when the form is first displayed, so it must be attached before
            // Application.Run shows the form.
            form.Shown += (sender, e) =>
            {
                form.WindowState = System.Windows.Forms.FormWindowState.Normal;
                form.Activate();
                form.TopMost = true;
                form.TopMost = false; // toggling TopMost raises the window above others + focuses it
                form.BringToFront();
            };
        }
    }
}
