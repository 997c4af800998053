using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace UlaaUpdateAssistant
{
    /// <summary>
    /// Resolves the physical profile folders for whichever interactive user is logged in to the active console session.
    ///
    /// 1. Interactive user token: WTSQueryUserToken impersonation + SHGetKnownFolderPath called by the service.
    /// 2. (Fallback)ProfileList registry: Resolve each user session profile path from register.
    /// </summary>
    internal static class KnownFolderHelper
    {
        // {F1B32785-6FBA-4FCF-9D55-7B8E7F157091}
        public static readonly Guid LocalAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
        // {3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}
        public static readonly Guid RoamingAppData = new Guid("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D");

        /// <summary>
        /// Returns the path even if the folder does not exist yet; callers check Directory.Exists
        /// themselves.
        /// </summary>
        private const uint KF_FLAG_DONT_VERIFY = 0x00004000;

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("Kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        // Returns the physical folder path for the supplied known folder GUID, resolved against the logged-in user's user token.
        public static string GetConsoleUserFolder(Guid folderId)
        {
            IntPtr userToken = IntPtr.Zero;
            IntPtr pathPtr = IntPtr.Zero;
            try
            {
                // When not running as SYSTEM, userToken stays zero, so the path resolves for the
                // calling user.
                if (UserImpersonation.IsRunningAsSystem())
                {
                    // No attached console session comes back as 0xFFFFFFFF, which reads as -1 in
                    // this int signature.
                    int sessionId = WTSGetActiveConsoleSessionId();
                    // WTSQueryUserToken only succeeds for a LocalSystem caller, which is why it is
                    // reached only under SYSTEM.
                    if (sessionId < 0 || !WTSQueryUserToken((uint)sessionId, out userToken) || userToken == IntPtr.Zero)
                    {
                        return null;
                    }
                }

                Guid guid = folderId;
                if (SHGetKnownFolderPath(ref guid, KF_FLAG_DONT_VERIFY, userToken, out pathPtr) != 0 || pathPtr == IntPtr.Zero)
                {
                    return null;
                }

                return Marshal.PtrToStringUni(pathPtr);
            }
            catch (Exception ex)
            {
                Program.Log($"Known folder lookup failed: {ex.Message}");
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns. The shell-allocated string is
                // freed with FreeCoTaskMem and the token handle is closed.
                if (pathPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pathPtr);
                }
                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }
            }
        }


        // Resolves a user profile directory from its SID via Windows' ProfileList registry key,
        // which tracks every profile folder on the machine regardless of whether it is loaded in HKEY_USERS.
        public static string GetProfileDirectoryFromSid(string sid)
        {
            try
            {
                using (RegistryKey profileKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid))
                {
                    string profilePath = profileKey?.GetValue("ProfileImagePath") as string;
                    // A missing key, a missing value or an empty value all return null.
                    return string.IsNullOrEmpty(profilePath) ? null : Environment.ExpandEnvironmentVariables(profilePath);
                }
            }
            catch (Exception ex)
            {
                Program.Log($"ProfileList lookup failed for {sid}: {ex.Message}");
                return null;
            }
        }
    }
}
