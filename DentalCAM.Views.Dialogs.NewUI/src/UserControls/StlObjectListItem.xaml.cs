/*
 * Shows one STL file entry; a mouse press anywhere on it toggles selection on its STLFileViewModel
 * data context and does nothing for any other data context.
 */
using System.Windows;
using System.Windows.Input;
using DentalCAM.ViewModels;

#pragma warning disable IDE1006 // Naming convention
#pragma warning disable IDE0003 // Name can be simplified

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    public partial class StlObjectListItem
    {
        public StlObjectListItem()
        {
            InitializeComponent();
        }

        private void me_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is STLFileViewModel viewModel) viewModel.ToggleSelection();
        }
    }
}
