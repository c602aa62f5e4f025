using System.Windows;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Represents the block grid section.
    /// </summary>
    public class BlockGridViewModel : ViewModelBase
    {
        private string _blockText;
        /// <summary>
        /// Defaults to Visibility.Visible, the enum's zero value, until a caller sets it.
        /// </summary>
        private Visibility _gridVisible;

        /// <summary>
        /// The string displayed on the block.
        /// </summary>
        public string BlockText
        {
            get { return _blockText; }
            set
            {
                _blockText = value;
                // Raised on every set, even for an unchanged value; the string must match the
                // property name for bindings to refresh.
                OnPropertyChanged("BlockText");
            }
        }

        /// <summary>
        /// Indicates if the grid is visible on open 3d.
        /// </summary>
        public Visibility GridVisible
        {
            get { return _gridVisible; }
            set
            {
                _gridVisible = value;
                OnPropertyChanged("GridVisible");
            }
        }
    }
}
