/*
 * Code-behind for the blank tab. The constructor registers two mediator handlers through which
 * other code enables or disables the tab's grid and shows or hides the block-workflow section.
 * Editable combo boxes get a grey text-selection brush, and typing in a filter box reapplies the
 * archive filters.
 */
using System.Windows.Controls;
using DentalCAM.Localization;
using System.Windows;
using System.Windows.Media;
using DentalCAM.Utils;
using MaterialDesignThemes.Wpf;
using DentalCAM.ViewModels;
using DentalCAM.Views.Dialogs.NewUI.UserControls;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for BlankTab.xaml
    /// </summary>
    public partial class BlankTab : UserControl
    {
        #region Construktor
        public BlankTab()
        {
            InitializeComponent();

            // The parameter must be a boxed bool; any other type makes the cast throw.
            Mediator.Instance.Register("EnableBlankTabGrid", (object paramter) => {
                BlankTabGrid.IsEnabled = (bool)paramter;
            });

            Mediator.Instance.Register("BlankTabUpdateBlockWorkflowVisibility", parameter => BlockWorkflowBlankTab.Visibility = (Visibility)parameter);
        }
        #endregion

        /// <summary>
        /// The template's PART_EditableTextBox can only be found once the template has been
        /// applied, hence the Loaded event; combo boxes without that part keep their default
        /// selection brush.
        /// </summary>
        private void EditableComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;

            if (comboBox != null && comboBox.Template != null)
            {
                var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
                if (textBox != null)
                {
                    var brushConverter = new BrushConverter();
                    textBox.SelectionBrush = (Brush)brushConverter.ConvertFromString("#9d9e9f");
                }
            }
        }

        /// <summary>Text typed into a filter box reapplies the filters.</summary>
        private void Filters_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((BlankTabViewModel)DataContext).BlankArchiveFilterChangedCommand.Execute(null);
        }
    }
}
