using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DentalCAM.Localization;
using DentalCAM.ViewModels;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for BlankArchiveTab.xaml
    /// </summary>
    public partial class BlankArchiveTab : UserControl
    {
        public BlankArchiveTab()
        {
            InitializeComponent();
        }

        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Zugriff auf das Control über den 'sender'
            ComboBox comboBox = sender as ComboBox;

            // The editable text box exists only in the applied template, so this must run after
            // Loaded; a null comboBox or template throws here, unlike the guarded handler below.
            var textBox = comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
            if (textBox != null)
            {
                // Same gray as "#9d9e9f" in EditableComboBox_Loaded; keep both in step.
                textBox.SelectionBrush = new SolidColorBrush(Color.FromRgb(157,158,159));
            }
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as MainTabViewModel).InvokeHelp("blank-list");
        }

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

        /// <summary>
        /// Any selection change, and any text typed into a filter box, reapplies the archive filters;
        /// nothing happens when the DataContext is not a BlankTabViewModel.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, System.EventArgs e)
        {
            (((Control)sender).DataContext as BlankTabViewModel)?.BlankArchiveFilterChangedCommand.Execute(null);
        }
    }
}
