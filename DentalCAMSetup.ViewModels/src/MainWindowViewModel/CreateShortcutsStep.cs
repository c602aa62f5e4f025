/*
 * Creates desktop, Start menu and startup shortcuts for the installed executable. Each one is
 * created only when its install setting is on and the setup is not run remotely. The program is
 * then always registered in the Windows uninstall list. Every path comes from the shared modMain.G
 * settings: the target is CamName inside DestPath, and the .lnk file uses CamName without its
 * extension and goes into the all-users folders. The uninstall entry also stores an estimated
 * size, computed by walking the install directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using DentalCAM.Utils;
using Microsoft.Win32;
using DentalCAMSetup.Utils.Modules;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    class CreateShortcutsStep : InstalationStep
    {
        public const bool CREATE_SHORTCUTS_FOR_ALL_USERS = true;

        public CreateShortcutsStep(MainWindowViewModel vm, InstalationStep nextStep) : base(vm, nextStep)
        {

        }

        protected override bool step()
        {
            // A remote run skips all shortcuts, but the uninstall entry below is still written.
            if (!ApplicationInfo.IsRunRemotely)
            {
                if (modMain.G.InSet.DesktopShortcut)
                {
                    CreateDesktopShortcut();
                }
                if (modMain.G.InSet.StartMenuShortcut)
                {
                    CreateStartMenuShortcut();
                }
                if (modMain.G.InSet.StartupShortcut)
                {
                    CreateStartupShortcut();
                }
            }

            CreateAppListEntry();

            return true;
        }

        /// <summary>
        /// Only the desktop shortcut is logged before it is created. It uses the large
        /// IconLocation, while the Start menu and startup shortcuts use SmallIconLocation.
        /// </summary>
        private void CreateDesktopShortcut()
        {
            string iconLocation = modMain.G.IconLocation;
            string iconFile = Path.GetFileNameWithoutExtension(modMain.G.CamName) + ".lnk";
            // Common desktop, so the shortcut appears for every account; for example, CamName
            // "App.exe" gives "App.lnk" there.
            string iconPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), iconFile);
            string camPath = Path.Combine(modMain.G.InSet.DestPath, modMain.G.CamName);
            
            LogShortcutCreation("desktop", camPath, iconPath, iconLocation, modMain.G.InSet.DestPath);
            modLink.CreateLink(camPath, iconPath, null, null, modMain.G.InSet.DestPath, iconLocation);
        }

        private void CreateStartMenuShortcut()
        {
            string iconLocation = modMain.G.SmallIconLocation;
            string iconFile = Path.GetFileNameWithoutExtension(modMain.G.CamName) + ".lnk";
            // Placed directly in the common Start menu folder, not in its Programs subfolder.
            string iconPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), iconFile);
            string camPath = Path.Combine(modMain.G.InSet.DestPath, modMain.G.CamName);

            modLink.CreateLink(camPath, iconPath, null, null, modMain.G.InSet.DestPath, iconLocation);
        }

        private void CreateStartupShortcut()
        {
            string iconLocation = modMain.G.SmallIconLocation;
            string iconFile = Path.GetFileNameWithoutExtension(modMain.G.CamName) + ".lnk";
            // The common Startup folder makes Windows launch the program at every user's logon.
            string iconPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), iconFile);
            string camPath = Path.Combine(modMain.G.InSet.DestPath, modMain.G.CamName);

            modLink.CreateLink(camPath, iconPath, null, null, modMain.G.InSet.DestPath, iconLocation);
        }

        private void CreateAppListEntry()
        {
            // The key is named by the short application name under the WOW6432Node uninstall list;
            // Registry.SetValue creates the key when it doesn't exist yet.
            var uninstallKeyPath = Path.Combine(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                modMain.G.ShortApplicationName);

            var stringValues = new Dictionary<string, string>
            {
                ["DisplayName"] = Path.GetFileNameWithoutExtension(modMain.G.CamName),
                ["UninstallString"] = Path.Combine(modMain.G.InSet.DestPath, "uninstall.exe"),
                ["QuietUninstallString"] = Path.Combine(modMain.G.InSet.DestPath, "uninstall.exe /S"),
                ["DisplayIcon"] = Path.Combine(modMain.G.InSet.DestPath, modMain.G.CamName),
                ["Publisher"] = modMain.G.PublisherName
            };

            // EstimatedSize is stored in kilobytes as a DWORD; for example, 52,428,800 bytes /
            // 1024 gives 51200. Convert.ToInt32 throws if the quotient exceeds the int range.
            var intValues = new Dictionary<string, int>
            {
                ["EstimatedSize"] = Convert.ToInt32(CalculateDirSize(modMain.G.InSet.DestPath) / 1024)
            };

            foreach (var pair in stringValues)
                Registry.SetValue(uninstallKeyPath, pair.Key, pair.Value);

            foreach (var pair in intValues)
                Registry.SetValue(uninstallKeyPath, pair.Key, pair.Value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Sums file lengths recursively. Any error, such as a missing folder or denied access,
        /// ends the walk of that folder and keeps what was already counted, so a missing path
        /// yields 0.
        /// </summary>
        private static long CalculateDirSize(string dirPath)
        {
            long size = 0;

            try
            {
                var dirInfo = new DirectoryInfo(dirPath);

                foreach (var file in dirInfo.GetFiles())
                    size += file.Length;

                foreach (var dir in dirInfo.GetDirectories())
                    size += CalculateDirSize(dir.FullName);
            }
            catch
            { }

            return size;
        }

        /// <summary>
        /// Writes a single multi-line log entry with each path quoted.
        /// </summary>
        private void LogShortcutCreation(string shortcutType, string exePath, string shortcutPath, string iconPath, string workingDir)
        {
            StringBuilder logMessage = new StringBuilder();
            logMessage.Append($"Creating {shortcutType} shortcut:\n");
            logMessage.Append($"Exe path: '{exePath}',\n");
            logMessage.Append($"Shortcut path: '{shortcutPath}',\n");
            logMessage.Append($"Icon path: '{iconPath}',\n");
            logMessage.Append($"Working dir: '{workingDir}'");

            modLog.LogMessage(logMessage.ToString());
        }
    }
}
