using System;
using System.IO;
using System.ServiceProcess;

namespace UlaaUpdateAssistant
{
    /// <summary>
    /// Drives the service control manager through ServiceController for status and start/stop, and
    /// through sc.exe for create, recovery and delete.
    /// </summary>
    internal class ServiceInstaller
    {
        public static bool IsServiceInstalled(string serviceName)
        {
            using ServiceController sc = new(serviceName);
            // Reading Status is what queries the service control manager; any exception, not only
            // a missing service, counts as not installed.
            try
            {
                _ = sc.Status;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike IsServiceInstalled, this throws when no service of that name exists.
        /// </summary>
        public static bool IsServiceRunning(string serviceName)
        {
            using ServiceController sc = new(serviceName);
            return sc.Status == ServiceControllerStatus.Running;
        }

        public static void InstallService(string servicePath, string serviceName)
        {
            if (!File.Exists(servicePath))
            {
                throw new FileNotFoundException("Service executable not found.", servicePath);
            }

            try
            {
                // sc.exe expects a space after each "name=" option, and the escaped inner quotes
                // keep a path with spaces as one executable path in the registered command line.
                RunSc($"create \"{serviceName}\" binPath= \"\\\"{servicePath}\\\"\" start= auto");

                Program.Log("Service " + serviceName + " installed");

                // Reached only after create succeeded, since RunSc throws on a non-zero exit code.
                ConfigureServiceRecovery(serviceName);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        // Ensure the service is restarted if it fails (crash, unexpected termination) so it can
        // return to service quickly. Best-effort; does not block installation if the policy cannot be applied.
        public static void ConfigureServiceRecovery(string serviceName)
        {
            try
            {
                // Restart after 60s on the first two failures and after 5 minutes on later ones, reset the failure counter after a day.
                RunSc($"failure \"{serviceName}\" reset= 86400 actions= restart/60000/restart/60000/restart/300000");

                // Treat non-zero exit codes as failures so the restart actions apply.
                RunSc($"failureflag \"{serviceName}\" 1");

                Program.Log("Recovery actions configured for " + serviceName);
            }
            catch (Exception ex)
            {
                Program.Log("Warning: could not configure recovery actions for " + serviceName + ": " + ex.Message);
            }
        }

        // Run sc.exe with the arguments already composed (each value pre-quoted), surfacing error output on failure.
        private static void RunSc(string arguments)
        {
            using System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "sc.exe"),
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (process == null)
            {
                return;
            }

            // sc.exe exit code 0 means success; anything else becomes an exception carrying
            // sc.exe's own output text.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException((process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd()).Trim());
            }
        }

        public static void StartService(string serviceName)
        {
            using ServiceController sc = new(serviceName);
            // Only a Stopped service is started; pending or paused states also take the "already
            // running" branch.
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                sc.Start();

                // A timeout here just means the "has it reached Running?" check gave up early;
                // the service is still starting up in the background and will reach Running soon.
                try
                {
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    Program.Log("Service " + serviceName + " started");
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    Program.Log("Service " + serviceName + " start initiated but did not reach Running within timeout. " +
                                "It will continue starting in the background.");
                }
            }
            else
            {
                Program.Log("Service " + serviceName + " is already running");
            }
        }

        public static void StopService(string serviceName)
        {
            using ServiceController sc = new(serviceName);
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop();
                // A timeout here throws TimeoutException to the caller, unlike StartService, which
                // logs it.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                Program.Log("Service " + serviceName + " stopped");
            }
            else
            {
                Program.Log("Service " + serviceName + " is not running");
            }
        }

        public static void UninstallService(string serviceName)
        {
            // Requires the caller to have already stopped the service
            string rmArgs = $"delete \"{serviceName}\"";
            // Steps run in order, and an exception skips the rest and is only logged, so the
            // caller never learns whether the delete happened.
            try
            {
                TaskScheduler.RemoveScheduledTaskIfExists("Ulaa Updater System Level");

                // Remove the COM server registration.
                ComServerRegistration.UnregisterComServerInRegistry(
                    "{A94ECF12-8DA4-4A1D-9034-6D6F84E8293E}", "UlaaUpdateAssistant.UpdaterCom", "{BC4A8D45-25CD-4FA6-865E-0C18D16F7543}");

                RunSc(rmArgs);
                Program.Log("Service " + serviceName + " deleted");
            }
            catch (Exception ex)
            {
                Program.Log(ex.Message);
            }
        }
    }
}
