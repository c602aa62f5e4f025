using System;
using Microsoft.WindowsAPICodePack.Dialogs;
using DentalCAM.Utils;
using System.Collections.Generic;

namespace DentalCAM.ViewModels.Module
{
    public class FolderDialogStrategy : ViewModels.Interfaces.IFileDialogStrategy
    {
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
            // The try sits inside the using, so the dialog is disposed even when an exception is
            // traced and swallowed.
            using (var dialog = new CommonOpenFileDialog())
                try
                {
                    dialog.IsFolderPicker = true;
                    if (!string.IsNullOrEmpty(Title))
                        dialog.Title = Title;
                    else
                        dialog.Title = Constants.Appl;
                    dialog.InitialDirectory = InitDir;
                    // NewDir is set for Style 0 or 1 and OK; otherwise it keeps its incoming
                    // value.
                    if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                        if(Style == 0 || Style == 1)
                            NewDir = dialog.FileName;
                }
                catch (Exception Exc)
                {
                    DentalCAM.Utils.ExceptionHandler.TraceException(Exc);
                }
        }

        // For Created CsvFileStrategy
        public void OpenDialog(string InitDir, List<String> NewDir, short Style, String Title = "")
        {
            // Folder picking supports only the single path overload.
            throw new NotSupportedException();
        }

    }
}
