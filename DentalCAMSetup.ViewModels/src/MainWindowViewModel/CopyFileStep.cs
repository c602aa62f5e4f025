/*
 * Installation step that builds the program folder and, on a first install, the user data folder,
 * both from the release under Data\DentalCAMRelease next to the setup. step() clears the
 * destination, copies the release minus the user data and ignored names, renames the launcher and
 * copies the uninstaller. It then either seeds a new user data folder or, in update mode,
 * overwrites a few listed default files, and finally copies the icons into DestPath\Icons. The
 * static name sets are lower-cased, and CopyDirectory applies them only to the top level of a
 * source, so nested content is copied whole. The success flags tell revertStep which folders to
 * delete, and the static IsNewUserDataDir flag is later read by CreateSettingsStep.
 */
using System;
using DentalCAM.Utils;
using DentalCAMSetup.Utils.Modules;
using Microsoft.Win32;
using System.IO;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    using static Conversion;

    class CopyFileStep : InstalationStep
    {
        #region STATIC FIELDS
        /// <summary>
        /// Top-level folder names that hold user data: CopyProgramFiles skips them and CopyUserData
        /// copies only them. They are lower-cased because CopyDirectory compares against the
        /// lower-cased folder name, which makes the match case-insensitive.
        /// </summary>
        protected static HashSet<string> UserDataDirs = new HashSet<string>(
            new string[]
            {
                "Archiv",
                "AON",
                "CNCTransfer",
                "STLimpExtern",
                "Blanks",
                "mwT",
                "STLimp"
            }.Select(dir => dir.ToLower())
        );
        /// <summary>
        /// Top-level user data file names, lower-cased for the same case-insensitive match; a file
        /// with one of these names inside a subfolder is not filtered and gets copied with its
        /// folder.
        /// </summary>
        protected static HashSet<string> UserDataFiles = new HashSet<string>(
            new string[]
            {
                "Set.pdt",
                "CAM_9.01.dcm",
                "materials.json",
                "tools.json",
                "KPF.txt",
                "Error.log",
                "CAM.txt",
                "MachineModels.json",
                "OEM.json"
            }.Select(file => file.ToLower())
        );
        /// <summary>
        /// Top-level folders left out of both the program copy and the user data copy.
        /// </summary>
        protected static HashSet<string> IgnoredDirs = new HashSet<string>(
            new string[]
            {
                "MST",
                "Z4B",
                "DPP",
                "USB",
                "fmpg",
                "Docs"
            }.Select(dir => dir.ToLower())
        );
        /// <summary>
        /// Files left out of both copies; as with the other sets, only the top level of the release
        /// folder is checked.
        /// </summary>
        protected static HashSet<string> IgnoredFiles = new HashSet<string>(
            new string[]
            {
                "DentalCNC.exe"
            }.Select(file => file.ToLower())
        );
        #endregion

        /// <summary>
        /// Set when this run found no user data folder, so CreateSettingsStep writes the first Set.pdt.
        /// </summary>
        internal static bool IsNewUserDataDir;

        /// <summary>
        /// Set from the result of the matching copy; revertStep deletes a folder only when its flag
        /// is true, so a copy that was skipped or failed leaves its flag false and its folder
        /// untouched.
        /// </summary>
        protected bool WasUserFilesCopySuccess;
        protected bool WasProgramFilesCopySuccess;
        protected bool WasOldProgramFilesDirBackUpSuccess;

        public CopyFileStep(MainWindowViewModel vm, InstalationStep nextStep) : base(vm, nextStep)
        {
        }

        protected override bool step()
        {
            try
            {
                // Cleanup destination folder if it exists
                if (Directory.Exists(modMain.G.InSet.DestPath))
                {
                    // A failed delete returns false, and that result is not checked here, so
                    // copying then goes on over whatever is left in the folder.
                    DeleteDirectory(modMain.G.InSet.DestPath);
                }

                // Copy program files
                var sourceDirPath = Path.Combine(modMain.baseDirectory, "Data\\DentalCAMRelease");
                var destDirPath = modMain.G.InSet.DestPath;
                // Both paths go in by ref and come back with trailing backslashes trimmed; the
                // trimmed source path is reused below as the source of the user data.
                WasProgramFilesCopySuccess = CopyProgramFiles(ref sourceDirPath, ref destDirPath);

                if (!WasProgramFilesCopySuccess)
                {
                    return false;
                }

                // The release ships the launcher as DentalCAM.Launcher.exe; it takes the name given by --exename.
                File.Move(Path.Combine(destDirPath, "DentalCAM.Launcher.exe"), Path.Combine(destDirPath, modMain.G.CamName));

                // Copy uninstaller
                var uninstallPath = Path.Combine(modMain.baseDirectory, "Data", "uninstall.exe");
                // The uninstaller is optional, and without it the step still succeeds; File.Copy
                // here does not overwrite, so an existing uninstall.exe in the destination throws
                // and the catch fails the step.
                if (File.Exists(uninstallPath))
                {
                    File.Copy(uninstallPath, Path.Combine(destDirPath, "uninstall.exe"));
                }

                // Copy default files, if dest you user data dir didn't already exist
                IsNewUserDataDir = !Directory.Exists(Path.GetDirectoryName(modMain.G.UserDataDirPath));
                // The flag is computed from the parent folder of UserDataDirPath, not from the
                // path itself.
                if (IsNewUserDataDir)
                {
                    // Copy user data
                    var srcUserDatDir = sourceDirPath;
                    var destUserDataDir = modMain.G.UserDataDirPath;
                    // Copies only the listed user data folders and files; on failure the step
                    // stops, and since the program copy already succeeded, revertStep can remove
                    // that folder.
                    WasUserFilesCopySuccess = CopyUserData(srcUserDatDir, destUserDataDir);
                    if (WasUserFilesCopySuccess == false)
                    {
                        return false;
                    }
                }
                else if (modMain.G.IsPreDllUpdate)
                {
                    // If there already is a user data dir, only the listed files of its top level are overwritten
                    var sourceUserDataDir = sourceDirPath;
                    var destUserDataDir = modMain.G.UserDataDirPath;
                    // Passed positionally, this empty set lands in includedDirs, so no subfolder
                    // passes and only the five top-level files below are copied. throwException
                    // stays false and the result is not checked, so a file that fails to copy does
                    // not fail the step.
                    var excludedFiles = new HashSet<string>();
                    var includedFiles = new HashSet<string>(
                        new string[]
                        {
                            "materials.json",
                            "tools.json",
                            "MachineModels.json",
                            "OEM.json",
                            "cam_9.01.dcm" // For Z4 update better overwrite cam_9.01.dcm
                        }.Select(file => file.ToLower())
                    );
                    CopyDirectory(sourceUserDataDir, destUserDataDir, excludedFiles, includedFiles);
                }

                // Runs after the program copy because it writes into DestPath\Icons, which the
                // cleanup at the start would otherwise delete.
                CopyIcons();

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including File.Move not finding the launcher or its target name
                // already existing, is shown and ends the step with false.
                ExceptionHandler.ShowException(ex);
                return false;
            }
        }

        protected override void revertStep()
        {
            if (WasProgramFilesCopySuccess)
            {
                // With a DestPath ending in a backslash, as OnLoaded leaves it, GetDirectoryName
                // returns the path without that backslash, so this removes the install folder
                // itself.
                Directory.Delete(Path.GetDirectoryName(modMain.G.InSet.DestPath), true);
            }

            if (WasUserFilesCopySuccess)
            {
                // Removes the parent of UserDataDirPath, the same folder whose absence set
                // IsNewUserDataDir.
                Directory.Delete(Path.GetDirectoryName(modMain.G.UserDataDirPath), true);
            }
        }

        /// <summary>
        /// Copies everything except the top-level user data and ignored names. throwException makes
        /// the first copy error stop the walk; the catch shows it and returns false, and files
        /// already copied stay in place.
        /// </summary>
        protected static bool CopyProgramFiles(ref string sourceDirPath, ref string destinationDirPath)
        {
            // Trim '\\' character as it would cause problems
            sourceDirPath = sourceDirPath.TrimEnd('\\');
            destinationDirPath = destinationDirPath.TrimEnd('\\');

            // Create destination directories
            CreateDirectoryRecursively(destinationDirPath);
            // tempFA is created up front and starts empty, since nothing from the release is
            // copied into it here.
            CreateDirectoryRecursively(Path.Combine(destinationDirPath, "tempFA"));

            // Union of the user data and ignored sets, used as exclusions only; they apply to the
            // top level, so nested files with these names are still copied.
            var excludedDirs = new HashSet<string>(UserDataDirs.Concat(IgnoredDirs));
            var excludedFiles = new HashSet<string>(UserDataFiles.Concat(IgnoredFiles));

            var success = false;
            try
            {
                // Copy files
                success = CopyDirectory(
                    sourceDirPath,
                    destinationDirPath,
                    excludedDirs: excludedDirs,
                    excludedFiles: excludedFiles,
                    throwException: true
                );
            }
            catch (Exception exception)
			{
                ExceptionHandler.ShowException(exception);
            }

            return success;
        }

        /// <summary>
        /// Creates the destination and four fixed subfolders even when the release lacks them, then
        /// copies only the top-level names in the user data sets, with the ignored sets removing
        /// any overlap. Caldefen is created here but is not copied from the release, since it is
        /// not in UserDataDirs.
        /// </summary>
        protected bool CopyUserData(string sourceDirPath, string destinationDirPath)
        {
            // Trim '\\' character as it would cause problems
            sourceDirPath = sourceDirPath.TrimEnd('\\');
            destinationDirPath = destinationDirPath.TrimEnd('\\');

            if (!Directory.Exists(destinationDirPath))
            {
                modLog.LogMessage($"Creating user data directory: \"{destinationDirPath}\"");
                CreateDirectoryRecursively(destinationDirPath);
            }

            // Create user data directories
            CreateDirectoryRecursively(Path.Combine(destinationDirPath, "Archiv"));
            CreateDirectoryRecursively(Path.Combine(destinationDirPath, "CNCTransfer"));
            CreateDirectoryRecursively(Path.Combine(destinationDirPath, "STLimpExtern"));
            CreateDirectoryRecursively(Path.Combine(destinationDirPath, "Caldefen"));

            var success = false;
            modLog.LogMessage($"Copying user data to: \"{destinationDirPath}\"");
            try
            {
                // Copy files
                success = CopyDirectory(
                   sourceDirPath,
                   destinationDirPath,
                   includedDirs: UserDataDirs,
                   includedFiles: UserDataFiles,
                   excludedDirs: IgnoredDirs,
                   excludedFiles: IgnoredFiles,
                   throwException: true
               );
            }
            catch (Exception exception)
			{
                ExceptionHandler.ShowException(exception);
            }

            modLog.LogMessage(success ? "Successfully copied user data." : "Failed to copy user data.");
            return success;
        }

        /// <summary>
        /// Creates the target folder and overwrites the target file. On failure in auto setup
        /// (RunAutoSetup 1), the error is logged, and without AllowFail a restart hint is shown and
        /// false is returned. Otherwise, unless SkipErrText is set, the error is shown and false is
        /// returned; with SkipErrText set and no early return, a failed copy still returns true.
        /// </summary>
        protected static bool CopyFile(string source, string destination, bool SkipErrText = false, bool AllowFail = false)
        {
            try
            {
                var DestDir = Path.GetDirectoryName(destination);
                if (!Directory.Exists(DestDir))
                {
                    Directory.CreateDirectory(DestDir);
                }
                File.Copy(source, destination, true);
            }
            catch(Exception ex)
            {
                // Check for roll back upon critical autoupdate error
                if (modMain.G.RunAutoSetup == 1)
                {
                    // Try to throw error message on error log
                    modLog.LogMessage($"Error Filecopy, S={source}  D={destination} Err={Information.Err().Description}");

                    if (!AllowFail)
                    {
                        System.Windows.MessageBox.Show("Error during the automatic update. 1. Restart the computer. 2. Start the update in the folder: " + modMain.baseDirectory + @"\Setup.exe");
                        return false;
                    }
                    
                }
                if (!SkipErrText)
                {
                    System.Windows.MessageBox.Show("Setup error: " + ex.Message + " during copy " + source + " to " + destination, "Error!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }
            }

            return true;
        }
        // This routine copies the DBs that contain all tools and materials that are valid for all types
        protected static void CopyToolDBs(string SF, string DF, ref byte Update)
        {
            short I;
            // Drops the last character of SF, which is expected to be a trailing separator; DF is
            // joined by plain concatenation, so it must end with one.
            var SourceDir = Strings.Left(SF, Strings.Len(SF) - 1);
            // CreateDirectory returns the folder info whether or not it already existed, creating
            // the folder only when it is missing.
            DirectoryInfo DirInfo = Directory.CreateDirectory(SourceDir);
            int loopTo = DirInfo.GetFiles().Length - 1;
            for (I = 0; I <= loopTo; I++)
            {
                // NT.mdb is copied when Update is 0, or when Update is 1 and DF already holds it;
                // any other nonzero Update skips it. The name test inside is false for NT.mdb, so
                // it never causes the skip.
                if (DirInfo.GetFiles()[I].Name == "NT.mdb" && Update != 0)
                {
                    if (!(Update == 1 & File.Exists(DF + DirInfo.GetFiles()[I]?.ToString())) || (Strings.Left(DirInfo.GetFiles()[I].Name, 2) != "NT"))
                    {
                        continue;
                    }
                }
                // Uses CopyFile's defaults, so a failure shows a message box; the result is
                // ignored and the loop moves on to the next file.
                CopyFile(SourceDir + @"\" + DirInfo.GetFiles()[I]?.ToString(), DF + DirInfo.GetFiles()[I]?.ToString());
            }
        }

        // Includes sub directories
        protected static bool CopyDirectory(
            string source,
            string destination,
            in HashSet<string> includedDirs = null,
            in HashSet<string> includedFiles = null,
            in HashSet<string> excludedDirs = null,
            in HashSet<string> excludedFiles = null,
            bool throwException = false)
        {
            // Subfolders are copied first, then files. An exclusion wins over an inclusion, a null
            // set turns its test off, and an empty include set lets nothing through. The recursive
            // call passes no sets, so filters act only on this top level. With throwException
            // false, errors only turn success false and the walk goes on.
            var success = true;
            source = source.TrimEnd('\\', '/');
            destination = destination.TrimEnd('\\', '/');

            // Copy folders
            foreach (var subDirPath in Directory.GetDirectories(source))
            {
                var subDirName = Path.GetFileName(subDirPath);
                var subDirNameLower = subDirName.ToLower();
                // Skip if subdir is excluded
                if (excludedDirs != null && excludedDirs.Contains(subDirNameLower))
				{
                    continue;
                }
                // Skip if subdir is not included
                if (includedDirs != null && !includedDirs.Contains(subDirNameLower))
				{
                    continue;
                }
                try
                {
                    if (!CopyDirectory(
                        subDirPath, 
                        Path.Combine(destination, subDirName), 
                        throwException: throwException))
                    {
                        success = false;
                    }
                }
                catch(Exception exception)
                {
                    if (throwException)
                        throw exception;
                    success = false;
                }
            }

            // Copy files
            foreach (var filePath in Directory.GetFiles(source))
            {
                var fileName = Path.GetFileName(filePath);
                var fileNameLower = fileName.ToLower();
                // Skip if file is excluded
                if (excludedFiles != null && excludedFiles.Contains(fileNameLower))
                {
                    continue;
                }
                // Skip if file is not included
                if (includedFiles != null && !includedFiles.Contains(fileNameLower))
                {
                    continue;
                }
                try
                {
                    // The destination is created only when a file passes the filters, so a source
                    // tree holding no files anywhere produces no folder at the destination.
                    if (CreateDirectoryRecursively(destination, throwException))
                    {
                        File.Copy(filePath, Path.Combine(destination, fileName), true);
                    }
                    else
                    {
                        success = false;
                    }
                }
                catch (Exception exception)
                {
                    if (throwException)
                        throw exception;
                    success = false;
                }
            }

            return success;
        }
        /// <summary>
        /// Deletes recursively; any failure, including a folder that does not exist, gives false
        /// instead of an exception.
        /// </summary>
        protected static bool DeleteDirectory(string dirPath)
        {
            dirPath = dirPath.TrimEnd('\\', '/');

            try
			{
                Directory.Delete(dirPath, true);
            }
            catch
			{
                return false;
            }

            return true;
		}

        // Recursively creates every directory in the path 
        protected static bool CreateDirectoryRecursively(string dirPath, bool throwException = false)
        {
            // Trim '\\' character as it would be interpreted as a relative path otherwise
            dirPath = dirPath?.TrimEnd('\\', '/');

            // A null path, or one made only of separators such as "\\", is empty after the trim
            // and fails here.
            if (string.IsNullOrEmpty(dirPath))
            {
                if (throwException)
                {
                    throw new ArgumentException($"Invalid directory path: \"{dirPath}\"", nameof(dirPath));
                }
                return false;
            }
            if(!Directory.Exists(dirPath))
            {
                try
				{
                    // Create recursively if parent directory doesn't exist yet
                    var parentDirPath = Path.GetDirectoryName(dirPath);
                    // The parent is created first and without throwException, so a parent failure
                    // returns false even when the caller asked for exceptions.
                    if (!Directory.Exists(parentDirPath) && !CreateDirectoryRecursively(parentDirPath))
                        return false;
                    Directory.CreateDirectory(dirPath);
                }
                catch(Exception exception)
				{
                    if (throwException)
                        throw exception;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each icon falls back to the other: if only the large icon copies, both settings point to
        /// its copy, and if neither copies, both become null.
        /// </summary>
        protected void CopyIcons()
		{
            var iconPath = CopyIcon(modMain.G.IconLocation);
            var smallIconPath = CopyIcon(modMain.G.SmallIconLocation);
            if (iconPath == null && smallIconPath == null)
			{
                modMain.G.IconLocation = null;
                modMain.G.SmallIconLocation = null;
            }
            else if (iconPath != null && smallIconPath != null)
			{
                modMain.G.IconLocation = iconPath;
                modMain.G.SmallIconLocation = smallIconPath;
            }
            else if (iconPath != null)
			{
                modMain.G.IconLocation = iconPath;
                modMain.G.SmallIconLocation = iconPath;
            }
            else
			{
                modMain.G.IconLocation = smallIconPath;
                modMain.G.SmallIconLocation = smallIconPath;
            }
        }

        /// <summary>
        /// Returns the path of the copy under DestPath\Icons, or null for a blank path, a missing
        /// file or any copy error, and logs each outcome. Same-named files overwrite each other, so
        /// two icons with one file name end up sharing a single copy.
        /// </summary>
        private string CopyIcon(string iconPath)
		{
            modLog.LogMessage("Copying icon... \n\tPath: '" + iconPath + "'");
            if (string.IsNullOrWhiteSpace(iconPath))
            {
                modLog.LogMessage("Copying icon failed. No icon path provided.");
                return null;
            }

            try
            {
                if (!File.Exists(iconPath))
				{
                    modLog.LogMessage("Copying icon failed. Icon Path does not exist.");
                    return null;
                } 

                var destinationFolder = Path.Combine(modMain.G.InSet.DestPath, "Icons");
                Directory.CreateDirectory(destinationFolder);
                var iconName = Path.GetFileName(iconPath);

                var iconDestinationPath = Path.Combine(destinationFolder, iconName);

                modLog.LogMessage("Copying icon...\n\tSource: '" + iconPath + "'\n\tDestination: '" + iconDestinationPath + "'");
                File.Copy(iconPath, iconDestinationPath, true);

                return iconDestinationPath;
            }
            catch (Exception ex)
            {
                modLog.LogError(ex, "Exception while copying icon.");
                return null;
            }
        }
	}
}
