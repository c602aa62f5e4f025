/*
 * Moves data folders and settings files from the folder holding this library into a user data
 * folder, creating whatever is missing there.
 */
using DentalCAM.Utils;
using System.Collections.Generic;
using System.IO;

namespace DentalCAM.Utils
{
public class CopyUserData
{
    public static void CopyData(string userDataPath)
    {
        // Both this path and userDataPath are joined by plain concatenation, so userDataPath must
        // end with a separator, as ApplicationInfo.UserDataPath does.
        var currPath = ApplicationInfo.GetDentalCAMPath() + "\\";

        var dirs = new List<string>();
        dirs.Add("AON");
        dirs.Add("Archiv");
        dirs.Add("Blanks");
        dirs.Add("CNCTransfer");
        dirs.Add("STLimpExtern");

        var subDirs = new List<string>();
        subDirs.Add("machines");

        var files = new List<string>();
        files.Add("CAM.txt");
        files.Add("Materials.json");
        files.Add("tools.json");
        files.Add("MachineModels.json");
        files.Add("OEM.json");

        foreach (var dir in dirs)
        {
            // A folder that already exists in the user data path is left untouched. Otherwise a
            // copy in the application folder is moved (copied, then deleted), or an empty folder
            // is created.
            if (!Directory.Exists(userDataPath + dir))
            {
                if (Directory.Exists(currPath + dir))
                {
                    DirectoryUtils.CopyDirectory(currPath + dir, userDataPath + dir);
                    DirectoryUtils.DeleteDirectory(currPath + dir);
                }
                else
                {
                    Directory.CreateDirectory(userDataPath + dir);
                }
            }
        }

        foreach (var dir in subDirs)
        {
            // CreateDirectory does nothing if the folder exists, so this is harmless on every run.
            Directory.CreateDirectory(Path.Combine(userDataPath, dir));
        }

        foreach (var file in files)
        {
            // Makes sure the target root exists before File.Move, which fails when the target
            // folder is missing.
            if (!Directory.Exists(userDataPath))
            {
                Directory.CreateDirectory(userDataPath);
            }

            // File.Move throws if the source is missing or the target already exists. Only present
            // sources with absent targets are attempted.
            if (File.Exists(currPath + file) && !File.Exists(userDataPath + file))
            {
                File.Move(currPath + file, userDataPath + file);
            }
        }
    }
}
}
