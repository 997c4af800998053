/*
 * Runs the installer window and the background update loop. Each pass of HandleInstallation takes
 * updateCycleLock, fetches the latest versions when online, handles the update assistant first and
 * the browser second, and after an install or a single pass calls FinalizeInstallation to register
 * the assistant. Failures are retried with exponential backoff or a dormant wait of several hours.
 * External requests share the same lock through TryBeginExternalUpdateCycle and
 * EndExternalUpdateCycle, so only one cycle runs at a time. Nearly all state lives in static
 * fields read and written by the window, the loop and the install helpers.
 */
using System.IO.Compression;

namespace UlaaUpdateAssistant
{
public partial class UlaaUpdateAssistant : Form
{
	private static NotifyIcon trayIcon = new NotifyIcon();
	private static ToolStripMenuItem updaterInfoItem;
	private static ToolStripMenuItem ulaaInfoItem;
	private static ToolStripMenuItem autoUpdateCheckBox;
	private static ToolStripMenuItem quitItem;
	private static bool isBackground = false;
	private static bool autoUpdateEnabled = true;
	private static bool installByUI = false;
	private static bool isInstalled = false;
	/// <summary>
	/// Chooses between the bundled package and the online release; any successful install clears
	/// it, so later passes go online.
	/// </summary>
	private static bool isOffline;
	private static bool isSystemLevel;
	private static bool isUserLevel;
	/// <summary>
	/// Set by SilentInstallation before each install and null until then.
	/// </summary>
	private static string ulaaInstallationDir;
	private static string installerLatestUrl;
	private static string ulaaLatestExeUrl;
	private static string ulaaLatestSha256;
	private static string updaterLatestSha256;
	/// <summary>
	/// Both stay "0.0.0" until FetchLatestVersionsAsync stores fetched values.
	/// </summary>
	private static string ulaaLatestVersion = "0.0.0";
	private static string updaterLatestVersion = "0.0.0";
	/// <summary>
	/// One slot, shared by the loop and external update requests; Wait(0) is a non-blocking
	/// attempt.
	/// </summary>
	private static readonly System.Threading.SemaphoreSlim updateCycleLock = new(1, 1);
	private const int DormantRetryHours = 6;

	// DateTime.MinValue makes the very first external request immediate; later requests within
	// ExternalCycleCooldown are refused.
	private static DateTime lastExternalCycleUtc = DateTime.MinValue;
	private static readonly TimeSpan ExternalCycleCooldown = TimeSpan.FromMinutes(2);

	// Set while the update loop holds updateCycleLock, so the lock is released exactly once.
	private static bool updateCycleHeldByLoop;

	/// <summary>
	/// On success the caller holds the lock and must call EndExternalUpdateCycle. Only accepted
	/// external requests stamp the time, so the cool-down counts from the last of those, not from
	/// loop passes. Example: a request 90 s after the last accepted one is refused with "last
	/// request was 90 s ago (cool-down 2 min)"; one at 130 s is accepted.
	/// </summary>
	public static bool TryBeginExternalUpdateCycle(out string reason)
	{
		if (!updateCycleLock.Wait(0))
		{
			reason = "an update cycle is already running";
			return false;
		}

		var sinceLast = DateTime.UtcNow - lastExternalCycleUtc;
		if (sinceLast < ExternalCycleCooldown)
		{
			// Release instead of stamping: a denied caller keeps the standing schedule intact.
			updateCycleLock.Release();
			reason = $"last request was {sinceLast.TotalSeconds:F0} s ago (cool-down {ExternalCycleCooldown.TotalMinutes:F0} min)";
			return false;
		}

		lastExternalCycleUtc = DateTime.UtcNow;
		reason = string.Empty;
		return true;
	}

	/// <summary>
	/// Must follow only a successful TryBeginExternalUpdateCycle; an extra release throws
	/// SemaphoreFullException because the maximum count is one.
	/// </summary>
	public static void EndExternalUpdateCycle()
	{
		updateCycleLock.Release();
	}

	private static void ReleaseUpdateCycleIfHeldByLoop()
	{
		if (updateCycleHeldByLoop)
		{
			updateCycleHeldByLoop = false;
			updateCycleLock.Release();
		}
	}

	public UlaaUpdateAssistant()
	{
	}

	/// <summary>
	/// Background mode builds no window controls, only the tray icon.
	/// </summary>
	public UlaaUpdateAssistant(bool background)
	{
		isBackground = background;
		SetTrayIcon();
		Program.Log("Running in background");
	}

