using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DentalCAM.ViewModels;

namespace DentalCAM.Views.UserControls
{
    /// <summary>
    /// Multi-select drop-down of the machine types: every licensed type with a check box, checked
    /// when it is among the available ones. A change hands the checked names to the licensing view
    /// model.
    /// </summary>
    public partial class MultipleComboBox : UserControl
    {
        public class Item
        {
            public string Name { get; set; }
            public bool IsSelected { get; set; }
        }

        private List<Item> items = new List<Item>();

        public MultipleComboBox()
        {
            InitializeComponent();
            Loaded += (sender, e) => LoadData();
        }

        /// <summary>
        /// Reloads the items from LicensingViewModel.MachineTypeList and AvailableMachineTypeList.
        /// </summary>
        public void LoadData()
        {
            LicensingTabViewModel viewModel = MainTabViewModel.Instance.LicensingViewModel;
            List<string> available = viewModel.AvailableMachineTypeList ?? new List<string>();

            items = viewModel.MachineTypeList.Select(name => new Item { Name = name, IsSelected = available.Contains(name) }).ToList();
            ItemsComboBox.ItemsSource = items;
            ItemsComboBox.Text = SelectedText();
        }

        private string SelectedText()
        {
            return string.Join(", ", items.Where(item => item.IsSelected).Select(item => item.Name));
        }

        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            Item changed = (Item)checkBox.DataContext;
            // Creating the check boxes replays the loaded state; only a real change counts.
            if (changed.IsSelected == (checkBox.IsChecked == true))
            {
                return;
            }
            changed.IsSelected = checkBox.IsChecked == true;
            ItemsComboBox.Text = SelectedText();
            List<object> selected = items.Where(item => item.IsSelected).Select(item => (object)item.Name).ToList();
            MainTabViewModel.Instance.LicensingViewModel.ChangedAvailableMachinesCommand.Execute(selected);
        }
    }
}
