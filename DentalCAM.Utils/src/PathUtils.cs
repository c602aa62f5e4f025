/*
 * Converts paths between absolute and base-relative forms through Uri resolution, yielding
 * backslash-separated paths with repeated separators collapsed, and compares paths after full
 * resolution.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DentalCAM.Utils
{
    public static class PathUtils
    {
        /// <summary>
        /// Null gives null and a non-absolute path comes back unchanged; otherwise base C:\data\
        /// and path C:\data\sub\x.stl give sub\x.stl, with percent-escapes such as %20 decoded.
        /// </summary>
        public static string MakeRelativePath(string absoluteBasePath, string absolutePath)
        {
            if (absolutePath == null)
                return null;

            if (!CheckIsPathAbsolute(absolutePath))
                return absolutePath;
            var basePathUri = new Uri(absoluteBasePath, UriKind.Absolute);
            var pathUri = new Uri(absolutePath, UriKind.Absolute);
            return Regex.Replace(Uri.UnescapeDataString(basePathUri.MakeRelativeUri(pathUri).ToString()).Replace('/', '\\'),@"\\+","\\");
        }

        public static string MakeAbsolutePath(string absoluteBasePath, string relativePath)
        {
            if (relativePath == null)
                return null;

            return Regex.Replace(Uri.UnescapeDataString(new Uri(new Uri(absoluteBasePath, 
                    UriKind.Absolute), relativePath).AbsolutePath).Replace('/', '\\'), @"\\+", "\\");
        }

        /// <summary>
        /// Rooted paths whose root is only \ or /, such as \temp, depend on the current drive and
        /// are rejected, as are blank strings.
        /// </summary>
        public static bool CheckIsPathAbsolute(string path)
        {
            return !String.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path) &&
                   !Path.GetPathRoot(path)
                        .Equals(@"\", StringComparison.Ordinal) && !Path.GetPathRoot(path)
                        .Equals(@"/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Extension method: both paths are resolved against the current directory, trailing
        /// separators trimmed, and compared ignoring case.
        /// </summary>
        public static bool PathEquals(this string path1, string path2)
        {
            var fullPath1 = Path.GetFullPath(path1)
                .TrimEnd(Path.DirectorySeparatorChar);
            var fullPath2 = Path.GetFullPath(path2)
                .TrimEnd(Path.DirectorySeparatorChar);
            return String.Equals(fullPath1, fullPath2, StringComparison.OrdinalIgnoreCase);
        }
    }
}