	/// <summary>
	/// Calling SystemPanelClick at start preselects the machine-wide option and enables the Install
	/// button.
	/// </summary>
	public UlaaUpdateAssistant(bool offline, bool systemLevel, bool userLevel)
	{
		isBackground = false;
		isOffline = offline;
		isSystemLevel = systemLevel;
		isUserLevel = userLevel;
		installByUI = true;
		InitializeComponent();
		MaximizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		HideErrorStatus();
		HideStatusPage();
		SystemPanelClick(null, EventArgs.Empty);
	}

	/// <summary>
	/// Sets the shared mode flags before the loop reads them; runOnce makes the loop end the
	/// process after a single pass.
	/// </summary>
	public async Task RunAsBackgroundTask(bool offline, bool systemLevel, bool runOnce = false)
	{
		isOffline = offline;
		isSystemLevel = systemLevel;
		isBackground = true;
		installByUI = false;
		Program.Log("Run in background");

		try
		{
			await HandleInstallation(runOnce);
		}
		catch (Exception ex)
		{
			throw new Exception("Error occurred in Handle installation as background task: " + ex.Message);
		}
	}

	/// <summary>
	/// Cancels the close and hides the window from the taskbar instead of ending the process.
	/// </summary>
	private void MinimizeToTray(object sender, FormClosingEventArgs e)
	{
		e.Cancel = true;
		WindowState |= FormWindowState.Minimized;
		ShowInTaskbar = false;
	}

	private void ShowStatusPage()
	{
		formOverlay.Visible = true;
		ulaaIcon.Visible = true;
		greetText.Visible = true;
		statusTitle.Visible = true;
		statusDesc.Visible = true;
		progressBar.Visible = true;
		cancelBtn.Visible = true;
	}

	private void ShowErrorStatus()
	{
		progressBar.Visible = false;
		statusTitle.Visible = false;
		statusDesc.Visible = false;
		errorPanel.Visible = true;
		warningIcon.Visible = true;
		errorMsgPanel.Visible = true;
		errorMsg.Visible = true;
		closeBtn.Visible = true;
	}

	private void HideStatusPage()
	{
		formOverlay.Visible = false;
		ulaaIcon.Visible = false;
		greetText.Visible = false;
		statusTitle.Visible = false;
		statusDesc.Visible = false;
		progressBar.Visible = false;
		doneBtn.Visible = false;
		cancelBtn.Visible = false;
	}

	/// <summary>
	/// Besides hiding the error controls, this turns the progress controls back on.
	/// </summary>
	private void HideErrorStatus()
	{
		errorPanel.Visible = false;
		warningIcon.Visible = false;
		errorMsg.Visible = false;
		errorMsgPanel.Visible = false;
		closeBtn.Visible = false;
		progressBar.Visible = true;
		statusTitle.Visible = true;
		statusDesc.Visible = true;
	}

	/// <summary>
	/// Being async void, every failure is caught and logged here, since an escaping exception would
	/// reach no caller. The chosen level is read from which check mark is visible.
	/// </summary>
	private async void InstallBtnClick(object sender, EventArgs e)
	{
		try
		{
			isSystemLevel = systemChecked.Visible;
			isUserLevel = userChecked.Visible;

			if (!isSystemLevel && !isUserLevel)
			{
				MessageBox.Show("Kindly choose any of the install level");
				return;
			}
			ShowStatusPage();
			await Task.Delay(TimeSpan.FromSeconds(0.5));
			if (isSystemLevel)
			{
				// An elevation failure shows the support message and aborts before installation
				// starts.
				try
				{
					AdminPrivilegeManager.ElevateAdminPrivilege();
				}
				catch (Exception ex)
				{
					if (!isBackground)
					{
						ShowErrorStatus();
						errorMsg.Text = "Installation failed! Please contact Ulaa support - https://help.example/support.";
						cancelBtn.Visible = false;
					}
					throw new Exception(ex.Message);
				}
			}
			
			await InitializeInstallation();
		}
		catch (Exception ex)
		{
			Program.Log("Error: " + ex.Message);
		}
	}

	/// <summary>
	/// From the button path the wrapped message ends up only in the log.
	/// </summary>
	public async Task InitializeInstallation()
	{
		try
		{
			if (!isBackground)
			{
				ShowStatusPage();
				await Task.Delay(TimeSpan.FromSeconds(0.5));
			}

			await HandleInstallation();
		}
		catch (Exception e)
		{
			throw new Exception("Error occurred in initialize installation: " + e.Message);
		}
	}

	private void InstallBtnMouseEnter(object sender, EventArgs e)
	{
		InstallBtn.BackColor = Color.CornflowerBlue;
	}

	private void InstallBtnMouseLeave(object sender, EventArgs e)
	{
		InstallBtn.BackColor = Color.RoyalBlue;
	}

