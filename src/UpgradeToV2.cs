/*
 * Moves the install to the V2 update assistant, either through a window that prompts the user or
 * headless through RunInBackground. Constructor arguments go into static fields that
 * UpgradeUlaaUpdateAssistant reads on a pool thread. That method resolves the install directory,
 * fetches the latest release when online, removes the old assistant and its scheduled task, copies
 * the running executable in as the new one, records its version, installs Ulaa and starts the
 * assistant. System-level runs without admin rights relaunch the executable elevated with
 * --install --upgrade and end the current process. Results reach the window through Invoke, and
 * the Done, Cancel, Close and No buttons all end the process.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace UlaaUpdateAssistant;

public partial class UpgradeToV2 : Form
{
    /// <summary>
    /// Static, so values set by the constructor are shared by every instance; the upgrade task
    /// reads them from a pool thread after the constructor returns. The three string fields start
    /// null and are filled by UpgradeUlaaUpdateAssistant.
    /// </summary>
    private static bool isSystemLevel;
    private static bool isBackground;
    private static bool isOffline;
    private static bool isUpgrade;
    private static string? ulaaInstallationDir;
    private static string? ulaaLatestExeUrl;
    private static string? ulaaLatestVersion;

    // Constructor for designer
    public UpgradeToV2()
    {

    }
    /// <summary>
    /// With background true no controls are created, so only RunInBackground may be used on that
    /// instance; every method that touches controls needs the window path.
    /// </summary>
    public UpgradeToV2(bool systemLevel, bool offline, bool upgrade, bool background)
    {
        isSystemLevel = systemLevel;
        isOffline = offline;
        isUpgrade = upgrade;
        isBackground = background;

        if (!background)
        {
            InitializeComponent();
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Any close of the window, including the title-bar close button, ends the whole
            // process with exit code 0.
            this.FormClosing += UpgradeNo_Click; // Close the prompt win + existing Updater win

            // In upgrade mode the Yes/No prompt is covered at once and the upgrade starts without
            // a click.
            if (isUpgrade)
            {
                ShowUpgradingPage();
                Task.Run(() => UpgradeUlaaUpdateAssistant());
            }
            
            // Runs after the upgrade branch as well; for a user-level install the admin note and
            // its link are hidden, since elevation is only attempted for system-level runs, and
            // the heading names the current user.
            if (!isSystemLevel)
            {
                upgradeSupportPanel.Visible = false;
                upgradeDesc2.Visible = false;
                ulaaSupportLink.Visible = false;
                upgradeDesc1.Text = "Ulaa is already installed for current user.";
            }
        }
    }

    /// <summary>
    /// async void, so callers cannot await it. Failures inside UpgradeUlaaUpdateAssistant are
    /// caught there and, when isBackground is true, only logged.
    /// </summary>
    public async void RunInBackground()
    {

        if (isSystemLevel && !AdminPrivilegeManager.IsRunningAsAdmin())
        {
            // Relaunch with admin privileges
            try
            {
                // UseShellExecute with the runas verb makes Windows show the elevation prompt; if
                // the prompt is declined, Process.Start throws and the catch below logs and
                // returns without upgrading.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = "--install --upgrade",
                    Verb = "runas", // Triggers admin prompt
                    UseShellExecute = true, // Required for elevation
                    WindowStyle = ProcessWindowStyle.Normal
                });
            }
            catch (Exception ex)
            {
                Program.Log($"Elevation failed: {ex.Message}");
                return;
            }
            // Ends this unelevated process so that only the elevated copy performs the upgrade.
            Environment.Exit(0); // the elevated copy performs the upgrade
        }

        // Perform installation tasks
        await Task.Run(() => UpgradeUlaaUpdateAssistant());
    }

    private void UpgradeYes_Click(object sender, EventArgs e)
    {
        // Shown before the elevation check, so the progress page is visible while the elevation
        // prompt is up; if elevation fails, it stays shown with Cancel as the way out.
        ShowUpgradingPage();

        if (isSystemLevel && !AdminPrivilegeManager.IsRunningAsAdmin())
        {
            // Relaunch with admin privileges
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = "--install --upgrade",
                    Verb = "runas", // Triggers admin prompt
                    UseShellExecute = true, // Required for elevation
                    WindowStyle = ProcessWindowStyle.Normal
                });
            }
            catch (Exception ex)
            {
                Program.Log($"Elevation failed: {ex.Message}");
                return;
            }
            // Close raises FormClosing, whose handler calls Environment.Exit(0), so the process
            // ends here and the elevated copy continues alone.
            this.Close();
            Application.Exit();
            return;
        }

        // Perform installation tasks
        Task.Run(() => UpgradeUlaaUpdateAssistant());
    }

    /// <summary>
    /// Runs on a pool thread, so every control change goes through Invoke. Any step that throws
    /// skips all later steps; the message is logged and, in window mode, shown on the error page.
    /// </summary>
    private async Task UpgradeUlaaUpdateAssistant()
    {
        try
        {
            // Picks the machine-wide or per-user install directory; the cleanup and copy helpers
            // throw if this is still null.
            ulaaInstallationDir = isSystemLevel ? Constants.SystemLevelUlaaInstallationDir : Constants.UserLevelUlaaInstallationDir;

            try
            {
                // Offline runs skip the release lookup and leave the URL and version null; the
                // offline installer below is called without them.
                if (!isOffline)
                {
                    Program.Log("Online upgrade.");
                    var ulaaLatestRelease = await UpdateInfoProvider.GetUlaaLatestRelease();
                    // A null release and an empty URL or version both end up as the same offline
                    // message.
                    if (ulaaLatestRelease == null)
                    {
                        throw new Exception("You're offline. Please check your internet connection");
                    }
                    ulaaLatestExeUrl = ulaaLatestRelease.Url;
                    ulaaLatestVersion = ulaaLatestRelease.Version;

                    if (string.IsNullOrEmpty(ulaaLatestExeUrl) || string.IsNullOrEmpty(ulaaLatestVersion))
                    {
                        throw new Exception("You're offline. Please check your internet connection");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs here and rethrows a new exception carrying only the message; the outer
                // catch logs it again and shows it, so the message text is all that survives.
                Program.Log(ex.Message ?? "");
                throw new Exception(ex.Message ?? "");
            }

            // Order matters: the old folder is deleted before AddNewUpdateAssistant recreates it
            // and copies in the new executable, and the old scheduled task is removed before setup
            // starts the new assistant.
            CleanUpOldUpdateAssistant();
            TaskScheduler.RemoveScheduledTaskIfExists("UlaaUpdater");
            AddNewUpdateAssistant();
            Utils.AddRegistryEntry("Version", Utils.GetCurrentUpdaterVersion().ToString(3), "Software\\Evdeza\\Ulaa\\UpdateAssistant", isSystemLevel);

            if (isOffline)
            {
                await UlaaUpdateAssistant.HandleOfflineInstallation(isSystemLevel);
            }
            else
            {
                // Both values were checked to be non-empty above whenever this online path is
                // reached.
                await UlaaUpdateAssistant.HandleOnlineInstallation(ulaaLatestExeUrl, ulaaLatestVersion, isSystemLevel);
            }
            UlaaUpdateAssistant.SetupAndStartUpdateAssistant(isSystemLevel);
            Program.Log("New Ulaa Update Assistant started running...");
            if (!isBackground)
            {
                // Invoke blocks this pool thread until the UI thread has applied the change; the
                // marquee becomes a full blocks bar and Done replaces Cancel.
                this.Invoke((Action)(() =>
                {
                    upgradingProgressBar.Style = ProgressBarStyle.Blocks;
                    upgradingProgressBar.Value = 100;
                    upgradingDesc2.Visible = false;
                    upgradingDesc1.Text = "Upgrade Successful!";
                    upgradingCancelBtn.Visible = false;
                    upgradingDoneBtn.Visible = true;
                }));
            }
            else
            {
                // With no window to report to, a successful background run ends the process with
                // code 0, while a failed one only logs.
                Environment.Exit(0);
            }
        }
        catch (Exception ex)
        {
            Program.Log($"Error: {ex.Message}");
            if (!isBackground)
            {
                this.Invoke((Action)(() =>
                {
                    // Hides the progress parts but keeps the overlay, logo and title, so the error
                    // overlay, placed lower, appears under the title.
                    HideUpgradingPage();
                    ShowErrorPage();
                    errorMsg.Text = ex.Message;
                    // ShowErrorPage made the support link visible; it is hidden again so only the
                    // exception message is shown.
                    errorUlaaSupportLink.Visible = false;
                }));
            }
        }
    }

    /// <summary>
    /// Every failure, including a null directory, is rethrown as a plain exception with the same
    /// message for the caller to report.
    /// </summary>
    private void CleanUpOldUpdateAssistant()
    {
        try
        {
            if (ulaaInstallationDir == null)
            {
                throw new Exception("Error: Unable to get Ulaa Installation directory");
            }

            // Processes are stopped before the folder is removed because running executables keep
            // their files locked; the current process is excluded so an upgrade launched from that
            // folder does not kill itself.
            string updateAssistantPath = Path.Combine(ulaaInstallationDir, "UlaaUpdateAssistant");

            // Stop all running processes of UpdateAssistant
            ProcessHelper.KillAllProcessesWithPathExceptCurrent(Path.Combine(updateAssistantPath, "UlaaUpdateAssistant.exe"));
            // Delete old UpdateAssistant's files and folders
            Utils.RemoveDirectory(updateAssistantPath);

            // Remove Msix updater for old users (if exist)
            Utils.RemoveDirectory(Path.Combine(Constants.CurrentUserRoamingDir, "UlaaUpdateAssistant.exe"));
            Utils.RemoveFile(Path.Combine(Constants.CurrentUserLocalAppDataDir, "Temp", "UlaaUpdateAssistant.exe"));
            Utils.RemoveFile(Path.Combine(Constants.CurrentUserLocalAppDataDir, "Temp", "webview.dll"));
            Utils.RemoveFile(Path.Combine(Constants.CurrentUserLocalAppDataDir, "Temp", "WebView2Loader.dll"));

            Program.Log($"Old Update Assistant stopped and removed successfully");
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Copies the running executable, not a downloaded file, into the assistant folder, so the new
    /// assistant is this same binary; failures are rethrown with their message only.
    /// </summary>
    private void AddNewUpdateAssistant()
    {
        try
        {
            if (ulaaInstallationDir == null)
            {
                throw new Exception("Error: Unable to get Ulaa Installation directory");
            }
            // Create a new UpdateAssistant Folder
            string ulaaUpdateAssistantDir = Path.Combine(ulaaInstallationDir, "UlaaUpdateAssistant");

            // CreateDirectory also succeeds when the folder already exists.
            Directory.CreateDirectory(ulaaUpdateAssistantDir);

            var sourceFilePath = Application.ExecutablePath;
            var targetFilePath = Path.Combine(ulaaUpdateAssistantDir, "UlaaUpdateAssistant.exe");
            Utils.CopyFile(sourceFilePath, targetFilePath);
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Returns the first subfolder of the install directory whose name matches the pattern, in the
    /// order the file system lists them. Returns null when none matches, or when the directory is
    /// null or unreadable, with the error logged.
    /// </summary>
    private string? GetInstalledChromiumVersion()
    {
        // The pattern needs three digits, then one, then four, then two or three: 120.0.6099.71
        // matches, while 99.0.4844.51 fails on its two-digit first part.
        string pattern = @"^\d{3}\.\d\.\d{4}\.\d{2,3}$";

        try
        {
            if (ulaaInstallationDir == null)
            {
                throw new Exception("Error: Unable to get Ulaa Installation directory");
            }

            var foldersPath = Directory.GetDirectories(ulaaInstallationDir, "*"); // Get all folders from ulaa Installation folder
            foreach (var folder in foldersPath)
            {
                string folderName = Path.GetFileName(folder);
                if (Regex.IsMatch(folderName, pattern))
                {
                    return folderName;
                }
            }
        }
        catch (Exception ex)
        {
            Program.Log("Error: " + ex.Message); 
        }

        return null;
    }

    /// <summary>
    /// The overlay spans the whole client area over the prompt, hiding Yes and No; each child is
    /// switched on separately because all of them start hidden.
    /// </summary>
    private void ShowUpgradingPage()
    {
        upgradingOverlay.Visible = true;
        upgradingUlaaLogo.Visible = true;
        upgradingTitle.Visible = true;
        upgradingDesc1.Visible = true;
        upgradingDesc2.Visible = true;
        upgradingProgressBar.Visible = true;
        upgradingCancelBtn.Visible = true;
        upgradingDoneBtn.Visible = false;
    }

    /// <summary>
    /// Leaves the overlay, logo and title visible as a backdrop for the error overlay.
    /// </summary>
    private void HideUpgradingPage()
    {
        upgradingDesc1.Visible = false;
        upgradingDesc2.Visible = false;
        upgradingProgressBar.Visible = false;
        upgradingCancelBtn.Visible = false;
        upgradingDoneBtn.Visible = false;
    }

    /// <summary>
    /// Every error control starts hidden, so each one is switched on individually.
    /// </summary>
    private void ShowErrorPage()
    {
        upgradingOverlay.Visible = true;
        upgradingErrorOverlay.Visible = true;
        errorMsgPanel.Visible = true;
        errorMsg.Visible = true;
        errorUlaaSupportLink.Visible = true;
        warningImg.Visible = true;
        errorCloseBtn.Visible = true;
    }

    /// <summary>
    /// Also attached to FormClosing, so it runs for any close of the window.
    /// </summary>
    private void UpgradeNo_Click(object sender, EventArgs e)
    {
        Environment.Exit(0);
    }

    private void ErrorCloseBtn_Click(object sender, EventArgs e) // exit error message inside form
    {
        Environment.Exit(0);
    }

    /// <summary>
    /// Cancel ends the process with exit code 1, the only nonzero code here, and this also stops an
    /// upgrade task that is still running.
    /// </summary>
    private void UpgradingCloseBtn_Click(object sender, EventArgs e)
    {
        Environment.Exit(1);
    }

    private void UpgradingDoneBtn_Click(object sender, EventArgs e)
    {
        Environment.Exit(0);
    }

    /// <summary>
    /// Shared by the prompt's and the error page's support links; a failure to launch the browser
    /// is shown to the user rather than logged.
    /// </summary>
    private void ErrorUlaaSupportLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        try
        {
            string? url = "https://ulaa.example/support";
            // Open the URL in the default browser
            if (!string.IsNullOrEmpty(url))
            {
                // UseShellExecute lets the shell open the address in the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Unable to open link. {ex.Message}");
        }
    }
}
