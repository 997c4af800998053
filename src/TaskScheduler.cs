/*
 * Drives schtasks.exe to create, enable, disable, run, end, query and delete the updater's
 * scheduled tasks. These are a per-user logon task, a SYSTEM logon task that starts the service, a
 * one-time SYSTEM restart task, and temporary tasks that run a program as the logged-in user.
 * Every call goes through RunSchtasks, which throws InvalidOperationException on a non-zero exit.
 * TaskExists turns that exception into false, and only RemoveScheduledTaskIfExists and the /End
 * step of RemoveScheduledUserTask catch it; the other methods pass failures on to their caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UlaaUpdateAssistant
{
    static class TaskScheduler
    {
        // At logon of the current user, run the installed updater in the background.
        public static void ScheduleUserLevelUpdaterTask()
        {
            // The escaped quotes keep the installer path quoted inside /TR. /RL LIMITED runs it
            // without elevation, and /F replaces an existing task of that name.
            RunSchtasks($"/Create /TN \"{Constants.UserLevelTaskName}\" /TR \"\\\"{Constants.UserLevelInstallerPath}\\\" --install --background --user-level\" /SC ONLOGON /RL LIMITED /F");
            Program.Log("Scheduled task " + Constants.UserLevelTaskName + " created");
            // Starts the task now instead of waiting for the next logon.
            RunScheduledTask(Constants.UserLevelTaskName);
        }

        // Returns false when the task does not exist.
        public static bool EnableUserLevelTask()
        {
            // /Change on a missing task would throw, so absence is checked first and reported as
            // false.
            if (!TaskExists(Constants.UserLevelTaskName))
            {
                return false;
            }

            RunSchtasks($"/Change /TN \"{Constants.UserLevelTaskName}\" /ENABLE");
            Program.Log("Scheduled task " + Constants.UserLevelTaskName + " enabled");
            return true;
        }

        public static void DisableUserLevelTask()
        {
            RunSchtasks($"/Change /TN \"{Constants.UserLevelTaskName}\" /DISABLE");
            Program.Log("Scheduled task " + Constants.UserLevelTaskName + " disabled");
        }

        public static void RunScheduledTask(string taskName)
        {
            RunSchtasks($"/Run /TN \"{taskName}\"");
            Program.Log("Scheduled task " + taskName + " started");
        }

        public static void RemoveScheduledTaskIfExists(string taskName)
        {
            try
            {
                if (TaskExists(taskName))
                {
                    RunSchtasks($"/Delete /TN \"{taskName}\" /F");
                    Program.Log("Scheduled task " + taskName + " deleted");
                }
            }
            catch (Exception ex)
            {
                Program.Log("Error deleting scheduled task " + taskName + ": " + ex.Message);
            }
        }

        // Ends the running instance of the task, then deletes it.
        public static void RemoveScheduledUserTask(string taskName)
        {
            if (!TaskExists(taskName))
            {
                return;
            }

            try
            {
                // /End fails when the task is not running. That is logged, and the deletion below
                // still happens.
                RunSchtasks($"/End /TN \"{taskName}\"");
            }
            catch (Exception ex)
            {
                Program.Log("Scheduled task " + taskName + " not ended: " + ex.Message);
            }
            RemoveScheduledTaskIfExists(taskName);
        }

        // At every logon, SYSTEM starts the updater service.
        public static void ScheduleSystemLevelTask(string serviceName)
        {
            string scPath = Path.Combine(Environment.SystemDirectory, "sc.exe");
            // /RU SYSTEM with /RL HIGHEST lets the task start the service at each logon without
            // the user having admin rights.
            RunSchtasks($"/Create /TN \"{Constants.SystemLevelTaskName}\" /TR \"{scPath} start \\\"{serviceName}\\\"\" /SC ONLOGON /RU SYSTEM /RL HIGHEST /F");
            Program.Log("Scheduled task " + Constants.SystemLevelTaskName + " created");
        }

        // One-time SYSTEM task that restarts the updater; UpdaterService.OnStart removes it.
        public static void ScheduleAndRunRestartTask(string target, string arguments)
        {
            // The ONCE trigger needs a start time; the task is started right away by the /Run
            // below, not by that trigger. The fixed name plus /F means a second call replaces the
            // first task.
            RunSchtasks($"/Create /TN \"RestartUlaaUpdater\" /TR \"\\\"{target}\\\" {arguments}\" /SC ONCE /ST 00:00 /RU SYSTEM /RL HIGHEST /F");
            RunScheduledTask("RestartUlaaUpdater");
        }

        // Runs the user-level task a few seconds later, once this process has exited.
        public static void RunUserLevelTaskAfterExit()
        {
            // The detached cmd.exe survives this process, and the 5-second timeout gives it time
            // to exit before the task runs.
            ProcessHelper.StartDetachedCmd($"timeout /t 5 /nobreak >nul & schtasks /Run /TN \"{Constants.UserLevelTaskName}\"");
        }

        // From SYSTEM, runs exe as the logged-in user through a one-time interactive task and waits for it.
        public static void RunSetupAsLoggedInUser(string exe, string args)
        {
            // When not running as SYSTEM, the program is started directly and awaited. Its exit
            // code is logged but not checked.
            if (!UserImpersonation.IsRunningAsSystem())
            {
                using Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                process.WaitForExit();
                Program.Log(exe + " exited with code " + process.ExitCode);
                return;
            }

            string user = LoggedInUserHelper.GetLoggedInUserName();
            // A fresh GUID-based name per call keeps concurrent runs from overwriting each other's
            // task.
            string taskName = "UlaaRunAsUser_" + Guid.NewGuid().ToString("N");
            // /IT runs the task only in the user's interactive session, so the program runs on
            // their desktop with their token at limited rights.
            RunSchtasks($"/Create /TN \"{taskName}\" /TR \"\\\"{exe}\\\" {args}\" /SC ONCE /ST 00:00 /RU \"{user}\" /IT /RL LIMITED /F");
            try
            {
                RunScheduledTask(taskName);
                // Until it has run (last result 267011, SCHED_S_TASK_HAS_NOT_RUN) and no longer runs or waits in the queue.
                string state;
                // The verbose CSV row is polled once a second for as long as it shows Running,
                // Queued or the not-yet-run result; there is no other time limit.
                while ((state = RunSchtasks($"/Query /TN \"{taskName}\" /V /FO CSV /NH")).Contains("\"Running\"") ||
                       state.Contains("\"Queued\"") || state.Contains("\"267011\""))
                {
                    Thread.Sleep(1000);
                }
                Program.Log(exe + " finished as " + user);
            }
            finally
            {
                // The task is deleted even when running or polling throws.
                RemoveScheduledTaskIfExists(taskName);
            }
        }

        private static bool TaskExists(string taskName)
        {
            try
            {
                // /Query exits non-zero for an unknown task, which RunSchtasks turns into the
                // InvalidOperationException caught below.
                RunSchtasks($"/Query /TN \"{taskName}\"");
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        // Run schtasks.exe with the arguments already composed (each value pre-quoted); returns its output.
        private static string RunSchtasks(string arguments)
        {
            using Process process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            // Both streams are read to the end before waiting, so the exit code is taken only
            // after all output has arrived.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                // The error text carries schtasks' own message, for example when the task name
                // does not exist.
                throw new InvalidOperationException("schtasks " + arguments + " failed (" + process.ExitCode + "): " + error.Trim());
            }
            return output;
        }
    }
}
