// Stands in for the Windows API Code Pack picker dialogs (Microsoft.WindowsAPICodePack.Dialogs) as
// FolderDialogStrategy and STLFileDialogStrategy use them. Plain: no dialog shows, ShowDialog answers Cancel.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok = 1,
        Cancel = 2
    }

    public class CommonFileDialogFilter
    {
        private readonly string extensionList;

        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            this.extensionList = extensionList;
        }

        public string DisplayName { get; }

        /// <summary>The name with its extensions, e.g. "STL files (*.stl)".</summary>
        public override string ToString()
        {
            return DisplayName + " (" + extensionList + ")";
        }
    }

    public class CommonFileDialogFolderChangeEventArgs : EventArgs
    {
        public CommonFileDialogFolderChangeEventArgs(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public bool EnsureFileExists { get; set; }

        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

        /// <summary>Raised while the user browses; with no dialog shown it never is.</summary>
        public event EventHandler<CommonFileDialogFolderChangeEventArgs> FolderChanging;

        /// <summary>Nothing is ever chosen, since the dialog answers Cancel.</summary>
        public string FileName => null;

        public IEnumerable<string> FileNames => Array.Empty<string>();

        /// <summary>One-based; the dialog opens on the first filter.</summary>
        public int SelectedFileTypeIndex => Filters.Count > 0 ? 1 : 0;

        public CommonFileDialogResult ShowDialog()
        {
            return CommonFileDialogResult.Cancel;
        }

        public void Dispose()
        {
        }
    }
}
