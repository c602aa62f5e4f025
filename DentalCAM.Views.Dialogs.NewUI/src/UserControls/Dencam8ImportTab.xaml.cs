/*
 * Hosts the import tab and gives each instance a new Dentalcam8ImportTabViewModel as its
 * DataContext.
 */
using DentalCAM.ViewModels;
using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    public partial class Dencam8ImportTab : UserControl
    {
        public Dencam8ImportTab()
        {
            InitializeComponent();
            this.DataContext = new Dentalcam8ImportTabViewModel();
        }
    }
}
