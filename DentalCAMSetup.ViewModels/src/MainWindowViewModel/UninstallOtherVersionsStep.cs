/*
 * Removes an existing DentalCAM installation recorded in the registry before the new one is
 * installed. If the recorded folder is the install destination itself, the folder is moved aside
 * to the destination path plus "_TEMP_BACKUP", and revertStep moves it back. Otherwise the user is
 * asked, that installation's uninstall.exe runs silently and is waited for, and then the
 * uninstaller and its folder are deleted. A false result from step is logged as an aborted
 * installation.
 */
using System;
using System.IO;
using System.Windows;
using DentalCAMSetup.Utils.Modules;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    internal class UninstallOtherVersionsStep : InstalationStep
    {
        internal UninstallOtherVersionsStep(MainWindowViewModel vm, InstalationStep nextStep) : base(vm, nextStep)
        {
        }

        protected override bool step()
        {
            if (!UninstallOtherInstalls())
            {
                modLog.LogMessage("Abort installation.");
                return false;
            }

            return true;
        }

        protected override void revertStep()
        {
            // Must build the same name as UninstallOtherInstalls, e.g. DestPath "C:\DentalCAM\"
            // gives "C:\DentalCAM_TEMP_BACKUP"; Directory.Move throws if DestPath already exists
            // at this point.
            string tempDir = modMain.G.InSet.DestPath.TrimEnd('\\') + "_TEMP_BACKUP";
            if (Directory.Exists(tempDir)) Directory.Move(tempDir, modMain.G.InSet.DestPath.TrimEnd('\\'));
        }

        private static bool UninstallOtherInstalls()
        {
            #region Find uninstaller 

            // Registry.GetValue returns null when the key does not exist, and the default given
            // here is null when the value is missing, so null means no earlier installation and
            // nothing to do.
            string uninstallFilePath = Microsoft.Win32.Registry.GetValue(
                Path.Combine("HKEY_LOCAL_MACHINE", modMain.G.CurrentRegistryPath, "SETTINGS"), "INSTALLPATH", null) as string;
            if (uninstallFilePath == null) return true;
            #endregion


            modLog.LogMessage("Dental cam installation discovered at \"" + uninstallFilePath + "\".");

            // Full paths with trailing separators removed are compared case-insensitively, so
            // "C:\DentalCAM\" and "c:\dentalcam" count as the same folder.
            if (string.Equals(new DirectoryInfo(uninstallFilePath).FullName.TrimEnd('\\', '/'),
                    new DirectoryInfo(modMain.G.InSet.DestPath).FullName.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(uninstallFilePath))
            {
                string temporaryBackupDir = modMain.G.InSet.DestPath.TrimEnd('\\') + "_TEMP_BACKUP";
                modLog.LogMessage("Moving old program files from \"" + uninstallFilePath + "\" to \"" + temporaryBackupDir + "\".");
                try
                {
                    // Directory.Move fails when the target exists, so a leftover backup from an
                    // earlier run is removed first.
                    if (Directory.Exists(temporaryBackupDir)) Directory.Delete(temporaryBackupDir, true);
                    Directory.Move(uninstallFilePath, temporaryBackupDir);
                }
                catch (Exception ex)
                {
                    modLog.LogError(ex, "Unable to move old program files.");
                    return false;
                }
                return true;
            }
            modLog.LogMessage("Attempting to uninstall different dental cam installation at \"" + uninstallFilePath + "\".");
            return UninstallVersion(Path.Combine(uninstallFilePath, "uninstall.exe"));
        }

        private static bool UninstallVersion(string uninstallFilePath)
        {
            // A missing uninstaller counts as success and lets installation continue.
            if (!File.Exists(uninstallFilePath)) return true;

            if (MessageBox.Show("Another version of DentalCAM is already installed on this device.\nDirectory: " + Path.GetDirectoryName(uninstallFilePath) +
                                "\nUninstall version?",
                    "Different installation found", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                modLog.LogMessage("User decided against uninstalling dental cam.");
                return false;
            }

            modLog.LogMessage("Uninstalling dental cam at " + uninstallFilePath + ".");
            // NSIS uninstaller arguments: /S runs silently and _?= runs it in place from the given
            // folder, so the wait covers the real uninstall.
            if(!modShell.ShellWait(uninstallFilePath, "/S _?=" + Path.GetDirectoryName(uninstallFilePath),
                Path.GetDirectoryName(uninstallFilePath), true))
            {
                modLog.LogMessage("Failed to uninstall dental cam.");
                return false;
            }
            try
            {
                // The non-recursive Directory.Delete throws if the uninstaller left any other
                // files, and that is reported as failure.
                File.Delete(uninstallFilePath);
                Directory.Delete(Path.GetDirectoryName(uninstallFilePath));
            }
            catch (Exception ex)
            {
                modLog.LogError(ex, "Failed to remove uninstaller or install directory.");
                return false;
            }
            
            modLog.LogMessage("Successfully uninstalled dental cam.");
            return true;
        }
    }
}
