/*
 * Creates Windows shortcut files by making the shell link COM object and setting its fields
 * through IShellLinkW. It then saves the shortcut through IPersistFile. The ComImport class and
 * interface below let the runtime create that object and call into it; nothing is kept between
 * calls.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DentalCAMSetup.Utils.Modules
{
    /// <summary>
    /// Writes shortcut (.lnk) files through the Windows shell link interface.
    /// </summary>
    public static class modLink
    {
        /// <summary>
        /// A null args, description or working directory leaves that field unset, and an icon path
        /// that is null or empty is skipped; otherwise the icon uses index 0. Save runs last so the
        /// file holds every value set before it.
        /// </summary>
        public static void CreateLink(string target, string lnkPath, string args, string description, string workingDir, string iconLocation)
        {
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            if (args != null) link.SetArguments(args);
            if (description != null) link.SetDescription(description);
            if (workingDir != null) link.SetWorkingDirectory(workingDir);
            if (!string.IsNullOrEmpty(iconLocation)) link.SetIconLocation(iconLocation, 0);
            ((IPersistFile)link).Save(lnkPath, true);
            Marshal.ReleaseComObject(link);
        }

        /// <summary>
        /// Using new on this ComImport class creates the COM object registered under its Guid, and
        /// casting it to IShellLinkW queries for that interface.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink { }

        // Slots in vtable order; the ones the setup does not call are placeholders.
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath();
            void GetIDList();
            void SetIDList();
            void GetDescription();
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory();
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments();
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey();
            void SetHotkey();
            void GetShowCmd();
            void SetShowCmd();
            void GetIconLocation();
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
            void SetRelativePath();
            void Resolve();
            /// <summary>
            /// SetPath sits in the last slot, so every slot above it must stay where it is:
            /// dropping or reordering one sends the calls to other methods.
            /// </summary>
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
