using System;
using System.Collections.Generic;
using DentalCAM.ViewModels.Interfaces;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Lazy singleton that forwards dialog calls to the strategy that was set.
    /// </summary>
    public class FileDialogContext
    {
        private static readonly Lazy<FileDialogContext> _instance = new Lazy<FileDialogContext>(() => new FileDialogContext());
        public static FileDialogContext Instance => _instance.Value;
        private IFileDialogStrategy fileDialogStrategy;

        public void SetFileDialogStrategy(IFileDialogStrategy newFileDialogStrategy)
        {
            fileDialogStrategy = newFileDialogStrategy;
        }

        /// <summary>
        /// Open Dialog to
        /// * Select a Folder => set the output directory inclusive the selected folder
        /// * Only select a Folder => only set the output directory
        /// </summary>
        /// <param name="InitDir">Base directory</param>
        /// <param name="NewDir">Output Path if neccessary</param>
        /// <param name="Style">Style 0 = Set only Folder... 1 = Inclusive the Folder</param>
        /// <param name="Title">Dialog title</param>
        public void OpenDialog(string InitDir, ref String NewDir, short Style, String Title = "") 
        {
            // A strategy must be set first, or this dereferences null.
            fileDialogStrategy.OpenDialog(InitDir, ref NewDir, Style, Title);
        }

        // For Created CsvFileStrategy
        public void OpenDialog(string InitDir, List<String> NewDir, short Style, String Title = "")
        {
            // FolderDialogStrategy throws NotSupportedException for this overload.
            fileDialogStrategy.OpenDialog(InitDir, NewDir, Style, Title);
        }
    }
}
