/*
 * Shows a multi-select open-file dialog for STL, constructionInfo and cam5zip files and appends
 * the chosen paths to the caller's list. It also stores the filter the user picked in a global
 * setting, so the next dialog lists that filter first. Filters whose names contain
 * "constructionInfo" are offered only when UseMetaData is set. Exceptions raised inside the dialog
 * flow are traced rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace DentalCAM.ViewModels.Module
{
    public class STLFileDialogStrategy : IFileDialogStrategy
    {
        public bool UseMetaData { get; set; }
        
        public string LastSelectedFolder { get; private set; }
        
        public void OpenDialog(string InitDir, List<string> NewDir, short Style, string Title)
        {
            List<CommonFileDialogFilter> filters = new List<CommonFileDialogFilter> {
                new CommonFileDialogFilter("STL files", "*.stl"),
                new CommonFileDialogFilter("constructionInfo files", "*.constructionInfo"),
                new CommonFileDialogFilter("STL/constructionInfo files", "*.stl, *.constructionInfo"),
                new CommonFileDialogFilter("cam5zip files", "*.cam5zip"),
            };

            var dialog = new CommonOpenFileDialog { Title = Title, EnsureFileExists = true, Multiselect = true };
            try
            {
                var lastIndex = Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.FileFilterIndex].GetVal());
                // A stored index outside the four filters, for example 7, falls back to 2, the
                // combined STL/constructionInfo filter.
                if (lastIndex < 0 || lastIndex >= filters.Count)
                {
                    lastIndex = 2;
                }

                // Puts the remembered filter first and keeps the rest in their original order, so
                // lastIndex 3 gives cam5zip, STL, constructionInfo, STL/constructionInfo.
                var resortedFilters = new List<CommonFileDialogFilter> {filters[lastIndex]};
                resortedFilters.AddRange(filters.Where((_, i) => i != lastIndex));

                foreach (var filter in resortedFilters)
                {
                    if (UseMetaData || !filter.DisplayName.Contains("constructionInfo"))
                    {
                        dialog.Filters.Add(filter);
                    }
                }
                dialog.Title = InitDir;

                // Updated on every navigation, so it holds the last folder visited even when the
                // dialog is cancelled.
                dialog.FolderChanging += (_,e) => { LastSelectedFolder = e.Folder; };

                if (InitDir != string.Empty)
                {
                    dialog.InitialDirectory = InitDir; //path
                }
                else
                {
                    //directorij ni načrtono, sklicuj se na možnost v setup-u
                    dialog.InitialDirectory = GlobalV.S[(int)ParameterAddresses.HK.Set.STLimpPath].GetVal().ToString(); 
                }
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    foreach (string fileName in dialog.FileNames)
                    {
                        NewDir.Add(fileName);
                    }

                    // SelectedFileTypeIndex is 1-based and counts positions in the reordered,
                    // possibly filtered list. The match by string maps it back to the position in
                    // the original list before it is saved.
                    var selectedFilter = dialog.Filters[dialog.SelectedFileTypeIndex - 1];
                    var selectedFilterIndex = filters.FindIndex(f => f.ToString() == selectedFilter.ToString());
                    if (selectedFilterIndex >= 0)
                    {
                        GlobalV.S[(int)ParameterAddresses.HK.Set.FileFilterIndex].SetValue(selectedFilterIndex, 0);
                    }
                }
            }
            catch (Exception exc)
            {
                ExceptionHandler.TraceException(exc);
            }

            // Placed after the try/catch so the dialog is released whether or not an exception was
            // traced.
            dialog.Dispose();
        }


        public void OpenDialog(string InitDir, ref string NewDir, short Style, string Title)
        {
            throw new NotImplementedException();
        }
    }
}
