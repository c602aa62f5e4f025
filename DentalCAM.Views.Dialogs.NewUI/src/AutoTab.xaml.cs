using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for AutoTab.xaml
    /// </summary>
    public partial class AutoTab : UserControl
    {
        /// <summary>
        /// Empty tab with no code behind beyond loading its XAML.
        /// </summary>
        public AutoTab()
        {
            InitializeComponent();
        }
    }
}
