using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace UlaaUpdateAssistant;

/// <summary>
/// Runs a delegate under the interactively logged-on user's identity when
/// the process is hosted by a SYSTEM-context Windows Service.
///
/// A service running as SYSTEM has no user profile or user session of its own.
/// Impersonating the interactive user's token for one block gives the
/// session user's context instead of running as SYSTEM.
///
/// Why WTS token API + WindowsIdentity.RunImpersonated (not CreateProcessAsUser):
/// we need to invoke an in-process callback, not spawn a process.
/// WindowsIdentity is the documented, supported way to impersonate an access
/// token in .NET.
/// </summary>
internal class UserImpersonation
{
    #region Native interop

    /// <summary>
    /// Retrieves the current access token for the interactive session user.
    /// Requires the calling service to be running as SYSTEM (LocalSystem).
    /// </summary>
    [DllImport("Wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

    [DllImport("Kernel32.dll")]
    private static extern int WTSGetActiveConsoleSessionId();

    [DllImport("Kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr hObject);

    #endregion

    /// <summary>
    /// Executes <paramref name="action"/> under the identity of the interactively
    /// logged-on user, derived from the current WTS console session token.
    /// Returns true if the action completed, false if impersonation could not be
    /// established (no active user session, or the token query failed).
    ///
    /// When the calling process is not running as SYSTEM, the action runs
    /// directly.
    /// </summary>
    public static bool RunAsInteractiveUser(Action action)
    {
        if (!IsRunningAsSystem())
        {
            // Not in the service context; the delegate already runs as the
            // current identity. Just execute it.
            action();
            // True here means the action ran, not that impersonation happened.
            return true;
        }

        // Starts at zero so the finally block closes nothing when no token was obtained.
        IntPtr token = IntPtr.Zero;
        try
        {
            int sessionId = WTSGetActiveConsoleSessionId();
            // The API returns 0xFFFFFFFF when no session is attached to the console, which reads
            // as -1 through the int return type.
            if (sessionId < 0)
            {
                // No session attached to the physical console; treat as a soft skip.
                Program.Log("Impersonation skipped: no active console session.");
                return false;
            }

            if (!WTSQueryUserToken((uint)sessionId, out token) || token == IntPtr.Zero)
            {
                // Read right after the failed call, before other calls can overwrite the thread's
                // last-error value.
                int error = Marshal.GetLastWin32Error();
                Program.Log($"Impersonation failed: WTSQueryUserToken error {error} " +
                    $"({new System.ComponentModel.Win32Exception(error).Message}). " +
                    "Operation skipped.");
                return false;
            }

            // Wrap the OS-allocated HANDLE in a disposable safe-handle type,
            // which takes ownership of the HANDLE for disposal.
            using var userToken = new SafeAccessTokenHandle(token);

            // Ownership of the native token now belongs to the safe-handle wrapper.
            token = IntPtr.Zero;

            // WindowsIdentity.RunImpersonated swaps the thread identity to the
            // user's token for the duration of the action, then reverts.
            WindowsIdentity.RunImpersonated(userToken, action);
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions thrown by the action itself also end here and are reported as false.
            Program.Log("Error running operation as interactive user: " + ex.Message);
            return false;
        }
        finally
        {
            // Only non-zero if the token was obtained but never handed to the safe handle, so it
            // is closed exactly once.
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    /// <summary>
    /// Indicates whether this process is running as the LocalSystem SYSTEM
    /// account (S-1-5-18), i.e. the installed Windows Service context.
    /// </summary>
    public static bool IsRunningAsSystem()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // S-1-5-18 is LocalSystem.
            return identity.IsSystem;
        }
        catch (Exception ex)
        {
            Program.Log("Error determining current identity: " + ex.Message);
            // If the identity cannot be read, the process is treated as SYSTEM, so the caller
            // takes the token path instead of running the action directly.
            return true;
        }
    }
}
