/*
 * Installs or updates the browser and decides whether an install is due. HandleUlaaInstallation
 * checks rights and, for a machine-wide install, first removes the logged-in user's copy. It then
 * takes the offline path (staged bundled installer) or the online path (download into a staging
 * dir). Both paths end in SilentInstallation and ExecuteMiniInstaller, which verify and run the
 * mini installer and then copy this executable into the install directory. The Check* methods
 * compare the registry version with the bundled or fetched version and return true when an install
 * should run; all of it reads and writes the class's shared static state.
 */
using System.Security.Principal;
using System.IO.Compression;
using System.IO.Pipes;

namespace UlaaUpdateAssistant;

public partial class UlaaUpdateAssistant : Form
{
	/// <summary>
	/// Every failure is rethrown as a plain Exception carrying only the message text, so callers
	/// lose the original type and stack; the retry logic in HandleInstallation classifies failures
	/// by that text alone.
	/// </summary>
	public static async Task HandleUlaaInstallation(bool offline)
	{
		try
		{
			// Checked before anything changes, so a non-elevated machine-wide run fails without
			// removing the per-user install below.
			if (isSystemLevel && !AdminPrivilegeManager.IsRunningAsAdmin())
			{
				throw new Exception("A system-level install requires administrator rights. Deploy the MSI from an elevated context (SCCM/Intune system context, or an elevated command prompt), or pass INSTALL_LEVEL=\"--user-level\" for a per-user install.");
			}

			// Runs before the install so that, at system level, the logged-in user's copy and its
			// registry versions are cleared first; at user level the call does nothing.
			await RemoveUserLevelUlaaIfExists(isSystemLevel);
			SetUlaaInstallationStatus();

			if (offline)
			{
				await HandleOfflineInstallation(isSystemLevel);
			}
			else
			{
				// Online mode needs the URL and version stored by FetchLatestVersionsAsync; the
				// URL field starts null, so reaching this path without a prior fetch fails here.
				if (string.IsNullOrEmpty(ulaaLatestExeUrl) || string.IsNullOrEmpty(ulaaLatestVersion))
				{
					throw new Exception("Error: Unable to fetch the latest Ulaa version or exe URL.");
				}
				await HandleOnlineInstallation(ulaaLatestExeUrl, ulaaLatestVersion, isSystemLevel);
			}

			// Both logs read what is now in the registry and on disk, so they run only after the
			// chosen path returned without throwing.
			LogInstalledUlaaVersion();
			await LogChromiumVersion();
		}
		catch (Exception ex)
		{
			throw new Exception(ex.Message);
		}
	}

	/// <summary>
	/// The tray item is only touched in background mode; it stays null until SetTrayIcon has passed
	/// its await, hence the null check.
	/// </summary>
	private static void SetUlaaInstallationStatus()
	{
		if (ulaaInfoItem != null && isBackground)
		{
			ulaaInfoItem.Text = "Updating Ulaa...";
			ulaaInfoItem.Image = null;
		}
	}

