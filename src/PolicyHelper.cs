/*
 * Reads the machine policy that turns off automatic updates from the 64-bit HKLM view.
 */
using System;
using Microsoft.Win32;

namespace UlaaUpdateAssistant
{
    class PolicyHelper
    {
        // True when the administrator set HKLM\<PolicyPath> DisableAutoUpdate = 1 (DWORD).
        public static bool IsAutoUpdateDisabledByPolicy()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey? policyKey = baseKey.OpenSubKey(Constants.PolicyPath))
                {
                    // A REG_DWORD value comes back as int. A missing key or value, a string or
                    // QWORD value, or any number other than 1 means not disabled.
                    return policyKey?.GetValue(Constants.DisableAutoUpdateKeyName) is int value && value == 1;
                }
            }
            catch (Exception ex)
            {
                // A read error is treated as no policy set.
                Program.Log("Error reading the auto update policy: " + ex.Message);
                return false;
            }
        }
    }
}
