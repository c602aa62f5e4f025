/*
 * Code-behind for a user control that has no behaviour of its own beyond loading its declared
 * layout in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaction logic for BlankListItem.xaml
    /// </summary>
    public partial class BlankListItem : UserControl
    {
        public BlankListItem()
        {
            InitializeComponent();
        }
    }
}
