/*
 * Recursive helpers that copy a folder tree and delete one, including read-only files.
 */
using System.IO;


namespace DentalCAM.Utils
{
    public static class DirectoryUtils
    {
        /// <summary>
        /// Creates the target if needed, copies each file with overwrite, then recurses into
        /// subfolders. Files already in the target that are absent from the source remain.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destDir)
        {
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Get the file contents of the directory to copy.
            string[] files = Directory.GetFiles(sourceDir);

            foreach (string file in files)
            {
                // Create the path to the new copy of the file.
                string temppath = Path.Combine(destDir, Path.GetFileName(file));

                // Copy the file.
                File.Copy(file, temppath, true);
            }

            foreach (string subdir in Directory.GetDirectories(sourceDir))
            {
                // Create the subdirectory.
                string temppath = Path.Combine(destDir, Path.GetFileName(subdir));

                // Copy the subdirectories.
                CopyDirectory(subdir, temppath);
            }
        }

        /// <summary>
        /// Clears file attributes such as read-only so File.Delete succeeds, then empties
        /// subfolders depth-first. Only after that is the folder deleted non-recursively, which
        /// requires it to be empty.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(target_dir, false);
        }
    }
}
