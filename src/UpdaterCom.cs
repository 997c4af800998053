/*
 * A COM-visible object, registered by UpdaterService's class factory, that offers two operations
 * to callers in other processes. RenameUlaaExecutables swaps newly placed executables into the
 * paths defined in Constants. RestartUpdaterService checks policy, takes the external update-cycle
 * lock through TryBeginExternalUpdateCycle, and runs the installation on a background task that
 * releases the lock through EndExternalUpdateCycle whether it succeeds or fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace UlaaUpdateAssistant
{
    [ComVisible(true)]
    [Guid("A94ECF12-8DA4-4A1D-9034-6D6F84E8293E")] //  unique GUID
    [ClassInterface(ClassInterfaceType.None)]
    public class UpdaterCom : IUpdaterCom
    {
   
        /// <summary>
        /// Leftover old copies are deleted first because File.Move throws when its destination
        /// exists. The swap runs only when all four files (new and current, for both the browser
        /// exe and the proxy) exist; otherwise nothing is renamed and false is returned.
        /// </summary>
        public bool RenameUlaaExecutables()
        {
            try
            {
                
                // Delete old executables if they exist
                if (File.Exists(Constants.OldUlaaExePath))
                {
                    File.Delete(Constants.OldUlaaExePath);
                }
                // Delete old ChromeProxy executables if they exist
                if (File.Exists(Constants.OldChromeProxyExePath))
                {
                    File.Delete(Constants.OldChromeProxyExePath);
                }

                // Rename new executables
                if (File.Exists(Constants.NewUlaaExePath) && File.Exists(Constants.NewChromeProxyExePath) &&
                    File.Exists(Constants.UlaaExePath) && File.Exists(Constants.ChromeProxyExePath))
                {

                    // Order matters: each current file must be moved aside to its old name before
                    // the new file can take the current name.
                    File.Move(Constants.UlaaExePath, Constants.OldUlaaExePath);
                    File.Move(Constants.NewUlaaExePath, Constants.UlaaExePath);//Rename Updated Ulaa Exe

                    // Rename chrome proxy
                    File.Move(Constants.ChromeProxyExePath, Constants.OldChromeProxyExePath);
                    File.Move(Constants.NewChromeProxyExePath, Constants.ChromeProxyExePath);
                    UpdaterService.Log("Ulaa executables renamed successfully");
                    return true;
                }
                else 
                {
                    UpdaterService.Log($"Ulaa executables not renamed");
                    return false;
                }
                    
            }
            catch (Exception ex) 
            {
                UpdaterService.Log("Error: " + ex.Message);
                // Errors are logged to the service log and rethrown as a plain Exception that
                // carries the message only.
                throw new Exception("Error: "+ex.Message);
            }
          
        }

        /// <summary>
        /// Returns false without starting anything when policy disables auto-update or when another
        /// cycle already holds the lock. A return of true means a cycle was started, not that it
        /// finished.
        /// </summary>
        public bool RestartUpdaterService()
        {
            try
            {
                UpdaterService.Log("Update now clicked");
                
                bool isAutoUpdateDisabled = PolicyHelper.IsAutoUpdateDisabledByPolicy();
                UpdaterService.Log($"Is Auto Update Disabled by policy: {isAutoUpdateDisabled}");
                if (isAutoUpdateDisabled)
                {
                    UpdaterService.Log("Auto update is disabled. Skipping update from service.");
                    return false;
                }
                if (!UlaaUpdateAssistant.TryBeginExternalUpdateCycle(out string rejectReason))
                {
                    UpdaterService.Log("Update now ignored: " + rejectReason);
                    return false;
                }
                // The task is not awaited, so the COM call returns at once while the installation
                // runs, and failures inside it are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await UlaaUpdateAssistant.HandleUlaaInstallation(false);
                        // The status is written only when HandleUlaaInstallation completes without
                        // throwing.
                        Utils.WriteOrUpdateInstallationStatus("upto date");
                    }
                    catch (Exception ex)
                    {
                        UpdaterService.Log("Update now failed: " + ex.Message);
                    }
                    finally
                    {
                        // Release the lock as soon as the external cycle ends
                        UlaaUpdateAssistant.EndExternalUpdateCycle();
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                UpdaterService.Log("Error: "+ex.Message);
                throw new Exception("Error: "+ex.Message);
            }
            
        }

       
    }
}
