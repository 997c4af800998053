/*
 * Builds the background tray menu and registers the update assistant to keep running: machine-wide
 * as a COM server, a Windows service and a scheduled task, per user as a scheduled task.
 * SetupAndStartUpdateAssistant is the normal path after an install, and
 * RestoreRegistrationAfterRollback recreates the same registrations after a rolled-back upgrade.
 */
using Microsoft.Win32;

namespace UlaaUpdateAssistant;

public partial class UlaaUpdateAssistant : Form
{
	/// <summary>
	/// Being async void, the menu is built only after the icon has loaded on a worker thread; until
	/// then the tray items are still null, which is why other code null-checks them, and an
	/// exception here does not reach the caller.
	/// </summary>
	public static async void SetTrayIcon()
	{
		trayIcon = new NotifyIcon();
		trayIcon.Text = "Ulaa Update Assistant";
		trayIcon.Visible = true;
		trayIcon.Icon = await Task.Run(() => Utils.GetEmbeddedIcon("UlaaUpdateAssistant.assets.updatedIcon.ico"));

		ContextMenuStrip trayMenu = new();

		updaterInfoItem = new("Ulaa Update Assistant is Up to date")
		{
			Enabled = false,
			Image = Properties.Resources.checkIcon
		};
		trayMenu.Items.Add(updaterInfoItem);

		ulaaInfoItem = new("Ulaa is Up to date")
		{
			Enabled = false,
			Image = Properties.Resources.checkIcon
		};
		trayMenu.Items.Add(ulaaInfoItem);

		// Auto-update check button
		autoUpdateCheckBox = new ToolStripMenuItem("Autoupdate", null, ToggleAutoUpdate)
		{
			Checked = true
		};
		trayMenu.Items.Add(autoUpdateCheckBox);
		trayMenu.Items.Add(new ToolStripSeparator());

		// Show version
		var versionItem = new ToolStripMenuItem("v" + Utils.GetCurrentUpdaterVersion().ToString(3));
		trayMenu.Items.Add(versionItem);

		// Quit option
		quitItem = new ToolStripMenuItem("Quit", null, QuitApplication);
		trayMenu.Items.Add(quitItem);

		trayIcon.ContextMenuStrip = trayMenu;
	}

	// Re-registers the updater after an upgrade was rolled back.
	public static void RestoreRegistrationAfterRollback(bool systemLevel)
	{
		if (systemLevel)
		{
			// Without elevation a machine-wide restore is skipped with a log entry rather than
			// throwing.
			if (!AdminPrivilegeManager.IsRunningAsAdmin())
			{
				Program.Log("Rollback restore needs administrator rights; skipped.");
				return;
			}

			string serviceName = "Ulaa Update Assistant Service";
			string ulaaInstallerExePath = Constants.SystemLevelInstallerPath;

			Utils.HardenSystemDirectory(Constants.SystemLevelUpdaterDirPath);

			ComServerRegistration.RegisterComServerInRegistry(ulaaInstallerExePath,
				"{A94ECF12-8DA4-4A1D-9034-6D6F84E8293E}", "UlaaUpdateAssistant.UpdaterCom",
				"{BC4A8D45-25CD-4FA6-865E-0C18D16F7543}");

			// The service is installed only when missing, but recovery settings and the scheduled
			// task are applied on every call.
			if (!ServiceInstaller.IsServiceInstalled(serviceName))
			{
				ServiceInstaller.InstallService(ulaaInstallerExePath, serviceName);
				Program.Log("Service re-registered after the rolled-back upgrade.");
			}

			ServiceInstaller.ConfigureServiceRecovery(serviceName);

			TaskScheduler.ScheduleSystemLevelTask(serviceName);
			return;
		}
		// A new per-user task is created only when the existing one cannot be enabled.
		if (!TaskScheduler.EnableUserLevelTask())
		{
			TaskScheduler.ScheduleUserLevelUpdaterTask();
		}
		Program.Log("Per-user updater task restored after the rolled-back upgrade.");
	}

	public static void SetupAndStartUpdateAssistant(bool systemLevel)
	{
		var updaterDir = systemLevel ? Constants.SystemLevelUpdaterDirPath : Constants.UserLevelUpdaterDirPath;
		var fromLogFile = Path.Combine(Utils.GetExecutableDir(), "UlaaUpdateAssistant.log");
		var toLogFile = Path.Combine(updaterDir, "UlaaUpdateAssistant.log");
		// Copy the log only when it is not already in the updater directory.
		bool logLocationsDiffer = !string.Equals(
			Path.GetFullPath(fromLogFile), Path.GetFullPath(toLogFile), StringComparison.OrdinalIgnoreCase);

		if (logLocationsDiffer)
		{
			Utils.CopyFile(fromLogFile, toLogFile);
		}

		try
		{
			string serviceName = "Ulaa Update Assistant Service";
			string installerExePath = Constants.SystemLevelInstallerPath;

			// Machine-wide, an existing service is started only if stopped and a missing one is
			// installed and then started; per user only the scheduled task is set up.
			if (systemLevel)
			{
				Utils.HardenSystemDirectory(Constants.SystemLevelUpdaterDirPath);
				ComServerRegistration.RegisterComServerInRegistry(installerExePath,
					"{A94ECF12-8DA4-4A1D-9034-6D6F84E8293E}", "UlaaUpdateAssistant.UpdaterCom",
					"{BC4A8D45-25CD-4FA6-865E-0C18D16F7543}");

				if (ServiceInstaller.IsServiceInstalled(serviceName))
				{
					if (!ServiceInstaller.IsServiceRunning(serviceName))
					{
						ServiceInstaller.StartService(serviceName);
					}
				}
				else
				{
					ServiceInstaller.InstallService(installerExePath, serviceName);
					ServiceInstaller.StartService(serviceName);
				}
			}
			else
			{
				TaskScheduler.ScheduleUserLevelUpdaterTask();
			}
		}
		catch (Exception e)
		{
			throw new Exception(e.Message);
		}
	}
}
