/*
 * Ends the installation chain. It records the executable path, install path and user-data path
 * under the SETTINGS registry key, then removes the temporary backup folder next to the install
 * directory and deletes the setup log. Failures while deleting are ignored and don't fail the
 * step.
 */
using System;
using System.IO;
using Microsoft.Win32;
using DentalCAMSetup.Utils.Modules;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    class FinalizingStep : InstalationStep
    {
        public FinalizingStep(MainWindowViewModel vm, InstalationStep nextStep) : base(vm, nextStep)
        {

        }

        protected override bool step()
        {
            var registrySettingsKeyPath = Path.Combine(modMain.G.CurrentRegistryPath, "SETTINGS");
            // CreateSubKey opens the key or creates it. The INSTALLPATH written here is what
            // CloseDentalCamStep reads during a later install.
            var registrySettingsKey = Registry.LocalMachine.CreateSubKey(registrySettingsKeyPath);

            if (registrySettingsKey != null)
            {
                var exePath = Path.Combine(modMain.G.InSet.DestPath, modMain.G.CamName);

                registrySettingsKey.SetValue("EXEPATH", exePath);
                registrySettingsKey.SetValue("INSTALLPATH", modMain.G.InSet.DestPath);
                registrySettingsKey.SetValue("USERDATAPATH", modMain.G.UserDataDirPath);
            }

            // Trimming the trailing backslash keeps the suffix on the folder name; for example,
            // "C:\App\" becomes "C:\App_TEMP_BACKUP".
            var Dest_BAK = modMain.G.InSet.DestPath.TrimEnd('\\') + "_TEMP_BACKUP";

            //delete backup folder
            try
            {
                if (Directory.Exists(Dest_BAK))
                    Directory.Delete(Dest_BAK, true);
            }
            catch (Exception)
            { }

            try
            {
                File.Delete(modLog.LogFilePath);
            }
            catch
            { }

            return true;
        }
    }
}
