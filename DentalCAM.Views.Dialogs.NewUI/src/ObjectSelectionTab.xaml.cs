/*
 * User control tab whose only code moves a holder-type combo box's dropdown above the control.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for ObjectSelectionTab.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class ObjectSelectionTab : UserControl
    {
        public ObjectSelectionTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs at Loaded, when the templates are applied, to reach the inner WPF ComboBox named
        /// PART_ComboBox and its PART_Popup; a missing part ends the handler and leaves the default
        /// placement.
        /// </summary>
        private void HolderTypeComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            var combo = sender as DentalCAM.Views.UserControls.ComboBox;
            if (combo == null)
            {
                return;
            }

            var comboBox = combo.Template.FindName("PART_ComboBox", combo) as System.Windows.Controls.ComboBox;
            if (comboBox == null)
            {
                return;
            }

            var comboBoxPopup = comboBox.Template.FindName("PART_Popup", comboBox) as Popup;
            if (comboBoxPopup != null)
            {
                comboBoxPopup.Placement = PlacementMode.Top;
            }
        }
    }
}
