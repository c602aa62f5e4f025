/*
 * Wraps one STL file path for display. The constructor strips the directory, keeps both the file
 * name with its extension and a short name without it, and starts with the selection marker
 * hidden.
 */
using System.Windows;

namespace DentalCAM.ViewModels
{
    public class JobSTLViewModel : ViewModelBase
    {
        public DelegateCommand STLSelectionChangedCommand
        {
            get;
            private set;
        }

        private string _STLName;

        public string STLName
        {
            get
            {
                return _STLName;
            }
            set
            {
                _STLName = value;
                OnPropertyChanged("STLName");
            }
        }

        private string _fullSTLName;

        public string FullSTLName
        {
            get
            {
                return _fullSTLName;
            }
            set
            {
                _fullSTLName = value;
                OnPropertyChanged("FullSTLName");
            }
        }

        private Visibility _STLSelectionVisibility;

        public Visibility STLSelectionVisibility
        {
            get
            {
                return _STLSelectionVisibility;
            }
            set
            {
                _STLSelectionVisibility = value;
                OnPropertyChanged("STLSelectionVisibility");
            }
        }

        public JobSTLViewModel(string name)
        {
            STLSelectionChangedCommand = new DelegateCommand(delegate
            {
                OnSTLSelectionChangedCommand();
            }, null);
            // Everything after the last backslash is kept; a path with no backslash gives
            // LastIndexOf -1, so the whole string is used.
            STLName = name.Substring(name.LastIndexOf('\\') + 1);
            FullSTLName = STLName;
            // Removes exactly four characters, e.g. "scans\\crown.stl" gives FullSTLName
            // "crown.stl" and STLName "crown". A name shorter than four characters throws
            // ArgumentOutOfRangeException.
            STLName = STLName.Substring(0, STLName.Length - 4);
            STLSelectionVisibility = Visibility.Hidden;
        }

        private void OnSTLSelectionChangedCommand()
        {
        }
    }
}