	private void SystemPanelClick(object sender, EventArgs e)
	{
		systemChecked.Visible = true;
		userChecked.Visible = false;
		systemPanel.BackColor = SystemColors.GradientInactiveCaption;
		userPanel.BackColor = Color.White;
		InstallBtn.Enabled = true;
		InstallBtn.BackColor = Color.RoyalBlue;
	}

	private void UserPanelClick(object sender, EventArgs e)
	{
		systemChecked.Visible = false;
		userChecked.Visible = true;
		systemPanel.BackColor = Color.White;
		userPanel.BackColor = SystemColors.GradientInactiveCaption;
		InstallBtn.Enabled = true;
		InstallBtn.BackColor = Color.RoyalBlue;
	}

	private void SystemPanelEnter(object sender, EventArgs e)
	{
		systemPanel.BackColor = SystemColors.GradientInactiveCaption;
	}

	private void SystemPanelLeave(object sender, EventArgs e)
	{
		if (!systemChecked.Visible)
		{
			systemPanel.BackColor = Color.White;
		}
	}

	private void UserPanelEnter(object sender, EventArgs e)
	{
		userPanel.BackColor = SystemColors.GradientInactiveCaption;
	}

	private void UserPanelLeave(object sender, EventArgs e)
	{
		if (!userChecked.Visible)
		{
			userPanel.BackColor = Color.White;
		}
	}

	/// <summary>
	/// Only a UI-driven install ends the process; otherwise the window is just minimised and hidden
	/// from the taskbar.
	/// </summary>
	private void DoneBtnClick(object sender, EventArgs e)
	{
		WindowState |= FormWindowState.Minimized;
		ShowInTaskbar = false;

		if (installByUI)
		{
			Program.Log("Killing Current instance");
			SafeExit(0);
		}
	}

	private void CloseBtnClick(object sender, EventArgs e)
	{
		QuitApplication(sender, e);
	}

	private void CancelBtnClick(object sender, EventArgs e)
	{
		QuitApplication(sender, e);
	}

