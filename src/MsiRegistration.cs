/*
 * Keeps the registry records that Windows Installer and Add/Remove Programs hold for the product
 * in step with a binary that updates itself. It writes or removes the per-user Uninstall entry,
 * sets DisplayVersion, DisplayIcon and InstallLocation on entries the MSI created, and deletes
 * per-user, component-client and Uninstall entries whose product is gone. An entry counts as ours
 * in one of two ways: its DisplayName and Publisher match the constants (OwnedProductCodes), or it
 * is listed under the upgrade code's key, whose value names are packed GUIDs converted by PackGuid
 * and UnpackGuid. Each public method catches and logs its own exceptions, so a registry error
 * never reaches the caller, but it also ends that method's loop early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace UlaaUpdateAssistant
{
    static class MsiRegistration
    {
        /// <summary>
        /// Opened under HKLM. Registry key names are case-insensitive, so this path and
        /// UserUninstallKeyPath differ only in the hive each is opened under.
        /// </summary>
        private const string MachineUninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string UserUninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// UserData key for SID S-1-5-18. RemoveOrphanComponentClients and RemoveOrphanArpEntries
        /// look up its Products and Components subkeys.
        /// </summary>
        private const string SystemUserDataPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18";

        // Add/Remove Programs entry of the per-user install.
        public static void WriteUserLevelArpEntry(string version, string exePath, string? productCode)
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so a repeated call overwrites
                // the values in place instead of failing.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Constants.UserLevelArpKeyPath))
                {
                    key.SetValue("DisplayName", Constants.MsiProductDisplayName);
                    key.SetValue("DisplayVersion", version);
                    key.SetValue("Publisher", Constants.MsiManufacturer);
                    key.SetValue("DisplayIcon", exePath);
                    key.SetValue("InstallLocation", Path.GetDirectoryName(exePath));
                    // NoModify and NoRepair hide the Modify and Repair choices for this entry in
                    // Add/Remove Programs.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // Guid.Parse accepts the product code with or without braces and dashes. It
                    // throws FormatException on anything else; the catch below then logs it, and
                    // the key keeps the values set above but gets no UninstallString.
                    key.SetValue("UninstallString", productCode != null
                        ? "MsiExec.exe /X" + Guid.Parse(productCode).ToString("B").ToUpperInvariant()
                        : $"\"{exePath}\" --uninstall --user-level");
                }
                Program.Log("User level Add/Remove Programs entry written (" + version + ")");
            }
            catch (Exception ex)
            {
                Program.Log("Error writing user level Add/Remove Programs entry: " + ex.Message);
            }
        }

        public static void RemoveUserLevelArpEntry()
        {
            try
            {
                // Passing false makes a missing key a no-op rather than an exception, so this is
                // safe to call when nothing was written.
                Registry.CurrentUser.DeleteSubKeyTree(Constants.UserLevelArpKeyPath, false);
                Program.Log("User level Add/Remove Programs entry removed");
            }
            catch (Exception ex)
            {
                Program.Log("Error removing user level Add/Remove Programs entry: " + ex.Message);
            }
        }

        // DisplayVersion of our entries in that hive: the user entry and our Uninstall\{ProductCode} entries.
        public static void UpdateDisplayVersion(bool isSystemLevel, string version)
        {
            // An empty or null version returns before any registry access, so existing
            // DisplayVersion values stay as they are.
            if (string.IsNullOrEmpty(version))
            {
                return;
            }

            try
            {
                using RegistryKey hive = Utils.OpenHive(isSystemLevel);
                // Only the per-user hive has the entry written by WriteUserLevelArpEntry; at
                // system level, only MSI-created entries are updated.
                if (!isSystemLevel)
                {
                    using RegistryKey? userEntry = hive.OpenSubKey(Constants.UserLevelArpKeyPath, true);
                    // OpenSubKey returns null for a missing entry, so a missing per-user entry is
                    // skipped, not created.
                    userEntry?.SetValue("DisplayVersion", version);
                }

                string uninstallPath = isSystemLevel ? MachineUninstallKeyPath : UserUninstallKeyPath;
                // OwnedProductCodes is a lazy iterator, so its Uninstall handle stays open while
                // this loop writes to the subkeys it yields.
                foreach (string code in OwnedProductCodes(hive, uninstallPath))
                {
                    using RegistryKey? entry = hive.OpenSubKey(uninstallPath + "\\" + code, true);
                    entry?.SetValue("DisplayVersion", version);
                }
                Program.Log("Add/Remove Programs DisplayVersion set to " + version);
            }
            catch (Exception ex)
            {
                Program.Log("Error updating Add/Remove Programs DisplayVersion: " + ex.Message);
            }
        }

        // Points the Uninstall entries of every product under our upgrade code at the self-updated binary.
        public static void ReconcileLegacyProducts(bool isSystemLevel, string installedExe, string version)
        {
            try
            {
                using RegistryKey hive = Utils.OpenHive(isSystemLevel);
                // Per-machine and per-user installs record upgrade codes in different places. The
                // trailing backslash lets the packed code be appended directly.
                string upgradeCodesPath = isSystemLevel
                    ? @"SOFTWARE\Classes\Installer\UpgradeCodes\"
                    : @"Software\Microsoft\Installer\UpgradeCodes\";
                string uninstallPath = isSystemLevel ? MachineUninstallKeyPath : UserUninstallKeyPath;

                using RegistryKey? upgradeKey = hive.OpenSubKey(upgradeCodesPath + PackGuid(Constants.MsiUpgradeCode));
                // No key for our upgrade code means no MSI product is registered in this hive, so
                // there is nothing to reconcile.
                if (upgradeKey == null)
                {
                    return;
                }

                // Each value name under the upgrade-code key is a packed product code; the values
                // themselves are not read.
                foreach (string packedProduct in upgradeKey.GetValueNames())
                {
                    // UnpackGuid yields the braced uppercase form used as the Uninstall subkey
                    // name. A value name that is not 32 hex digits throws here and ends the loop
                    // in the catch.
                    string code = UnpackGuid(packedProduct);
                    using RegistryKey? entry = hive.OpenSubKey(uninstallPath + "\\" + code, true);
                    if (entry == null)
                    {
                        continue;
                    }

                    // An empty version leaves DisplayVersion untouched, but the icon and location
                    // below are still pointed at installedExe.
                    if (!string.IsNullOrEmpty(version))
                    {
                        entry.SetValue("DisplayVersion", version);
                    }
                    entry.SetValue("DisplayIcon", installedExe);
                    entry.SetValue("InstallLocation", Path.GetDirectoryName(installedExe));
                    Program.Log("Add/Remove Programs entry " + code + " reconciled with " + installedExe);
                }
            }
            catch (Exception ex)
            {
                Program.Log("Error reconciling legacy MSI products: " + ex.Message);
            }
        }

        // After a system-level MSI install, the per-user entries of every user are stale.
        public static void RemoveStalePerUserRegistrations()
        {
            try
            {
                // HKEY_USERS lists only loaded profile hives, so users who are not loaded keep
                // their entry. Names such as <SID>_Classes simply have no such subkey and are
                // skipped.
                foreach (string sid in Registry.Users.GetSubKeyNames())
                {
                    string path = sid + "\\" + Constants.UserLevelArpKeyPath;
                    // The existence check has its own using block so the handle is closed before
                    // the tree is deleted.
                    using (RegistryKey? key = Registry.Users.OpenSubKey(path))
                    {
                        if (key == null)
                        {
                            continue;
                        }
                    }
                    Registry.Users.DeleteSubKeyTree(path, false);
                    Program.Log("Stale per-user Add/Remove Programs entry removed for " + sid);
                }
            }
            catch (Exception ex)
            {
                Program.Log("Error removing stale per-user registrations: " + ex.Message);
            }
        }

        // Client values of our components whose product is no longer registered; empty component keys go too.
        public static void RemoveOrphanComponentClients()
        {
            try
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                foreach (string component in Constants.MsiComponentGuids)
                {
                    string componentPath = SystemUserDataPath + @"\Components\" + PackGuid(component);
                    // Set inside the using block but acted on after it, so the component key is
                    // closed before it is deleted.
                    bool empty;
                    using (RegistryKey? key = hklm.OpenSubKey(componentPath, true))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        // Each value name is a packed product code. A client counts as orphaned
                        // when no Products key with that name exists under the same UserData root.
                        foreach (string packedProduct in key.GetValueNames())
                        {
                            using RegistryKey? product = hklm.OpenSubKey(SystemUserDataPath + @"\Products\" + packedProduct);
                            if (product == null)
                            {
                                key.DeleteValue(packedProduct, false);
                                Program.Log("Orphan client " + packedProduct + " removed from component " + component);
                            }
                        }
                        // Counted after the deletions above, so a component whose clients were all
                        // orphans is removed in this same pass.
                        empty = key.ValueCount == 0 && key.SubKeyCount == 0;
                    }

                    if (empty)
                    {
                        // DeleteSubKey is not recursive, and the empty check guarantees there are
                        // no subkeys. Passing false ignores a key that has already gone.
                        hklm.DeleteSubKey(componentPath, false);
                        Program.Log("Empty component " + component + " removed");
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log("Error removing orphan component clients: " + ex.Message);
            }
        }

        // Our HKLM Uninstall\{code} entries whose product Windows Installer no longer knows.
        public static void RemoveOrphanArpEntries()
        {
            try
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // Format "B" gives lowercase braced text, while OwnedProductCodes returns the
                // stored names; the comparison below ignores case.
                string? currentProduct = Program.MsiProductCode != null
                    ? Guid.Parse(Program.MsiProductCode).ToString("B")
                    : null;

                // ToList runs the iterator to its end, which closes its Uninstall handle before
                // any entry is deleted.
                foreach (string code in OwnedProductCodes(hklm, MachineUninstallKeyPath).ToList())
                {
                    // The product this process was installed with is never removed, whatever its
                    // Installer registration looks like.
                    if (string.Equals(code, currentProduct, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string packed = PackGuid(code);
                    using (RegistryKey? product = hklm.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\" + packed))
                    using (RegistryKey? userDataProduct = hklm.OpenSubKey(SystemUserDataPath + @"\Products\" + packed))
                    {
                        // A product registered in either Installer location still counts as
                        // present; only entries missing from both are removed.
                        if (product != null || userDataProduct != null)
                        {
                            continue;
                        }
                    }

                    hklm.DeleteSubKeyTree(MachineUninstallKeyPath + "\\" + code, false);
                    Program.Log("Orphan Add/Remove Programs entry " + code + " removed");
                }
            }
            catch (Exception ex)
            {
                Program.Log("Error removing orphan Add/Remove Programs entries: " + ex.Message);
            }
        }

        // Names of the Uninstall\{ProductCode} subkeys whose DisplayName and Publisher are ours.
        private static IEnumerable<string> OwnedProductCodes(RegistryKey hive, string uninstallPath)
        {
            using RegistryKey? uninstall = hive.OpenSubKey(uninstallPath);
            // A missing Uninstall key yields an empty sequence instead of throwing.
            if (uninstall == null)
            {
                yield break;
            }

            foreach (string name in uninstall.GetSubKeyNames())
            {
                // Only names such as {GUID} are examined, so non-MSI entries like plain
                // application names are skipped cheaply.
                if (!name.StartsWith("{") || !Guid.TryParse(name, out _))
                {
                    continue;
                }

                using RegistryKey? entry = uninstall.OpenSubKey(name);
                // as string turns a missing or non-string value into null, which fails the
                // case-sensitive Equals, so such entries are not ours.
                if (entry != null &&
                    Constants.MsiProductDisplayName.Equals(entry.GetValue("DisplayName") as string) &&
                    Constants.MsiManufacturer.Equals(entry.GetValue("Publisher") as string))
                {
                    yield return name;
                }
            }
        }

        // Windows Installer's packed GUID: the first three groups reversed, then each byte's two digits swapped.
        private static string PackGuid(string guid)
        {
            // Worked example: 12345678-ABCD-EF01-2345-6789ABCDEF01 gives hex
            // 12345678ABCDEF0123456789ABCDEF01. The groups 12345678, ABCD and EF01 become
            // 87654321, DCBA and 10FE. Pairs 23 45 67 89 AB CD EF 01 become 32 54 76 98 BA DC FE
            // 10. The result is 87654321DCBA10FE32547698BADCFE10.
            string hex = Guid.Parse(guid).ToString("N").ToUpperInvariant();
            var packed = new StringBuilder(32);
            // LINQ Reverse on a string yields chars; ToArray lets StringBuilder append them as one
            // char array.
            packed.Append(hex.Substring(0, 8).Reverse().ToArray());
            packed.Append(hex.Substring(8, 4).Reverse().ToArray());
            packed.Append(hex.Substring(12, 4).Reverse().ToArray());
            // The last 16 digits are handled as 8 bytes, each with its two digits swapped but kept
            // in place.
            for (int i = 16; i < 32; i += 2)
            {
                packed.Append(hex[i + 1]).Append(hex[i]);
            }
            return packed.ToString();
        }

        // Packing is its own inverse; the result is read back as {GUID}.
        private static string UnpackGuid(string packed)
        {
            // Example: 87654321DCBA10FE32547698BADCFE10 packs back to
            // 12345678ABCDEF0123456789ABCDEF01, which is returned as
            // {12345678-ABCD-EF01-2345-6789ABCDEF01}.
            return Guid.Parse(PackGuid(packed)).ToString("B").ToUpperInvariant();
        }
    }
}
