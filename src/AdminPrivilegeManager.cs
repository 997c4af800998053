/*
 * Checks whether the process token is in the Administrators role. If it is not, it relaunches the
 * same executable through the shell's elevation prompt with the install and system-level switches,
 * then ends the current process. Errors from either step are logged and rethrown as a new
 * exception that carries only the message.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace UlaaUpdateAssistant
{
    class AdminPrivilegeManager
    {
        public static bool IsRunningAsAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // This tests the token the process actually holds. Under UAC, an administrator's
                // filtered token is not in this role, so the check returns false until the process
                // is elevated.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }


        public static void ElevateAdminPrivilege()
        {
            try
            {
                if (!IsRunningAsAdmin())
                {
                    string[] args = new string[]
                    {
                        Constants.InstallArgs,
                        Constants.SystemLevelArgs,
                    };
                    // The relaunch always asks for a system-level install, whatever arguments this
                    // process received.
                    ExecuteExeWithElevation(Application.ExecutablePath, string.Join(" ", args));

                }
            }
            catch (Exception ex)
            {
                Program.Log($"Error: {ex.Message}");
                throw new Exception("Exception occured in elevate permission : " + ex.Message);
            }
        }

        public static void ExecuteExeWithElevation(string exe, string args)
        {
            try
            {

                // UseShellExecute must be true for the "runas" verb to bring up the elevation
                // prompt.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    Verb = "runas"
                };
                Program.Log("Start installing exe " + exe + " with elevated privilege");
                using (Process.Start(startInfo))
                {
                    // The process exits as soon as the elevated copy starts, so only that copy
                    // continues. If the prompt is declined, Process.Start throws and the catch
                    // rethrows.
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

    }
}
