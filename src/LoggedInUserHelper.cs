/*
 * Reads the user name of the active console session through the Terminal Services API. It returns
 * "SYSTEM" when the name is empty, the query fails or an exception occurs, so callers treat that
 * string as meaning there is no interactive user.
 */
using System;
using System.Runtime.InteropServices;

namespace UlaaUpdateAssistant
{
    class LoggedInUserHelper
    {
        enum WTS_INFO_CLASS
        {
            WTSUserName = 5
        }

        [DllImport("Wtsapi32.dll")]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("Wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("Kernel32.dll")]
        static extern int WTSGetActiveConsoleSessionId();

        public static string GetLoggedInUserName()
        {
            try
            {
                int sessionId = WTSGetActiveConsoleSessionId();
                // IntPtr.Zero selects the local server. The API allocates the returned buffer, and
                // it must be released with WTSFreeMemory.
                if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, out IntPtr userNamePtr, out _))
                {
                    string userName = Marshal.PtrToStringAnsi(userNamePtr);
                    Program.Log($"Active Logged-in User: {userName}");
                    // The buffer is freed only after the name has been copied into a managed
                    // string.
                    WTSFreeMemory(userNamePtr);
                    return string.IsNullOrEmpty(userName) ? "SYSTEM" : userName;
                }
            }
            catch (Exception ex)
            {
                Program.Log($"Error querying active user session: {ex.Message}");
            }
            return "SYSTEM";
        }
    }
}
