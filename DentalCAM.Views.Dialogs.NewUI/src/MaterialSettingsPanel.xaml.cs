/*
 * User control whose code only loads its XAML layout through InitializeComponent; it holds no
 * state or logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for MaterialSettingsPanel.xaml
    /// </summary>
    public partial class MaterialSettingsPanel : System.Windows.Controls.UserControl
    {
        public MaterialSettingsPanel()
        {
            InitializeComponent();
        }
    }
}
