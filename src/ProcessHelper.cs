/*
 * Process helpers for the updater. They end other processes running a given executable, or running
 * under a given name in session 0, and keep one instance per executable path with a machine-wide
 * named mutex. They also start hidden cmd.exe commands that keep running after this process exits,
 * such as a delayed directory removal. Failures to inspect or kill a process, or to start cmd.exe,
 * are logged and skipped. EnsureSingleInstance instead ends this process when the mutex is already
 * held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace UlaaUpdateAssistant
{
    static class ProcessHelper
    {
        // Held for the life of the process.
        private static Mutex? singleInstanceMutex;

        public static void KillAllProcessesWithPathExceptCurrent(string exePath)
        {
            // Normalises a relative or dotted path so it can match MainModule.FileName exactly.
            string fullPath = Path.GetFullPath(exePath);
            int currentId = Process.GetCurrentProcess().Id;

            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    if (process.Id == currentId)
                    {
                        continue;
                    }

                    string? fileName;
                    try
                    {
                        // MainModule throws for processes of other users and for system processes.
                        fileName = process.MainModule?.FileName;
                    }
                    catch
                    {
                        continue;
                    }

                    // A null file name never matches, and the comparison ignores case as Windows
                    // paths do.
                    if (!string.Equals(fileName, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        process.Kill();
                        // Waits at most five seconds; the result is not checked, so the log line
                        // follows even if the process is still exiting.
                        process.WaitForExit(5000);
                        Program.Log("Killed process " + process.Id + " (" + fullPath + ")");
                    }
                    catch (Exception ex)
                    {
                        Program.Log("Error killing process " + process.Id + " (" + fullPath + "): " + ex.Message);
                    }
                }
            }
        }

        // One instance per executable path; another one exits.
        public static void EnsureSingleInstance()
        {
            // Lowercasing makes differently cased spellings of the same path map to one mutex.
            string path = Path.GetFullPath(Application.ExecutablePath).ToLowerInvariant();
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                // The 64-character hex hash keeps backslashes out of the mutex name, where only
                // the Global\ prefix may contain one.
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path))).Replace("-", "");
            }

            // The Global\ namespace spans sessions, so a copy running as SYSTEM and one running in
            // a user session exclude each other.
            singleInstanceMutex = new Mutex(false, "Global\\UlaaUpdateAssistant_" + hash);
            bool acquired;
            try
            {
                // A zero timeout tests the mutex without blocking.
                acquired = singleInstanceMutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means its previous owner ended without releasing it;
                // ownership passes to this process.
                acquired = true;
            }

            if (!acquired)
            {
                Program.Log("Another instance of " + path + " is already running. Exiting.");
                Environment.Exit(0);
            }
        }

        // Processes of that name in session 0 (started as SYSTEM by the installer).
        public static void KillSession0Processes(string processName)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    try
                    {
                        // SessionId can throw for a process that has just exited; the catch logs
                        // it and moves to the next process.
                        if (process.SessionId == 0)
                        {
                            process.Kill();
                            Program.Log("Killed session 0 process " + processName + " (" + process.Id + ")");
                        }
                    }
                    catch (Exception ex)
                    {
                        Program.Log("Error killing session 0 process " + processName + " (" + process.Id + "): " + ex.Message);
                    }
                }
            }
        }

        // Removes dir after delaySeconds from a detached cmd.exe, unless ownerCheckCommand succeeds then.
        public static void ScheduleDeferredDirectoryCleanup(string dir, int delaySeconds, string? ownerCheckCommand)
        {
            string remove = $"rmdir /s /q \"{dir}\"";
            if (ownerCheckCommand != null)
            {
                // || runs the removal only when the check command exits non-zero. For example,
                // with check X and a 30-second delay, the command becomes: timeout /t 30 /nobreak
                // >nul & (X >nul 2>&1 || rmdir /s /q "dir").
                remove = $"({ownerCheckCommand} >nul 2>&1 || {remove})";
            }
            // & runs the removal after the timeout whatever the timeout's exit code, so the
            // directory goes even if no console is attached.
            StartDetachedCmd($"timeout /t {delaySeconds} /nobreak >nul & {remove}");
        }

        // Starts a hidden cmd.exe /c that outlives this process; a failure to start is logged.
        internal static void StartDetachedCmd(string command)
        {
            try
            {
                using Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                    Arguments = "/c " + command,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // Disposing the Process object only frees this process's handle; cmd.exe keeps
                // running.
                Program.Log("Started deferred command: " + command);
            }
            catch (Exception ex)
            {
                Program.Log("Error starting deferred command '" + command + "': " + ex.Message);
            }
        }
    }
}
