/*
 * Blocks the install while a copy of the application is running from the previously installed
 * directory, so that files there can be replaced. The old directory is read from the INSTALLPATH
 * value that FinalizingStep writes under the SETTINGS registry key. If no value is recorded, the
 * step passes at once. While a matching process is found, the user is asked to close it. Cancel
 * fails the step, and with it the whole chain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using DentalCAM.Localization;
using Microsoft.Win32;
using DentalCAMSetup.Utils.Modules;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    class CloseDentalCamStep : InstalationStep
    {
        public CloseDentalCamStep(MainWindowViewModel vm, InstalationStep nextStep) : base(vm, nextStep)
        {

        }

        protected override bool step()
        {
            // Strips only the text after the last dot to get a process name; for example,
            // "App.exe" becomes "App" and "My.App.exe" becomes "My.App".
            var camName = modMain.G.CamName.Contains(".")
              ? modMain.G.CamName.Substring(0, modMain.G.CamName.LastIndexOf("."))
              : modMain.G.CamName;

            Language.SelectLanguage(modMain.G.selectedLanguageIndex);

            string oldInstallDir = GetOldInstallDir();

            // Loops rather than checking once: after each OK the processes are scanned again, so
            // the dialog returns until the program is actually closed.
            while (!string.IsNullOrEmpty(oldInstallDir))
            {
                Process[] processes;
                if (IsDentalCAMRunning(camName, oldInstallDir, out processes) == true)
                {
                    var res = MessageBox.Show("dentalcam cannot be updated while it is running. \r\nClose dentalcam now and select OK to proceed.",
                          modMain.G.WindowTitle,
                          MessageBoxButton.OKCancel,
                          MessageBoxImage.Warning,
                          MessageBoxResult.OK);
                    if (res == MessageBoxResult.Cancel)
                        return false;
                    else
                        continue;
                }
                break;
            }

            return true;
        }

        protected static string GetOldInstallDir()
        {
            // Registry.GetValue yields null when the key or value is missing, which the loop above
            // treats as no previous installation.
            return Registry.GetValue(
                Path.Combine("HKEY_LOCAL_MACHINE",
                modMain.G.CurrentRegistryPath, "SETTINGS"),
                "INSTALLPATH",
                null) as string;
        }

        protected static bool IsDentalCAMRunning(string camName, string dir, out Process[] processes)
        {
            List<Process> processList = new List<Process>();

            string helperName = "DentalCAM.Helper";
            // Collects processes named like the main executable plus any DentalCAM.Helper
            // processes. The helper list is added once for every matching process, so entries can
            // repeat, which only repeats the same check.
            processList.AddRange(Process.GetProcessesByName(camName).ToList());
            var allProcesses = Process.GetProcesses();
            foreach (var proc in allProcesses)
            {
                if (proc.ProcessName.Contains(helperName))
                {
                    processList.AddRange(Process.GetProcessesByName(helperName).ToList());
                }
            }

            processes = processList.ToArray();

            // Normalizes the directory for comparison: doubled backslashes collapse, case is
            // lowered and a trailing backslash is dropped. For example, "C:\\Prog\App\" becomes
            // "c:\prog\app".
            dir = dir.Replace(@"\\", @"\").ToLower();

            if (dir.EndsWith(@"\"))
                dir = dir.Substring(0, dir.Length - 1);

            foreach (var process in processes)
            {
                try
                {
                    string exePath = process.MainModule.FileName;
                    // Takes the executable's folder by cutting at its last backslash, then
                    // lowercases it to match the normalized install directory.
                    string exeDir = exePath.Substring(0, exePath.LastIndexOf(@"\"));
                    exeDir = exeDir.ToLower();
                    // A process whose main window title is "DCAM" is not counted as running.
                    if ((process.MainWindowTitle != "DCAM") && exeDir == dir)
                        return true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Processes whose main module can't be read, because access is denied or the
                    // process has exited, are skipped rather than failing the step.
                    continue;
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
            }
            return false;
        }
    }
}
