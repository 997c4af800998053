/*
 * Holds fixed names, command-line switches, registry paths, COM rights masks and download
 * endpoints. It also computes install and profile folder paths once, when the type is first
 * initialized. Profile folders come from ResolveConsoleUserFolder. When the process runs as
 * SYSTEM, that method looks for the console user's folder first through the user's token and then
 * through the machine's profile list; otherwise it uses the process's own folder. Path fields are
 * built from one another in declaration order, so each one depends on the fields declared above
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace UlaaUpdateAssistant
{
    class Constants
    {
        public const string UpdateAssistantDirName = "UlaaUpdateAssistant";
        public const string UpdateAssistantLogDir = "UlaaUpdateAssistantBackupLogs";

        public const string UlaaMiniInstallerExe = "UlaaMiniInstaller.exe";
        public const string OfflineMiniInstallerExe = "OfflineMiniInstaller.exe";
        public const string UpdateAssistantExe = "UlaaUpdateAssistant.exe";
        public const string NewUpdateAssistantExe = "new_UlaaUpdateAssistant.exe";
        public const string OldUpdateAssistantExe = "old_UlaaUpdateAssistant.exe";

        public const string InstallerLogFile = "UlaaUpdateAssistant.log";
        public const string UpdaterServiceLogsDir = "UpdaterServiceBackupLogs";
        public const string ServiceLogFile = "UpdaterService.log";
        public const string InstallerDir = "Installer";
        public const string UlaaProcessName = "ulaa";

        /// <summary>
        /// The last two entries are the same GUIDs as LegacyMsiFileComponentGuid and
        /// LegacyMsiFolderComponentGuid below, so a change to either must be made in both places.
        /// </summary>
        public static readonly string[] MsiComponentGuids = {
            "{C1F0B1E4-6A2D-4E6B-9B0D-2A6E5C3F7A11}",
            "{D2E1C2F5-7B3E-4F7C-8C1E-3B7F6D4A8B22}",
            "{E3F2D3A6-8C4F-4A8D-9D2F-4C8A7E5B9C33}",
            "{65B4E7DB-7371-4772-8FCA-AB8A236AD922}",
            "{6E847C68-52DA-4A5F-91A4-BA85047C1D50}"
        };

        public const string LegacyMsiFileComponentGuid = "{65B4E7DB-7371-4772-8FCA-AB8A236AD922}";
        public const string LegacyMsiFolderComponentGuid = "{6E847C68-52DA-4A5F-91A4-BA85047C1D50}";

        public const string ComClsId = "{A94ECF12-8DA4-4A1D-9034-6D6F84E8293E}";
        public const string ComAppId = "{BC4A8D45-25CD-4FA6-865E-0C18D16F7543}";
        public const string ComProgId = "UlaaUpdateAssistant.UpdaterCom";

        public const string VersionJsonFile = "version.json";
        public const string WindowsUpdaterConfigJson = "WindowsUpdaterConfig.json";

        /// <summary>
        /// The same string is written as the AppID LocalService value during COM registration, so
        /// it has to match the installed service's name.
        /// </summary>
        public const string UlaaUpdaterServiceName = "Ulaa Update Assistant Service";

        public const string SystemLevelTaskName = "Ulaa Updater System Level";
        public const string UserLevelTaskName = "Ulaa Updater User Level";
        public const string UpdaterV1TaskName = "UlaaUpdater";

        /// <summary>
        /// ElevateAdminPrivilege joins InstallArgs and SystemLevelArgs with one space, giving
        /// "--install --system-level" for the elevated relaunch.
        /// </summary>
        public const string SystemLevelArgs = "--system-level";
        public const string UserLevelArgs = "--user-level";
        public const string BackgroundArgs = "--background";
        public const string OfflineArgs = "--offline";
        public const string OnlineArgs = "--online";
        public const string SilentArgs = "--silent";

        public const string InstallArgs = "--install";
        public const string MsiInstallArgs = "--msi-install";
        public const string RestartArgs = "--restart";
        public const string UninstallArgs = "--uninstall";
        public const string ForceUninstallArgs = "--force-uninstall";
        public const string UpgradeArgs = "--upgrade";
        public const string MsiUninstallArgs = "--msi-uninstall";
        public const string StopInstancesArgs = "--stop-instances";
        public const string MsiRollbackArgs = "--msi-rollback";
        public const string MsiProductCodeArgPrefix = "--msi-product-code=";

        public const string MsiUpgradeCode = "{AB4CFF37-DBE3-4754-8D26-88986FDAA026}";
        public const string MsiProductDisplayName = "Ulaa Update Assistant";
        public const string MsiManufacturer = "Evdeza";

        /*For EXE installer operation*/
        public const string UserLevelArpKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\UlaaUpdateAssistant";
        public const string PolicyPath = @"SOFTWARE\Policies\Evdeza\Ulaa\UpdateAssistant";
        public const string DisableAutoUpdateKeyName = "DisableAutoUpdate";


        /// <summary>
        /// GetAccessPermission combines this with ReadAccess: 0x00020000 | 0x0001 = 0x00020001 for
        /// Everyone and Authenticated Users. FullControl goes to SYSTEM.
        /// </summary>
        public const int ExecuteAccess = 0x00020000;
        public const int ReadAccess = 0x0001;
        public const int FullControl = 0x001F0003;


        /* For COM Registration */
        public const int ComRightsExecute = 0x00000001; // Execute
        public const int ComRightsExecuteLocal = 0x00000002; // ExecuteLocal
        public const int ComRightsActivateLocal = 0x00000008; // ActivateLocal
        /// <summary>
        /// This equals ComRightsExecute | ComRightsExecuteLocal | ComRightsActivateLocal, that is
        /// 0x1 | 0x2 | 0x8 = 0xB. Because it is written as a literal, changing any of those three
        /// flags does not change it.
        /// </summary>
        public const int ComLocalLaunchAndActivate = 0x0000000B; // LocalLaunch, LocalActivation

        /*For logging*/
        public const string UlaaRegistryRootPath = @"Software\Evdeza\Ulaa";
        /// <summary>
        /// These paths carry no hive prefix, so the hive is chosen wherever they are opened.
        /// </summary>
        public const string UpdateAssistantRegistryPath = @"Software\Evdeza\Ulaa\UpdateAssistant";
        public const string UlaaBrowserRegistryPath = @"Software\Evdeza\Ulaa\UlaaBrowser";

        /* Embedded resources */
        public const string UlaaMiniInstallerEmbedResource = "UlaaUpdateAssistant.data.Ulaa-Browser-Mini-Installer.exe";
        public const string UlaaSystemTrayIconEmbedResource = "UlaaUpdateAssistant.assets.updatedIcon.ico";

        /* Version json file */
        public const string VersionJsonEmbedResource = "UlaaUpdateAssistant.data.version.json";

        //executables
        public const string SetupExe = "setup.exe";
        public const string UlaaExe = "ulaa.exe";
        public const string OldUlaaExe = "old_ulaa.exe";
        public const string NewUlaaExe = "new_ulaa.exe";
        public const string ChromeProxyExe = "chrome_proxy.exe";
        public const string OldChromeProxyExe = "old_chrome_proxy.exe";
        public const string NewChromeProxyExe = "new_chrome_proxy.exe";

        //SetupMetricsDirName
        public const string SetupMetricsDirName = "SetupMetrics";

        //files
        public const string WebViewDll = "webview.dll";
        public const string WebView2LoaderDll = "WebView2Loader.dll";

        /* links */
        public const string UlaaLinkUS = "https://browser-updates.example";
        public const string UlaaLinkEU = "https://eu.browser-updates.example";
        public const string UlaaLinkIN = "https://in.browser-updates.example";
        public const string UlaaLinkCA = "https://ca.browser-updates.example";
        public const string UlaaLinkSA = "https://sa.browser-updates.example";
        public const string UlaaLinkAE = "https://ae.browser-updates.example";
        public const string UlaaLinkAU = "https://au.browser-updates.example";
        public const string UlaaManifestPath = "/release/win/release-manifest.json";
        public const string UpdateAssistantManifestPath = "/release/win/updaterv2-release-manifest.json";
        /// <summary>
        /// The full US manifest links repeat UlaaLinkUS followed by the two manifest paths above.
        /// If the base or a path changes, these must change too.
        /// </summary>
        public const string UlaaManifestLinkUS = "https://browser-updates.example/release/win/release-manifest.json";
        public const string UpdateAssistantManifestLinkUS = "https://browser-updates.example/release/win/updaterv2-release-manifest.json";
        /// <summary>
        /// Comparison ignores case, so "de" and "DE" both match. The set holds 27 codes.
        /// </summary>
        public static readonly HashSet<string> EUCountryCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR",
            "DE", "GR", "HU", "IE", "IT", "LV", "LT", "LU", "MT", "NL",
            "PL", "PT", "RO", "SK", "SI", "ES", "SE"
        };

        /// <summary>
        /// Keys compare case-insensitively, so "in" finds "IN". There is no US key; the US base
        /// exists only as UlaaLinkUS. The values repeat the regional link constants above, so both
        /// must be changed together.
        /// </summary>
        public static readonly Dictionary<string, string> TerritoryBaseUrlMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "EU", "https://eu.browser-updates.example" },
            { "IN", "https://in.browser-updates.example" },
            { "CA", "https://ca.browser-updates.example" },
            { "SA", "https://sa.browser-updates.example" },
            { "AE", "https://ae.browser-updates.example" },
            { "AU", "https://au.browser-updates.example" }
        };

        /// <summary>
        /// These relative parts are combined below with the Program Files or local app data folder,
        /// so they must be declared before the fields that use them.
        /// </summary>
        public static string UlaaBaseDir = Path.Combine("Evdeza", "Ulaa", "Application");
        public static string UlaaBaseUserDir = Path.Combine("Evdeza", "Ulaa", "User Data");

        //DLL paths
        public static string WebViewDllRelativePath = Path.Combine("UlaaUpdateAssistant", "webview.dll");
        public static string WebView2LoaderDllRelativePath = Path.Combine("UlaaUpdateAssistant", "WebView2Loader.dll");

        /// <summary>
        /// Static initializers run once, in textual order, the first time a non-const static member
        /// is used; const values are inlined and do not trigger them. These two calls therefore
        /// read the session and profile at that moment, and this process never sees a later logon
        /// change.
        /// </summary>
        public static string CurrentUserRoamingDir = GetCurrentUserRoamingDir();
        /// <summary>
        /// The fields below read CurrentUserLocalAppDataDir while initializing. Moving any of them
        /// above this line would pass null to Path.Combine, which throws and makes the whole type
        /// fail to initialize.
        /// </summary>
        public static string CurrentUserLocalAppDataDir = GetLoggedInUserLocalAppData();

        // Temp dir paths
        public static string LegacyTempUpdateAssistantDirPath = Path.Combine(CurrentUserLocalAppDataDir, @"Temp", "UlaaUpdateAssistant");
        public static string LegacyTempBrowserDownloadDirPath = Path.Combine(CurrentUserLocalAppDataDir, @"Temp", "ulaa_temp");

        //user level dir paths
        public static string UserLevelUlaaInstallationDir = Path.Combine(Constants.CurrentUserLocalAppDataDir, UlaaBaseDir);
        /// <summary>
        /// The updater folder name is appended to the user-level install folder, which is itself
        /// local app data plus UlaaBaseDir.
        /// </summary>
        public static string UserLevelUpdaterDirPath = Path.Combine(UserLevelUlaaInstallationDir, "UlaaUpdateAssistant");
        public static string UserLevelInstallerPath = Path.Combine(UserLevelUpdaterDirPath, "UlaaUpdateAssistant.exe");

        //system level dir paths
        public static string SystemLevelUlaaInstallationDir = Path.Combine(GetProgramFilesDir(), UlaaBaseDir);
        public static string SystemLevelUpdaterDirPath = Path.Combine(SystemLevelUlaaInstallationDir, "UlaaUpdateAssistant");
        public static string SystemLevelInstallerPath = Path.Combine(SystemLevelUpdaterDirPath, "UlaaUpdateAssistant.exe");

        //executable paths
        public static string SystemLevelUlaaExePath = Path.Combine(SystemLevelUlaaInstallationDir, "ulaa.exe");
        /// <summary>
        /// UlaaExePath below resolves to the same path as SystemLevelUlaaExePath. The old_, new_
        /// and chrome_proxy paths are built only under the system-level folder.
        /// </summary>
        public static string UserLevelUlaaExePath = Path.Combine(UserLevelUlaaInstallationDir, "ulaa.exe");
        public static string OldUlaaExePath = Path.Combine(SystemLevelUlaaInstallationDir, "old_ulaa.exe");
        public static string OldChromeProxyExePath = Path.Combine(SystemLevelUlaaInstallationDir, "old_chrome_proxy.exe");
        public static string UlaaExePath = Path.Combine(SystemLevelUlaaInstallationDir, "ulaa.exe");
        public static string ChromeProxyExePath = Path.Combine(SystemLevelUlaaInstallationDir, "chrome_proxy.exe");
        public static string NewUlaaExePath = Path.Combine(SystemLevelUlaaInstallationDir, "new_ulaa.exe");
        public static string NewChromeProxyExePath = Path.Combine(SystemLevelUlaaInstallationDir, "new_chrome_proxy.exe");

        //staging paths
        public static string SystemLevelStagingDirPath = Path.Combine(SystemLevelUpdaterDirPath, "staging");
        /// <summary>
        /// The staging folders sit inside each level's updater folder, so they move whenever those
        /// folders do.
        /// </summary>
        public static string SystemLevelUpdaterStagingDirPath = Path.Combine(SystemLevelUpdaterDirPath, "staging_updater");
        public static string UserLevelStagingDirPath = Path.Combine(Constants.UserLevelUpdaterDirPath, "staging");
        public static string UserLevelUpdaterStagingDirPath = Path.Combine(Constants.UserLevelUpdaterDirPath, "staging_updater");
        public const bool RequireManifestHash = false;
        public const string ExpectedSignerSubject = "Evdeza";

        /// <summary>
        /// Uses the same lookup as local app data, with AppData\Roaming as the profile-relative
        /// fallback.
        /// </summary>
        private static string GetCurrentUserRoamingDir()
        {
            return ResolveConsoleUserFolder(
                KnownFolderHelper.RoamingAppData,
                Environment.SpecialFolder.ApplicationData,
                Path.Combine("AppData", "Roaming"));
        }

        /// <summary>
        /// Finds the folder in up to three steps. A non-SYSTEM process gets its own folder
        /// directly. As SYSTEM, it first asks for the known folder under the console user's token
        /// and accepts the result only if that directory exists. Failing that, it maps the console
        /// user name to a SID, reads that user's profile directory and appends profileRelativePath,
        /// for example profile plus AppData\Local.
        /// </summary>
        private static string ResolveConsoleUserFolder(Guid knownFolder, Environment.SpecialFolder specialFolder, string profileRelativePath)
        {
            try
            {
                if (!UserImpersonation.IsRunningAsSystem())
                {
                    return Environment.GetFolderPath(specialFolder);
                }

                string consoleUserFolder = KnownFolderHelper.GetConsoleUserFolder(knownFolder);
                if (!string.IsNullOrEmpty(consoleUserFolder) && Directory.Exists(consoleUserFolder))
                {
                    return consoleUserFolder;
                }

                string loggedInUser = LoggedInUserHelper.GetLoggedInUserName();
                // GetLoggedInUserName returns "SYSTEM" when it cannot read a name, so that value
                // means there is no console user and the profile lookup is skipped.
                if (!string.Equals(loggedInUser, "SYSTEM", StringComparison.OrdinalIgnoreCase))
                {
                    string profileDirectory = KnownFolderHelper.GetProfileDirectoryFromSid(Utils.GetUserSidFromUsername(loggedInUser));
                    if (!string.IsNullOrEmpty(profileDirectory))
                    {
                        string fallback = Path.Combine(profileDirectory, profileRelativePath);
                        // The fallback is used only if it exists on disk. A profile that lacks
                        // this folder drops through to the process's own folder.
                        if (Directory.Exists(fallback))
                        {
                            return fallback;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log($"Error resolving console user folder: {ex.Message}");
            }

            // Every failure path reaches this line, including after an exception. For a SYSTEM
            // process it returns SYSTEM's own profile folder, not the user's.
            return Environment.GetFolderPath(specialFolder);
        }
        /// <summary>
        /// A 64-bit process gets the native Program Files folder, while a 32-bit process gets the
        /// x86 one.
        /// </summary>
        public static string GetProgramFilesDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        // Resolves to the logged-in user's %LOCALAPPDATA% when running as SYSTEM; falls back to Environment.SpecialFolder.LocalApplicationData when impersonation isn't possible (non-SYSTEM, or no active session / no console user).
        private static string GetLoggedInUserLocalAppData()
        {
            return ResolveConsoleUserFolder(
                KnownFolderHelper.LocalAppData,
                Environment.SpecialFolder.LocalApplicationData,
                Path.Combine("AppData", "Local"));
        }


    }
}