	/// <summary>
	/// Runs until the process exits or a UI failure returns. An MSI-driven run first kills other
	/// processes running this executable; a non-MSI run from the installed path reconciles legacy
	/// product registrations before the loop. Each pass reads the interval, runs a cycle when
	/// allowed, then sleeps.
	/// </summary>
	public async Task HandleInstallation(bool runOnce = false)
	{
		try
		{
			if (Program.IsMsiDrivenInstall) { ProcessHelper.KillAllProcessesWithPathExceptCurrent(Application.ExecutablePath); }
			ProcessHelper.EnsureSingleInstance();
			if (!Program.IsMsiDrivenInstall)
			{
				var installedExe = isSystemLevel ? Constants.SystemLevelInstallerPath : Constants.UserLevelInstallerPath;
				if (Application.ExecutablePath.Equals(installedExe, StringComparison.OrdinalIgnoreCase))
				{
					MsiRegistration.ReconcileLegacyProducts(isSystemLevel, installedExe, Utils.GetCurrentUpdaterVersion().ToString(3));
				}
			}

			// Backoff example: transient failures wait 2, 4, 8 and 16 minutes after failures one
			// to four; the fifth waits DormantRetryHours (6) and resets the count. Non-transient
			// failures go straight to the 6-hour wait.
			int retryCount = 0;
			int maxRetries = 5;
			bool firstCycle = true;
			while (true)
			{
				int updateIntervalMinutes = GetUpdateInterval();
				Program.Log($"Ulaa Update Interval: {updateIntervalMinutes} minute(s)");

				// Skipped only on the very first pass.
				if (retryCount > 0 || !firstCycle)
				{
					Utils.CleanupLegacyTempCopy();
				}
				firstCycle = false;

				bool isAutoUpdateDisabledByPolicy = PolicyHelper.IsAutoUpdateDisabledByPolicy();
				Program.Log($"Auto Update Disabled by policy: {isAutoUpdateDisabledByPolicy}");

				var currentUlaaVersion = Utils.GetInstalledVersion("Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel);
				// A registry version of 0.0.0 marks that no browser is installed, here and
				// throughout.
				bool isFreshInstall = currentUlaaVersion.Equals(new Version("0.0.0"));
				bool isMsiDrivenInstall = Program.IsMsiDrivenInstall;
				Program.Log($"Browser version from registry for {(isSystemLevel ? "system" : "user")} level: {currentUlaaVersion}, isFreshInstall: {isFreshInstall}, isMsiDrivenInstall: {isMsiDrivenInstall}");

				// Policy or the tray toggle can skip a pass, but a fresh install or an MSI-driven
				// run always proceeds.
				if ((!isAutoUpdateDisabledByPolicy && autoUpdateEnabled) || isFreshInstall || isMsiDrivenInstall)
				{
					try
					{
						// Waits while an external cycle holds the lock.
						await updateCycleLock.WaitAsync();
						updateCycleHeldByLoop = true;
						await PerformUpdateCycle();
						retryCount = 0;
						if (!isOffline) { CleanupOldFiles(); }
						TaskScheduler.RemoveScheduledTaskIfExists("UlaaUpdater");
						bool isUpdaterUpdated = await HandleUpdate();
						Utils.WriteOrUpdateInstallationStatus("upto date");
						// HandleUpdate returns true after a fresh update assistant install or a
						// browser install. FinalizeInstallation ends a background process, so the
						// release after it runs only when it returns.
						if (isUpdaterUpdated || runOnce) { FinalizeInstallation(); }
						ReleaseUpdateCycleIfHeldByLoop();
					}
					catch (Exception ex)
					{
						// Released first, so no retry wait or exit happens while the lock is held.
						ReleaseUpdateCycleIfHeldByLoop();
						Program.Log("Error during update cycle: " + ex.Message);
						// A UI install shows the same offline message for every cause and leaves
						// the loop instead of retrying.
						if (!isBackground && installByUI)
						{
							ShowErrorStatus();
							errorMsg.Text = "You're offline. Please check your internet connection and try again.";
							cancelBtn.Visible = false;
							Utils.WriteOrUpdateInstallationStatus("error");
							return;
						}
						Utils.WriteOrUpdateInstallationStatus("error");
						// A single-pass run exits with a failure code so the caller can see the failure.
						if (runOnce)
						{
							Program.Log("MSI-driven install failed: " + ex.Message);
							Program.Log("Exiting with code 1 so the MSI reports the failure.");
							SafeExit(1);
						}
						retryCount++;

						// Failures that are not network related won't improve by retrying soon, so wait for
						// the dormant backoff instead.
						if (!IsTransientFailure(ex.Message))
						{
							Program.Log($"Non-transient failure; short-cycle retries skipped. Next attempt in {DormantRetryHours} hour(s).");
							retryCount = 0;
							await Task.Delay(TimeSpan.FromHours(DormantRetryHours));
							continue;
						}

						if (retryCount >= maxRetries)
						{
							Program.Log($"Max retry attempts reached ({maxRetries}). Backing off for {DormantRetryHours} hour(s).");
							retryCount = 0;
							await Task.Delay(TimeSpan.FromHours(DormantRetryHours));
							continue;
						}
						// Two to the power of the retry count: count 1 gives 2 minutes, count 4
						// gives 16.
						int retryDelayMinutes = (int)Math.Pow(2, retryCount);
						Program.Log($"Retry count {retryCount}: Update process will retry after {retryDelayMinutes} minutes");
						await Task.Delay(TimeSpan.FromMinutes(retryDelayMinutes));
						continue;
					}
				}
				else
				{
					Program.Log("Auto update is disabled. Skipping update cycle.");
				}

				// A single pass ends with code 0 when its cycle succeeded or was skipped; its
				// failures exit with 1 in the catch above.
				if (runOnce)
				{
					Program.Log("MSI-driven install pass complete. Exiting with code 0.");
					SafeExit(0);
				}

				await Task.Delay(TimeSpan.FromMinutes(updateIntervalMinutes));
			}
		}
		catch (Exception ex)
		{
			HandleInstallationError(ex);
		}
	}

	// True for failures worth retrying inside the short-cycle backoff: the machine could not reach the update
	// endpoints at all.
	private static bool IsTransientFailure(string message)
	{
		// Case-insensitive substring match on the message. This code's own "Unable to fetch"
		// errors and the "Network error" wrapper from FetchLatestVersionsAsync both match, so they
		// count as transient.
		string[] transientMarkers = { "No such host is known", "Unable to fetch", "timed out", "timeout", "connection", "network", "unreachable", "remote name", "SSL", "TLS" };
		return transientMarkers.Any(marker => message.Contains(marker, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Example: ULAA_UPDATE_INTERVAL=30 gives 30 minutes; unset, blank, "0", "-5" or "abc" give the
	/// default 60.
	/// </summary>
	private int GetUpdateInterval()
	{
		// Default of 60 minutes
		int updateIntervalMinutes = 60;
		string ulaaUpdateInterval = Environment.GetEnvironmentVariable("ULAA_UPDATE_INTERVAL");

		if (!string.IsNullOrWhiteSpace(ulaaUpdateInterval) && int.TryParse(ulaaUpdateInterval, out int intervalValue) && intervalValue > 0)
		{
			updateIntervalMinutes = intervalValue;
		}

		return updateIntervalMinutes;
	}

	/// <summary>
	/// Offline passes skip the fetch and compare against the bundled package instead.
	/// </summary>
	private async Task PerformUpdateCycle()
	{
		if (!isOffline) { await FetchLatestVersionsAsync(); }

		var currentUlaaVersion = Utils.GetInstalledVersion("Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel);

		if (isBackground && !currentUlaaVersion.Equals(new Version("0.0.0")))
		{
			// This local shadows the static ulaaInstallationDir, which the method leaves
			// unchanged.
			string ulaaInstallationDir = isSystemLevel ? Constants.SystemLevelUlaaInstallationDir : Constants.UserLevelUlaaInstallationDir;
			var ulaaExePath = Path.Combine(ulaaInstallationDir, "ulaa.exe");

			if (!File.Exists(ulaaExePath))
			{
				if (Program.IsMsiDrivenInstall)
				{
					// The version is registered but the executable is missing; reset the version so the
					// browser is installed again.
					Program.Log($"Ulaa {currentUlaaVersion} is registered but ulaa.exe is missing; resetting the version so the MSI install reinstalls the browser.");
					Utils.AddRegistryEntry("Version", "0.0.0", "Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel);
				}
				else
				{
					// Outside MSI-driven runs a registered version without the exe leads to
					// running the update assistant's uninstall and deleting the browser install
					// directory.
					ExecuteUninstaller(isSystemLevel);
					Utils.RemoveDirectory(ulaaInstallationDir);
					Program.Log("Uninstalled Ulaa Update Assistant.");
				}
			}
		}
	}

	/// <summary>
	/// Only machine-wide runs clean up the old browser exe location.
	/// </summary>
	private void CleanupOldFiles()
	{
		if (isSystemLevel && File.Exists(Constants.OldUlaaExePath))
		{
			Utils.CleanUpOldUlaa();
		}
	}

	/// <summary>
	/// Returns without registering when this process already runs from an installed location,
	/// unless MSI-driven. Otherwise it registers the assistant, updates the window, kills session-0
	/// browser processes at system level, tidies MSI registrations for the level and, in background
	/// mode, ends the process.
	/// </summary>
	private void FinalizeInstallation()
	{
		if ((Application.ExecutablePath.Equals(Constants.SystemLevelInstallerPath, StringComparison.OrdinalIgnoreCase) ||
			 Application.ExecutablePath.Equals(Constants.UserLevelInstallerPath, StringComparison.OrdinalIgnoreCase)) && !Program.IsMsiDrivenInstall)
		{
			return;
		}

		SetupAndStartUpdateAssistant(isSystemLevel);

		if (!isBackground)
		{
			statusTitle.Text = "Successfully installed Ulaa for " + (isSystemLevel ? "all users on this device." : "current user.");
			progressBar.Style = ProgressBarStyle.Blocks;
			progressBar.Value = 100;
			statusDesc.Visible = false;
			cancelBtn.Visible = false;
			doneBtn.Visible = true;
			isInstalled = true;
		}

		Program.Log("Installation completed.");
		if (isSystemLevel) ProcessHelper.KillSession0Processes("ulaa");
		if (Program.IsMsiDrivenInstall && isSystemLevel)
		{
			MsiRegistration.RemoveStalePerUserRegistrations();
			MsiRegistration.RemoveOrphanComponentClients();
			MsiRegistration.RemoveOrphanArpEntries();
		}
		if (Program.IsMsiDrivenInstall && !isSystemLevel) { MsiRegistration.WriteUserLevelArpEntry(Utils.GetCurrentUpdaterVersion().ToString(3), Constants.UserLevelInstallerPath, Program.MsiProductCode); }

		if (isBackground) { SafeExit(0); }
	}

	/// <summary>
	/// Last handler for anything escaping the loop; HandleInstallation returns after it.
	/// </summary>
	private void HandleInstallationError(Exception ex)
	{
		if (!isBackground)
		{
			ShowErrorStatus();
			errorMsg.Text = "Installation failed! Please contact Ulaa support - https://help.example/support.";
			cancelBtn.Visible = false;
		}
		Program.Log($"Error: {ex.Message} ({ex.GetType().Name})");
		Utils.WriteOrUpdateInstallationStatus("error");
	}

	/// <summary>
	/// Fetches the update assistant release first and the browser release second; an empty version
	/// or URL for either throws. Fields are stored as each response arrives, so a failure on the
	/// browser release leaves new updater values beside older browser values. HttpRequestException
	/// gets a "Network error" prefix, which IsTransientFailure treats as retryable.
	/// </summary>
	private static async Task FetchLatestVersionsAsync()
	{
		try
		{
			var latestUpdateAssistant = await UpdateInfoProvider.GetUpdateAssistantLatestRelease();

			if (latestUpdateAssistant == null)
			{
				throw new Exception("Error: Unable to fetch the latest Update assistant release info.");
			}
			updaterLatestVersion = latestUpdateAssistant.Version;
			installerLatestUrl = latestUpdateAssistant.Url;
			updaterLatestSha256 = latestUpdateAssistant.Sha256;

			if (string.IsNullOrEmpty(updaterLatestVersion) || string.IsNullOrEmpty(installerLatestUrl))
			{
				throw new Exception("Error: Unable to fetch the latest Update assistant version or exe URL.");
			}

			var latestUlaa = await UpdateInfoProvider.GetUlaaLatestRelease();

			if (latestUlaa == null)
			{
				throw new Exception("Error: Unable to fetch the latest Ulaa release info.");
			}
			ulaaLatestVersion = latestUlaa.Version;
			ulaaLatestExeUrl = latestUlaa.Url;
			ulaaLatestSha256 = latestUlaa.Sha256;

			if (string.IsNullOrEmpty(ulaaLatestVersion) || string.IsNullOrEmpty(ulaaLatestExeUrl))
			{
				throw new Exception("Error: Unable to fetch the latest Ulaa version or exe URL.");
			}
		}
		catch (HttpRequestException httpEx)
		{
			throw new Exception("Network error while fetching latest versions: " + httpEx.Message);
		}
		catch (Exception ex)
		{
			throw new Exception(ex.Message);
		}
	}

	/// <summary>
	/// A non-MSI run handles the update assistant first; if it was updated, the browser check waits
	/// for a later pass. Otherwise the running updater's version is recorded before the browser
	/// check.
	/// </summary>
	private async Task<bool> HandleUpdate()
	{
		try
		{
			if (!Program.IsMsiDrivenInstall && await HandleUpdaterUpdates())
			{
				return true;
			}

			Utils.AddRegistryEntry("Version", Utils.GetCurrentUpdaterVersion().ToString(3), "Software\\Evdeza\\Ulaa\\UpdateAssistant", isSystemLevel);
			Program.Log("Version entry added to the Current User Ulaa updater registry");

			bool isUlaaUpdated = await HandleUlaaUpdates();

			return isUlaaUpdated;
		}
		catch (Exception ex)
		{
			throw new Exception(ex.Message);
		}
	}

	/// <summary>
	/// With no browser registered, the latest update assistant is installed fresh from a staging
	/// dir; otherwise the running one replaces itself and restarts, which ends the process.
	/// </summary>
	private async Task<bool> HandleUpdaterUpdates()
	{
		if (CheckForUpdaterUpdatesOnce())
		{
			UpdateTrayIconForUpdater();

			var currentUlaaVersion = Utils.GetInstalledVersion("Software\\Evdeza\\Ulaa\\UlaaBrowser", isSystemLevel);

			if (currentUlaaVersion.ToString().Equals("0.0.0")) { await DownloadAndInstallLatestUpdater(); }
			else { await UpdateUlaaUpdateAssistant(); }

			return true;
		}
		else
		{
			UpdateTrayIconForNoUpdaterUpdates();
			return false;
		}
	}

	private async Task<bool> HandleUlaaUpdates()
	{
		if (CheckForUlaaUpdatesOnce())
		{
			UpdateTrayIconForUlaa();

			if (!isInstalled && !isBackground && isOffline && statusTitle != null)
			{
				statusTitle.Text = "Installing Ulaa for " + (isSystemLevel ? "all users" : "current user") + "...";
			}

			await HandleUlaaInstallation(isOffline);

			return true;
		}
		else
		{
			UpdateTrayIconForNoUlaaUpdates();
			return false;
		}
	}

	private void UpdateTrayIconForUpdater()
	{
		if (updaterInfoItem != null && isBackground)
		{
			updaterInfoItem.Text = $"Update Assistant v{updaterLatestVersion} Available";
			updaterInfoItem.Image = null;
		}
	}

	private void UpdateTrayIconForNoUpdaterUpdates()
	{
		if (updaterInfoItem != null && isBackground)
		{
			updaterInfoItem.Text = "Ulaa Update Assistant is Up to date";
			updaterInfoItem.Image = Properties.Resources.checkIcon;
		}
	}

	private void UpdateTrayIconForUlaa()
	{
		if (ulaaInfoItem != null && isBackground)
		{
			ulaaInfoItem.Text = $"Ulaa v{ulaaLatestVersion} Available";
			ulaaInfoItem.Image = null;
		}
	}

	private void UpdateTrayIconForNoUlaaUpdates()
	{
		if (ulaaInfoItem != null && isBackground)
		{
			ulaaInfoItem.Text = "Ulaa is Up to date";
			ulaaInfoItem.Image = Properties.Resources.checkIcon;
		}
	}

	// Loads the transitive assembly references before the executable is replaced.
	private static void PreloadAssembliesForSelfUpdate()
	{
		// Breadth-first walk over assembly references, keyed by simple name case-insensitively so
		// each is tried once. Names are recorded before loading, so the logged count includes
		// references that failed to load.
		var queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var pending = new Queue<System.Reflection.Assembly>();

		// global:: is needed because the Label field named System hides the System namespace in
		// expression context.
		var entryAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
		queued.Add(entryAssembly.GetName().Name ?? string.Empty);
		pending.Enqueue(entryAssembly);

		while (pending.Count > 0)
		{
			var assembly = pending.Dequeue();
			foreach (var referenceName in assembly.GetReferencedAssemblies())
			{
				if (!queued.Add(referenceName.Name ?? string.Empty)) { continue; }

				try
				{
					pending.Enqueue(global::System.Reflection.Assembly.Load(referenceName));
				}
				catch (Exception ex)
				{
					Program.Log("Preload skipped " + referenceName.Name + ": " + ex.Message);
				}
			}
		}

		Program.Log($"Preloaded {queued.Count} assemblies ahead of the self-update.");
	}

	/// <summary>
	/// Downloads to new_, verifies while pinned, moves the current exe to old_ and the new one into
	/// place, restoring the old one if that move fails. After updating registrations it hands the
	/// restart over (scheduled task machine-wide, per-user task otherwise) and exits with code 0
	/// even if the hand-over failed.
	/// </summary>
	private static async Task UpdateUlaaUpdateAssistant()
	{
		try
		{
			if (updaterInfoItem != null && isBackground)
			{
				updaterInfoItem.Text = "Updating ulaa update assistant...";
				updaterInfoItem.Image = null;
			}

			PreloadAssembliesForSelfUpdate();
			string updateAssistantDir = isSystemLevel ? Constants.SystemLevelUpdaterDirPath : Constants.UserLevelUpdaterDirPath;
			var installerFile = Path.Combine(updateAssistantDir, "UlaaUpdateAssistant.exe");
			var newInstallerPath = Path.Combine(updateAssistantDir, "new_UlaaUpdateAssistant.exe");
			var oldInstallerPath = Path.Combine(updateAssistantDir, "old_UlaaUpdateAssistant.exe");

			Directory.CreateDirectory(updateAssistantDir);

			if (string.IsNullOrEmpty(installerLatestUrl))
			{
				throw new Exception("Error: Unable to fetch Latest Update assistant exe URL.");
			}

			await UpdateInfoProvider.DownloadFile(installerLatestUrl, newInstallerPath);

			// Verify hash and signature while holding the download open exclusively.
			using (FileStream pinnedNew = Utils.OpenForExclusiveExecute(newInstallerPath))
			{
				Utils.VerifyFileHashOrThrow(pinnedNew, updaterLatestSha256);
				Utils.VerifyInstallerSignatureOrThrow(newInstallerPath);
			}

			bool renamedOldInstaller = false;

			if (File.Exists(installerFile))
			{
				// File.Move does not overwrite an existing target by default, so a leftover old_
				// copy is deleted first; the same holds for the target cleared below.
				Utils.RemoveFile(oldInstallerPath);
				File.Move(installerFile, oldInstallerPath);
				renamedOldInstaller = true;
				Program.Log("Ulaa update assistant renamed -> old_UlaaUpdateAssistant");
			}

			try
			{
				Utils.RemoveFile(installerFile); File.Move(newInstallerPath, installerFile);
			}
			catch (Exception ex)
			{
				// Put the previous binary back if the new one could not be moved in.
				if (renamedOldInstaller && !File.Exists(installerFile))
				{
					File.Move(oldInstallerPath, installerFile);
					Program.Log("Update assistant swap failed (" + ex.Message + "); restored the previous binary so the service stays startable.");
				}

				throw;
			}

			if (!File.Exists(installerFile))
			{
				// The move reported success but the file is not there; refuse to go on.
				throw new Exception("Update assistant swap did not produce '" + installerFile + "'. Refusing to continue - the service would be left unstartable.");
			}

			Program.Log("Downloaded update assistant renamed -> UlaaUpdateAssistant");

			// Keep the Add/Remove Programs version in step with the updater binary.
			MsiRegistration.UpdateDisplayVersion(isSystemLevel, updaterLatestVersion);

			MsiRegistration.ReconcileLegacyProducts(isSystemLevel, installerFile, updaterLatestVersion ?? string.Empty);

			Program.Log("Ulaa Updater Updated successfully...");
			var restartArgs = $"--restart {(isSystemLevel ? "--system-level" : "--user-level")}";
			try
			{
				if (isSystemLevel) { ScheduleVerifiedRestartTask(restartArgs); }
				else { RestartUserLevelUpdaterNow(); }
			}
			catch (Exception ex)
			{
				// The process exits regardless.
				Program.Log($"Restart hand-over failed after the swap, exiting anyway: {ex}");
			}
			// Ends the process after a successful swap, so the catch below only sees failures from
			// before this point.
			SafeExit(0);
		}
		catch (Exception ex)
		{
			Program.Log($"Update assistant self-update failed: {ex}");
			// Only the download is removed on failure; an old_ copy left by the swap stays.
			var tempInstallerFile = Path.Combine(isSystemLevel ? Constants.SystemLevelUpdaterDirPath : Constants.UserLevelUpdaterDirPath, "new_UlaaUpdateAssistant.exe");
			if (File.Exists(tempInstallerFile))
			{
				Utils.RemoveFile(tempInstallerFile);
			}
			throw new Exception(ex.Message);
		}
	}

	private static void RestartUserLevelUpdaterNow()
	{
		TaskScheduler.RunUserLevelTaskAfterExit();
	}

	/// <summary>
	/// Used when no browser is registered: downloads the latest update assistant into a staging
	/// dir, verifies it while pinned, runs it with --install for the level under a 30-minute limit,
	/// then schedules a restart at system level. The staging dir is deleted in every case.
	/// </summary>
	private async Task DownloadAndInstallLatestUpdater()
	{
		string tempDir = isSystemLevel ? Constants.SystemLevelUpdaterStagingDirPath : Constants.UserLevelUpdaterStagingDirPath;
		var installerFileLocation = Path.Combine(tempDir, "UlaaUpdateAssistant.exe");
		try
		{
			if (isSystemLevel)
			{
				Utils.CreateSecureSystemDirectory(tempDir);
			}
			else
			{
				Directory.CreateDirectory(tempDir);
			}

			if (string.IsNullOrEmpty(installerLatestUrl))
			{
				throw new Exception("Error: Unable to fetch Latest Update assistant exe URL.");
			}

			await UpdateInfoProvider.DownloadFile(installerLatestUrl, installerFileLocation);

			string[] arguments = { "--install", "--background", isSystemLevel ? "--system-level" : "--user-level" };

			if (!isInstalled && !isBackground && statusTitle != null)
			{
				statusTitle.Text = "Downloading and installing latest Ulaa Updater...";
				statusDesc.Visible = true;
				doneBtn.Visible = false;
			}

			// Keep the verified file open exclusively until the install run has finished.
			using (var pinnedUpdater = Utils.OpenForExclusiveExecute(installerFileLocation))
			{
				Utils.VerifyFileHashOrThrow(pinnedUpdater, updaterLatestSha256);
				Utils.VerifyInstallerSignatureOrThrow(installerFileLocation);

				await Task.Run(() => Utils.RunExecutable(installerFileLocation, arguments, isSystemLevel, timeout: TimeSpan.FromMinutes(30)));
			}

			if (!isInstalled && !isBackground && statusTitle != null)
			{
				statusTitle.Text = "Successfully installed Ulaa for " + (isSystemLevel ? "all users on this device." : "current user.");
				progressBar.Style = ProgressBarStyle.Blocks;
				progressBar.Value = 100;
				statusDesc.Visible = false;
				cancelBtn.Visible = false;
				doneBtn.Visible = true;
				isInstalled = true;
			}

			Program.Log("Installation complete");
			var restartArgs = $"--restart {(isSystemLevel ? "--system-level" : "--user-level")}";
			if (isSystemLevel)
			{
				ScheduleVerifiedRestartTask(restartArgs);
			}
			return;
		}
		catch (Exception ex)
		{
			throw new Exception(ex.Message);
		}
		finally
		{
			Utils.RemoveDirectory(tempDir);
		}
	}

	// Schedules the restart task only after checking that the file it runs exists.
	private static void ScheduleVerifiedRestartTask(string arguments)
	{
		// Throws instead of scheduling when the installed assistant is missing, so the caller's
		// error path runs.
		string restartTarget = Constants.SystemLevelInstallerPath;
		if (!File.Exists(restartTarget))
		{
			throw new Exception("Refusing to schedule the restart task: '" + restartTarget + "' does not exist. The update assistant service would be left stopped with no way to restart itself.");
		}

		TaskScheduler.ScheduleAndRunRestartTask(restartTarget, arguments);
		Program.Log("Scheduled and started restart task using " + restartTarget);
	}
}
}
