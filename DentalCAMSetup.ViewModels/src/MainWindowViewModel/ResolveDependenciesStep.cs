/*
 * Installs prerequisites from the bundled Data\Redistributables folder: the .NET Framework 4.8
 * runtime and the Visual C++ x64 runtime. Each installer runs only when the registry shows its
 * runtime is missing. An exception while checking or installing either one fails the step, which
 * makes the chain revert. The Visual C++ check accepts a servicing key with a higher major
 * version, or a runtime at or above 14.40.33810. When it finds an older one, it first quietly
 * uninstalls the existing 2015-2022 x64 package.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using DentalCAM.Localization;
using DentalCAM.Utils;
using Microsoft.Win32;
using DentalCAMSetup.Utils.Modules;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    class ResolveDependenciesStep : InstalationStep
    {

        public ResolveDependenciesStep(MainWindowViewModel vm, InstalationStep nextStep) : base(vm, nextStep)
        {
        }

        protected override bool step()
        {
            // Only the Visual C++ installer receives /SILENT, and only for silent installs; the
            // .NET installer always runs with /passive.
            string silent = modMain.G.isSilentInstallation ? " /SILENT" : "";

            try
            {
                if (IsDotNetFrameworkInstalled("4.8") == false)
                    modShell.ShellWait(Path.Combine(modMain.baseDirectory, @"Data\Redistributables\NDP48-x86-x64-AllOS-ENU.exe"), "/passive /norestart", Path.Combine(modMain.baseDirectory + @"Data\Redistributables"), true);
            }
            catch (Exception ex)
            {
                ExceptionHandler.ShowException(ex);
                return false;
            }

            try
            {
                if (IsVCRedistInstalled() == false)
                    modShell.ShellWait(Path.Combine(modMain.baseDirectory, @"Data\Redistributables\VC_redist.x64.exe"), silent + " /norestart", Path.Combine(modMain.baseDirectory, @"Data\Redistributables"), true);
            }
            catch (Exception ex)
            {
                // Unlike the .NET branch, this shows a translated message and traces the exception
                // instead of passing it to ShowException.
                ExceptionHandler.ShowMessage(Language.GetTranslatedStringById("ResolveDependenciesStep.VCRedistributablesFailed"), true);
                ExceptionHandler.TraceException(ex);
                return false;
            }
            return true;

        }

        private static bool IsVCRedistInstalled()
        {
            int major = 14;
            int minor = 40;
            int build = 33810;
            string microsoftVC_Base = @"SOFTWARE\Microsoft\DevDiv\VC\Servicing\";

            // Registry path of the 14.x runtime's RuntimeAdditional component, which holds the
            // Install flag and the version read below.
            string directory4Runtime = $@"{microsoftVC_Base}\{major}.0\{"RuntimeAdditional"}";

            // A missing Servicing key gives no subkey names, so only the version check under
            // RuntimeAdditional applies.
            string[] subdirs = Registry.LocalMachine.OpenSubKey(microsoftVC_Base)?.GetSubKeyNames() ?? new string[0];

            for (var i = 0; i < subdirs.Length; i++)
            {
                // Reads each subkey name up to its first dot as a major version; for example,
                // "15.0" gives 15, which is above 14 and counts as installed.
                if (int.Parse(subdirs[i].Substring(0, subdirs[i].IndexOf("."))) > major)
                {
                    return true;
                }
            }

            bool isInstalled = false;
            using (RegistryKey vc_runtimeAdditional_x64_key = Registry.LocalMachine.OpenSubKey(directory4Runtime))
            {
                // A missing key or value converts to 0, so the runtime is treated as not installed
                // and isInstalled stays false.
                int installed = Convert.ToInt32(vc_runtimeAdditional_x64_key?.GetValue("Install"));
                // The log goes to VersionLog.txt in the current working directory.
                File.AppendAllText("VersionLog.txt", installed + "\n");
                if (installed == 1)
                {
                    string version = Convert.ToString(vc_runtimeAdditional_x64_key?.GetValue("Version"));

                    // An exact match with 14.40.33810, or any higher version compared by major,
                    // then minor, then build, counts as installed. For example, 14.38.33135 fails
                    // at minor 38 < 40, and 14.40.33816 passes on build.
                    isInstalled = version == major + "." + minor + "." + build;
                    var arr = version.Split('.');
                    if (int.Parse(arr[0]) > major || (int.Parse(arr[0]) == major && int.Parse(arr[1]) > minor) ||
                        (int.Parse(arr[0]) == major && int.Parse(arr[1]) == minor && int.Parse(arr[2]) > build))
                        isInstalled = true;
                    File.AppendAllText("VersionLog.txt", isInstalled + "\n");
                    File.AppendAllText("VersionLog.txt", "version: " + version + "\n");
                    if (!isInstalled)
                    {
                        // For an older runtime, the 2015-2022 x64 entry is uninstalled here, and
                        // the method still returns false so that the bundled installer runs next.
                        using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            foreach (string subkeyName in uninstallKey.GetSubKeyNames())
                            {
                                RegistryKey appKey = uninstallKey.OpenSubKey(subkeyName);
                                if (appKey != null)
                                {
                                    var name = appKey.GetValue("DisplayName")?.ToString();
                                    File.AppendAllText("VersionLog.txt", "key: " + appKey + "\n");
                                    File.AppendAllText("VersionLog.txt", "name: " + name + "\n");
                                    if (name != null && name.StartsWith("Microsoft Visual C++ 2015-2022") && name.Contains("(x64)"))
                                    {

                                        string command = appKey.GetValue("UninstallString").ToString() + " /quiet";// Taken from registry
                                        // Runs through cmd /c because UninstallString is a full
                                        // command line with its own arguments. Standard output is
                                        // read to the end before waiting, so a full output pipe
                                        // can't stall the child process.
                                        ProcessStartInfo processInfo = new ProcessStartInfo("cmd", "/c " + command);
                                        processInfo.RedirectStandardOutput = true;
                                        processInfo.UseShellExecute = false;
                                        processInfo.CreateNoWindow = true;
                                        var process = new Process();
                                        process.StartInfo = processInfo;
                                        process.Start();
                                        // The uninstall is awaited before the new installer starts.
                                        process.StandardOutput.ReadToEnd();
                                        process.WaitForExit();
                                        // Only the first matching uninstall entry is removed.
                                        break;
                                    }
                                }

                            }
                        }

                    }
                }
            }

            return isInstalled;
        }

        private static bool IsDotNetFrameworkInstalled(string version)
        {
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    // The Release DWORD has to reach the minimum that GetVersionRelease gives,
                    // which is 528040 for "4.8". Any other version string maps to 0, so any
                    // present Release value passes.
                    return Convert.ToInt32(ndpKey.GetValue("Release")) >= GetVersionRelease(version);
                }
            }

            return false;
        }

        private static int GetVersionRelease(string version)
        {
            if (version == "4.8")
            {
                return 528040;
            }

            return 0;
        }
    }
}