	/// <summary>
	/// Overwrites the shared isSystemLevel, so later helpers and the version logs use the level
	/// passed here.
	/// </summary>
	public static async Task HandleOfflineInstallation(bool systemLevel)
	{
		isSystemLevel = systemLevel;
		Utils.WriteOrUpdateInstallationStatus("installing");
		Program.EnsureOfflineResourcesStaged(isSystemLevel);
		// Read before the install, but written to the registry only after the installer succeeds,
		// so a failed install leaves the recorded version unchanged.
		string bundledUlaaVersion = Utils.GetOfflineBundledBrowserVersion(isSystemLevel);
		string offlineInstallerPath = Path.Combine(Utils.GetOfflineStagingDir(isSystemLevel), "OfflineMiniInstaller.exe");

		try
		{
			// No expected hash is passed, so ExecuteMiniInstaller skips the hash check for the
			// bundled installer and relies on the signature check.
			await SilentInstallation(offlineInstallerPath, isSystemLevel);
		}
		finally
		{
			// Runs even when the installer throws, so staged offline artifacts are cleaned up on
			// success and failure alike.
			Utils.CleanupOfflineStagingArtifacts(isSystemLevel);
		}

		Utils.AddRegistryEntry("Version", bundledUlaaVersion, "Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel);
		Program.Log($"Version entry {bundledUlaaVersion} added to the {(isSystemLevel ? "Local machine" : "Current User")} Ulaa browser registry");
	}

	/// <summary>
	/// Failures get an "Error: " prefix; combined with ExecuteMiniInstaller's "Exception: " prefix,
	/// an installer failure message X reaches HandleUlaaInstallation as "Error: Exception: X".
	/// </summary>
	public static async Task HandleOnlineInstallation(string ulaaLatestExeUrl, string ulaaLatestVersion, bool systemLevel)
	{
		isSystemLevel = systemLevel;
		string tempDir = Utils.GetOfflineStagingDir(systemLevel);
		string installerFileLocation = Path.Combine(tempDir, "UlaaMiniInstaller.exe");
		// Space is checked in both the staging dir and the install dir; while no install dir has
		// been chosen yet, the level's default directory is checked instead.
		Utils.EnsureFreeDiskSpace(new[] { tempDir, ulaaInstallationDir ?? (systemLevel ? Constants.SystemLevelUlaaInstallationDir : Constants.UserLevelUlaaInstallationDir) });

		try
		{
			// The per-user staging dir is deleted and recreated so no file from an earlier run
			// sits beside the new download; the machine-wide dir goes through
			// CreateSecureSystemDirectory instead.
			if (systemLevel)
			{
				Utils.CreateSecureSystemDirectory(tempDir);
			}
			else
			{
				if (Directory.Exists(tempDir))
				{
					Utils.RemoveDirectory(tempDir);
				}
				Directory.CreateDirectory(tempDir);
			}

			if (!isInstalled && !isBackground && statusTitle != null)
			{
				statusTitle.Text = "Downloading Ulaa...";
			}

			// The status moves from downloading to installing around the download, so the recorded
			// status shows which phase was reached when a failure occurs.
			Utils.WriteOrUpdateInstallationStatus("downloading");
			await UpdateInfoProvider.DownloadFile(ulaaLatestExeUrl, installerFileLocation);
			Utils.WriteOrUpdateInstallationStatus("installing");
			await SilentInstallation(installerFileLocation, isSystemLevel, ulaaLatestSha256);

			if (string.IsNullOrEmpty(ulaaLatestVersion))
			{
				throw new Exception("Error: Unable to fetch the latest Ulaa version.");
			}

			Utils.AddRegistryEntry("Version", ulaaLatestVersion, "Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel);
			Program.Log($"Version entry {ulaaLatestVersion} added to the {(isSystemLevel ? "Local machine" : "Current User")} Ulaa browser registry");
		}
		catch (Exception ex)
		{
			throw new Exception("Error: " + ex.Message);
		}
		finally
		{
			// The downloaded installer is always deleted, but the staging dir is only removed when
			// nothing else is left in it.
			Utils.RemoveFile(installerFileLocation);
			Utils.RemoveDirectoryIfEmpty(tempDir);
		}
	}

	private static void LogInstalledUlaaVersion()
	{
		Program.Log($"Installed Ulaa Version from Registry: {Utils.GetInstalledVersion("Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel)}");
	}

	/// <summary>
	/// "unknown" means the exe's product version could not be read; the mapping to a browser
	/// version is only looked up in background mode.
	/// </summary>
	private static async Task LogChromiumVersion()
	{
		string chromiumVersion = Utils.GetProductVersion(isSystemLevel ? Constants.SystemLevelUlaaExePath : Constants.UserLevelUlaaExePath);
		Program.Log("Currently installed Chromium version from exe properties: " + chromiumVersion);

		if (chromiumVersion != "unknown" && isBackground)
		{
			string ulaaVersion = await UpdateInfoProvider.GetUlaaVersionFromChromiumVersion(chromiumVersion);
			if (ulaaVersion != null)
			{
				Program.Log("Currently installed Ulaa Version: " + ulaaVersion);
			}
		}
	}

	/// <summary>
	/// Sets ulaaInstallationDir to the level's default before running the installer;
	/// ExecuteMiniInstaller refuses to run while that field is null, so this order matters.
	/// </summary>
	public static async Task SilentInstallation(string installerFileLocation, bool systemLevel, string? expectedSha256 = null)
	{
		if (!isInstalled && !isBackground && statusTitle != null)
		{
			statusTitle.Text = "Installing Ulaa for " + (systemLevel ? "all users" : "current user") + "...";
		}
		ulaaInstallationDir = systemLevel ? Constants.SystemLevelUlaaInstallationDir : Constants.UserLevelUlaaInstallationDir;
		await ExecuteMiniInstaller(installerFileLocation, systemLevel, expectedSha256);
	}

	/// <summary>
	/// Verifies and runs the mini installer, then copies the running update assistant into the
	/// install directory and records the install as up to date.
	/// </summary>
	private static async Task ExecuteMiniInstaller(string installerPath, bool systemLevel, string expectedSha256)
	{
		try
		{
			if (ulaaInstallationDir == null)
			{
				throw new Exception("Error: Ulaa installation directory will not be specified");
			}

			// The update assistant lives in a subfolder of the browser install directory; the
			// running executable is copied here after a successful install.
			var updateAssistantDir = Path.Combine(ulaaInstallationDir, "UlaaUpdateAssistant");
			var installerExePath = Path.Combine(updateAssistantDir, "UlaaUpdateAssistant.exe");

			string[] arguments = systemLevel
							   ? ["--system-level"]
							   : [];

			// The mini installer works in its own directory, which is removed on every exit path.
			var installerTempDir = Path.Combine(Path.GetDirectoryName(installerPath) ?? Utils.GetOfflineStagingDir(systemLevel), "installer_temp");
			// Space is checked again here because the offline path reaches this helper without the
			// earlier check done by the online path.
			Utils.EnsureFreeDiskSpace(new[] { installerTempDir, ulaaInstallationDir });
			if (systemLevel)
			{
				Utils.CreateSecureSystemDirectory(installerTempDir);
			}

			try
			{
				// Hold the installer open exclusively so it cannot be replaced between verification and launch.
				using (var pinnedInstaller = Utils.OpenForExclusiveExecute(installerPath))
				{
					// A null hash (offline path) skips the hash check; the signature is checked in
					// every case while the file is still held open.
					if (expectedSha256 != null)
					{
						Utils.VerifyFileHashOrThrow(pinnedInstaller, expectedSha256);
					}
					Utils.VerifyInstallerSignatureOrThrow(installerPath);

					try
					{
						// Runs on a worker thread so the UI thread is not blocked. Exit code 4
						// outside an MSI-driven run matches neither catch filter and propagates
						// without diagnostics being preserved; the finally block deletes the temp
						// dir either way.
						await Task.Run(() => Utils.RunExecutable(
							installerPath,
							arguments,
							systemLevel,
							workingDirectory: installerTempDir,
							describeExitCode: Utils.DescribeInstallerExitCode));
					}
					catch (ProcessExitException mx) when (mx.ExitCode == 4 && Program.IsMsiDrivenInstall)
					{
						// HIGHER_VERSION_EXISTS during an MSI-driven install: keep the installed browser and go on.
						Program.Log("Mini installer reported HIGHER_VERSION_EXISTS; keeping the installed browser. " + mx.Message);
					}
					catch (ProcessExitException mx) when (mx.ExitCode != 4)
					{
						// Keep the installer's working files for diagnostics.
						Utils.PreserveInstallerDiagnostics(installerTempDir, updateAssistantDir);
						throw;
					}
				}
			}
			finally
			{
				// Cleanup failures are only logged so they cannot replace the installer's own
				// result.
				try { Utils.RemoveDirectory(installerTempDir); }
				catch (Exception ex) { Program.Log("Warning: could not remove installer temp dir: " + ex.Message); }
			}

			// Any successful install clears the offline flag, so the next pass of the update loop
			// fetches versions online.
			isOffline = false;
			Program.Log("Ulaa is installed successfully...");

			Directory.CreateDirectory(updateAssistantDir);
			var runningExePath = Path.GetFullPath(Application.ExecutablePath);
			var fullInstallerExePath = Path.GetFullPath(installerExePath);

			// Both paths are compared in full form and case-insensitively; the copy is skipped
			// when this process already runs from the target path.
			if (!runningExePath.Equals(fullInstallerExePath, StringComparison.OrdinalIgnoreCase))
			{
				Utils.CopyFile(runningExePath, fullInstallerExePath);
				Program.Log("Ulaa update assistant refreshed in installation directory.");
			}
			else
			{
				Program.Log("Ulaa update assistant already running from installation directory. Skipping refresh.");
			}

			if (ulaaInfoItem != null && isBackground)
			{
				ulaaInfoItem.Text = "Ulaa is Up to date";
				ulaaInfoItem.Image = Properties.Resources.checkIcon;
			}

			// Written last, so the status only reads up to date after the copy and tray update
			// have succeeded.
			Utils.WriteOrUpdateInstallationStatus("upto date");

		}
		catch (Exception ex)
		{
			throw new Exception("Exception: " + ex.Message);
		}
	}

	/// <summary>
	/// Returns true when the browser should be installed or updated. A per-user run stops if a
	/// machine-wide browser exe exists, and a UI run with a registered version but no exe asks
	/// whether to reinstall; otherwise the registry version is compared with the bundled (offline)
	/// or fetched (online) version.
	/// </summary>
	private bool CheckForUlaaUpdatesOnce()
	{
		var currentUlaaVersion = Utils.GetInstalledVersion("Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel);

		if (!isSystemLevel && CheckForSystemLevelInstallation(currentUlaaVersion)) { return false; }

		// A registry version of 0.0.0 means nothing is registered, so the missing-exe check only
		// applies when a real version is recorded.
		if (!currentUlaaVersion.Equals(new Version("0.0.0")) && installByUI)
		{
			string ulaaExePath = Path.Combine(isSystemLevel ? Constants.SystemLevelUlaaInstallationDir : Constants.UserLevelUlaaInstallationDir, "ulaa.exe");

			if (!File.Exists(ulaaExePath))
			{
				return ShowPromptForProperUninstallation(currentUlaaVersion);
			}
		}

		if (isOffline)
		{
			return HandleOfflineUpdate(currentUlaaVersion);
		}
		else
		{
			return HandleOnlineUpdate(currentUlaaVersion);
		}
	}

	/// <summary>
	/// Only the presence of the machine-wide exe decides the result; the registry version just
	/// picks the wording, falling back to the exe's product version when the registry holds 0.0.0.
	/// </summary>
	private bool CheckForSystemLevelInstallation(Version installedVersion)
	{
		var systemLevelUlaaVersion = Utils.GetInstalledVersion("Software\\Evdeza\\Ulaa\\UlaaBrowser", true);

		if (File.Exists(Constants.SystemLevelUlaaExePath))
		{
			var ulaaDescription = systemLevelUlaaVersion.ToString(3) == "0.0.0"
								? $"(build {Utils.GetProductVersion(Constants.SystemLevelUlaaExePath)})"
								: $"version {systemLevelUlaaVersion.ToString(3)}";
			string message = $"Ulaa {ulaaDescription} is already installed for all users on this device.";

			if (!isInstalled && !isBackground)
			{
				ShowErrorStatus();
				errorMsg.Text = message;
				cancelBtn.Visible = false;
			}

			Program.Log(message);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Example: installed 1.2.0 against bundled 1.3.0 returns true; equal versions report up to
	/// date; installed 1.4.0 against 1.3.0 counts as a downgrade. The bundled string must parse as
	/// a Version or the constructor throws, and "1.3" is lower than "1.3.0" because Version treats
	/// a missing build part as -1.
	/// </summary>
	private bool HandleOfflineUpdate(Version installedVersion)
	{
		Program.EnsureOfflineResourcesStaged(isSystemLevel);
		var bundledUlaaVersion = Utils.GetOfflineBundledBrowserVersion(isSystemLevel);

		if (installedVersion < new Version(bundledUlaaVersion))
		{
			Program.Log($"Installing the Ulaa of Version {bundledUlaaVersion}...");
			return true;
		}
		else if (installedVersion.Equals(new Version(bundledUlaaVersion)))
		{
			HandleOfflineUpToDate(installedVersion);
			return false;
		}
		else
		{
			HandleOfflineDowngrade(installedVersion, bundledUlaaVersion);
			return false;
		}
	}

	/// <summary>
	/// Clears isOffline although nothing was installed, so later passes fall back to the online
	/// check.
	/// </summary>
	private void HandleOfflineUpToDate(Version installedVersion)
	{
		if (!isInstalled && !isBackground)
		{
			ShowErrorStatus();
			errorMsg.Text = $"Ulaa version {installedVersion} is already installed.";
			cancelBtn.Visible = false;
		}
		Program.Log("Ulaa is up to date");
		isOffline = false;
	}

	/// <summary>
	/// In UI mode the user is told to uninstall first and the process exits with code 0; in
	/// background mode only the offline flag is cleared.
	/// </summary>
	private void HandleOfflineDowngrade(Version installedVersion, string bundledUlaaVersion)
	{
		if (!isBackground)
		{
			MessageBox.Show($"Latest Version {installedVersion} of Ulaa was already installed. If you want to downgrade the Ulaa to {bundledUlaaVersion}, Kindly Uninstall and try again.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
			SafeExit(0);
		}
		isOffline = false;
	}

	/// <summary>
	/// Same three-way comparison as offline, against the fetched latest version; a higher installed
	/// version is only logged and is not replaced.
	/// </summary>
	private bool HandleOnlineUpdate(Version installedVersion)
	{
		if (string.IsNullOrEmpty(ulaaLatestVersion))
		{
			throw new Exception("Error: Unable to fetch the latest ulaa version");
		}

		var ulaaUpdateVersion = new Version(ulaaLatestVersion);

		if (installedVersion < ulaaUpdateVersion)
		{
			Program.Log($"Installing the latest version {ulaaUpdateVersion} of ulaa...");
			return true;
		}
		else if (installedVersion.Equals(ulaaUpdateVersion))
		{
			HandleOnlineUpToDate();
			return false;
		}
		else
		{
			Program.Log($"Latest version {installedVersion} had already been installed");
			return false;
		}
	}

	private void HandleOnlineUpToDate()
	{
		if (!isInstalled && !isBackground)
		{
			ShowErrorStatus();
			errorMsg.Text = "Latest version of Ulaa is already installed.";
			cancelBtn.Visible = false;
		}
		Program.Log("Ulaa is up to date");
	}

	private static bool CheckForUpdaterUpdatesOnce()
	{
		var currentUpdaterVersion = new Version(Utils.GetCurrentUpdaterVersion().ToString(3));
		var installedUpdaterVersion = new Version(Utils.GetInstalledVersion("Software\\Evdeza\\Ulaa\\UpdateAssistant", isSystemLevel).ToString(3));
		Program.Log($"installed updater version: {installedUpdaterVersion}");

		if (isOffline)
		{
			if (installedUpdaterVersion <= currentUpdaterVersion)
			{
				Program.Log($"Update Assistant is installing for version {currentUpdaterVersion}");
				return false;
			}
		}
		else
		{
			if (string.IsNullOrEmpty(updaterLatestVersion))
			{
				throw new Exception("Error: Unable to fetch the latest update assistant version.");
			}

			var latestUpdaterVersion = new Version(updaterLatestVersion);
			Program.Log($"Latest updater version: {latestUpdaterVersion}");

			if (installedUpdaterVersion.Equals(latestUpdaterVersion))
			{
				Program.Log("Update Assistant is up to date");
				return false;
			}

			if (installedUpdaterVersion < latestUpdaterVersion)
			{
				if (latestUpdaterVersion.Equals(currentUpdaterVersion))
				{
					Program.Log($"Update Assistant is installing for version {currentUpdaterVersion}");
					return false;
				}

				Program.Log($"Update available for Update assistant version {latestUpdaterVersion}");
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Yes runs this exe's uninstaller, deletes the level's install directory, records the running
	/// updater's version and returns true so the install proceeds, switching to the bundled package
	/// when a browser version was registered. No and Cancel both end the process with code 0, so
	/// the final return is not reached.
	/// </summary>
	private static bool ShowPromptForProperUninstallation(Version installedVersion)
	{
		if (MessageBox.Show("Ulaa Update Assistant wasn't uninstalled correctly. Remove it and reinstall?", "Confirmation", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) == DialogResult.Yes)
		{
			string installationDir = isSystemLevel ? Constants.SystemLevelUlaaInstallationDir : Constants.UserLevelUlaaInstallationDir;
			string currentUpdaterVersion = Utils.GetCurrentUpdaterVersion().ToString(3);

			Program.Log("Uninstalling Ulaa Update Assistant...");
			ExecuteUninstaller(isSystemLevel);
			Utils.RemoveDirectory(installationDir);
			Utils.AddRegistryEntry("Version", currentUpdaterVersion, "Software\\Evdeza\\Ulaa\\UpdateAssistant", isSystemLevel);
			Program.Log("Installing the latest version of ulaa...");

			if (!installedVersion.ToString().Equals("0.0.0"))
			{
				isOffline = true;
			}
			return true;
		}

		Program.Log("Ulaa Update Assistant was not properly uninstalled as user selected No. Exiting...");
		SafeExit(0);
		return false;
	}

	private static async Task RemoveUserLevelUlaaIfExists(bool systemLevel)
	{
		try
		{
			if (systemLevel)
			{
				var loggedInUserUlaaVersion = Utils.GetLoggedInUserInstalledVersion("Software\\Evdeza\\Ulaa\\UlaaBrowser");
				Program.Log($"User level installed version : {loggedInUserUlaaVersion}");

				if (File.Exists(Constants.UserLevelUlaaExePath))
				{
					var currentUpdaterVersion = Utils.GetCurrentUpdaterVersion().ToString(3);
					var currentUlaaVersion = Utils.GetProductVersion(Constants.UserLevelUlaaExePath);
					// Both checks throw before anything is uninstalled, so an unreadable version
					// or missing setup.exe leaves the per-user install in place.
					if (currentUlaaVersion == "unknown") { throw new Exception("Error: Unable to fetch the current Chromium version from properties."); }
					var chromeSetupExe = Path.Combine(Constants.UserLevelUlaaInstallationDir, currentUlaaVersion, "Installer", "setup.exe");
					if (!File.Exists(chromeSetupExe)) { throw new Exception("Error: File not found - " + chromeSetupExe); }

					Program.Log("Uninstalling the User level Ulaa Update Assistant...");
					await Task.Run(() => TaskScheduler.RunSetupAsLoggedInUser(Application.ExecutablePath, "--uninstall --background --user-level"));

					Program.Log("Removing User level Ulaa exe...");
					var arguments = "--uninstall --force-uninstall";
					TaskScheduler.RunSetupAsLoggedInUser(chromeSetupExe, arguments);
					Utils.AddRegistryEntry("Version", currentUpdaterVersion, "Software\\Evdeza\\Ulaa\\UpdateAssistant", systemLevel);
				}
				Utils.AddLoggedInUserRegistryEntry("Version", "0.0.0", "Software\\Evdeza\\Ulaa\\UlaaBrowser");
				Utils.AddLoggedInUserRegistryEntry("Version", "0.0.0", "Software\\Evdeza\\Ulaa\\UpdateAssistant");
			}
		}
		catch (Exception ex)
		{
			throw new Exception(ex.Message);
		}
	}

	private static void ExecuteUninstaller(bool systemLevel)
	{
		string[] arguments = { "--uninstall", "--background", systemLevel ? "--system-level" : "--user-level" };
		Utils.RunExecutable(Application.ExecutablePath, arguments, systemLevel);
	}
}
