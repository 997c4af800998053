/*
 * Registers and removes a local COM server in the 64-bit HKLM classes hive. Registration writes a
 * CLSID entry that points at the executable, a ProgID that maps back to the CLSID, and an AppID
 * that binds activation to a named Windows service running as SYSTEM. After each of the three keys
 * is created, its ACL is widened so Everyone can read it. The AppID also receives binary security
 * descriptors built from DACLs for access and launch rights. Every failure is caught and logged
 * rather than thrown, so callers cannot tell a partial registration from a complete one.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace UlaaUpdateAssistant
{
    class ComServerRegistration
    {
        /*legacy apphost comserver registration*/
        public static void RegisterComServerInRegistry(string exePath, string clsid, string progId, string appId)
        {
            string registryKeyPath = $@"SOFTWARE\Classes\CLSID\{clsid}";
            string progIdRegistryKeyPath = $@"SOFTWARE\Classes\{progId}";
            string appIdRegistryKeyPath = $@"SOFTWARE\Classes\AppID\{appId}";

            try
            {
                // The 64-bit view is opened explicitly, so even a 32-bit process writes to the
                // native hive rather than the redirected WOW6432Node branch.
                using (RegistryKey classKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {

                    using (RegistryKey key = classKey.CreateSubKey(registryKeyPath))
                    {
                        // The permissions are applied before any subkey exists, so the
                        // container-inherit rule reaches LocalServer32 when it is created below.
                        SetRegistryPermissions(registryKeyPath);
                        key.SetValue("", progId);
                        key.SetValue("AppID", appId);

                        using (RegistryKey serverKey = key.CreateSubKey("LocalServer32"))
                        {

                            // The path is wrapped in quotes so that an install folder containing
                            // spaces, such as one under Program Files, is read as a single
                            // command.
                            serverKey.SetValue("", $"\"{exePath}\"");
                            serverKey.SetValue("AppID", appId);
                        }
                    }

                    using (RegistryKey progIdKey = classKey.CreateSubKey(progIdRegistryKeyPath))
                    {
                        SetRegistryPermissions(progIdRegistryKeyPath);
                        progIdKey.SetValue("", progId);
                        // This subkey lets a ProgID lookup resolve back to the class registered
                        // above.
                        using (RegistryKey clsidKey = progIdKey.CreateSubKey("CLSID"))
                        {
                            clsidKey.SetValue("", clsid);
                        }
                    }

                    using (RegistryKey appIdKey = classKey.CreateSubKey(appIdRegistryKeyPath))
                    {
                        SetRegistryPermissions(appIdRegistryKeyPath);
                        appIdKey.SetValue("", "Ulaa COM server");
                        // LocalService tells COM to serve this class from the named Windows
                        // service rather than by launching the LocalServer32 executable.
                        appIdKey.SetValue("LocalService", Constants.UlaaUpdaterServiceName);
                        // The value is stored as a DWORD. Packet privacy requires callers to use
                        // encrypted, integrity-checked calls.
                        appIdKey.SetValue("AuthenticationLevel", (int)UpdaterService.RpcAuthnLevel.PacketPrivacy, RegistryValueKind.DWord);
                        appIdKey.SetValue("AccessPermission", GetAccessPermission(), RegistryValueKind.Binary);
                        appIdKey.SetValue("LaunchPermission", GetLaunchPermission(), RegistryValueKind.Binary);
                        appIdKey.SetValue("RunAs", @"NT AUTHORITY\SYSTEM");
                    }
                }
                Program.Log("COM Server registered successfully in 64-bit registry.");
            }
            catch (Exception ex)
            {
                Program.Log("Error registering COM Server: " + ex.Message);
            }
        }

        /*For legacy apphost comserver registration*/
        public static void UnregisterComServerInRegistry(string clsid, string progId, string appId)
        {
            string registryKeyPath = $@"SOFTWARE\Classes\CLSID\{clsid}";
            string progIdRegistryKeyPath = $@"SOFTWARE\Classes\{progId}";
            string appIdRegistryKeyPath = $@"SOFTWARE\Classes\AppID\{appId}";

            try
            {
                using (RegistryKey classKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {

                    // Passing false suppresses the exception for a missing key. Unregistering
                    // twice, or after a partial registration, therefore still reaches all three
                    // deletes.
                    classKey.DeleteSubKeyTree(registryKeyPath, false);
                    classKey.DeleteSubKeyTree(progIdRegistryKeyPath, false);
                    classKey.DeleteSubKeyTree(appIdRegistryKeyPath, false);
                }
                Program.Log("COM Server unregistered successfully from 64-bit registry.");
            }
            catch (Exception ex)
            {
                Program.Log("Error unregistering COM Server: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the key by path through the default registry view and grants Everyone ExecuteKey
        /// rights, inherited by subkeys. A missing key is skipped silently, and any failure is only
        /// logged.
        /// </summary>
        private static void SetRegistryPermissions(string registryKeyPath)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(registryKeyPath, true))
                {
                    if (key != null)
                    {
                        var accessControl = key.GetAccessControl();
                        var rule = new RegistryAccessRule(
                            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                            RegistryRights.ExecuteKey,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow
                            );

                        accessControl.AddAccessRule(rule);
                        // Passing false keeps the parent key's inheritable entries in force. The
                        // second argument is ignored while protection is off.
                        accessControl.SetAccessRuleProtection(false, true);
                        key.SetAccessControl(accessControl);
                        Program.Log("Permission set to everyone for " + registryKeyPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log($"Error setting registry permissions: " + ex.Message);
            }
        }

        private static byte[] GetAccessPermission()
        {
            // Create a discretionary ACL with ACLs per the Constants.cs
            // 0x00020001 = World
            // 0x00020001 = Authenticated Users
            // 0x001F0003 = SYSTEM → Full Control
            var dacl = new DiscretionaryAcl(false, false, 3); // Add three access control entries

            var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null); // World SID (Everyone)
            // Everyone and Authenticated Users receive the same combined mask, so an authenticated
            // caller matches two allow entries with identical rights.
            dacl.AddAccess(AccessControlType.Allow, worldSid, Constants.ExecuteAccess | Constants.ReadAccess, InheritanceFlags.None, PropagationFlags.None);

            var authenticatedUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null); // Authenticated Users SID
            dacl.AddAccess(AccessControlType.Allow, authenticatedUsersSid, Constants.ExecuteAccess | Constants.ReadAccess, InheritanceFlags.None, PropagationFlags.None);

            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null); // SYSTEM SID
            dacl.AddAccess(AccessControlType.Allow, systemSid, Constants.FullControl, InheritanceFlags.None, PropagationFlags.None);

            return ToBinarySecurityDescriptor(dacl, "AccessPermission");
        }

        /// <summary>
        /// All four entries use the same mask, so they differ only in which callers they cover. A
        /// caller that matches several of them gains no extra rights.
        /// </summary>
        private static byte[] GetLaunchPermission()
        {
            // Create a discretionary ACL with ACLs per the Constants.cs
            // 0x0000000B = SYSTEM → Execute, Local Launch, Local Activation
            // 0x0000000B = Administrators → Execute, Local Launch, Local Activation
            // 0x0000000B = Interactive → Execute, Local Launch, Local Activation
            // 0x0000000B = Authenticated Users → Execute, Local Launch, Local Activation
            var dacl = new DiscretionaryAcl(false, false, 4); // Add four access control entries

            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null); // SYSTEM SID
            dacl.AddAccess(AccessControlType.Allow, systemSid, Constants.ComLocalLaunchAndActivate, InheritanceFlags.None, PropagationFlags.None);

            var builtinSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null); // BUILTIN\Administrators SID
            dacl.AddAccess(AccessControlType.Allow, builtinSid, Constants.ComLocalLaunchAndActivate, InheritanceFlags.None, PropagationFlags.None);

            var interactiveSid = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null); // Interactive user SID
            dacl.AddAccess(AccessControlType.Allow, interactiveSid, Constants.ComLocalLaunchAndActivate, InheritanceFlags.None, PropagationFlags.None);

            var authenticatedUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null); // Authenticated user SID
            dacl.AddAccess(AccessControlType.Allow, authenticatedUsersSid, Constants.ComLocalLaunchAndActivate, InheritanceFlags.None, PropagationFlags.None);

            return ToBinarySecurityDescriptor(dacl, "LaunchPermission");
        }

        /// <summary>
        /// Wraps a DACL in a descriptor owned by Administrators, with Administrators also as the
        /// group and no SACL. It then serializes the descriptor to the self-relative byte layout
        /// stored in the AppID values. The SDDL form is logged so the written rights can be checked
        /// afterwards, and the label only names that log line.
        /// </summary>
        private static byte[] ToBinarySecurityDescriptor(DiscretionaryAcl dacl, string label)
        {
            var builtinAdminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var descriptor = new CommonSecurityDescriptor(
                false,
                false,
                ControlFlags.DiscretionaryAclPresent,
                builtinAdminSid,
                builtinAdminSid,
                null,
                dacl
            );

            // BinaryLength sizes the buffer exactly, and GetBinaryForm fills it from offset 0.
            byte[] binaryDescriptor = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(binaryDescriptor, 0);

            Program.Log($"{label} Descriptor: {descriptor.GetSddlForm(AccessControlSections.All)}");
            return binaryDescriptor;
        }
    }
}
