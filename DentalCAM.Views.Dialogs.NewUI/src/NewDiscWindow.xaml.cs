/*
 * Modal dialog for a new disc blank, built the same way as the block dialog but reading its view
 * model from mainDiscPanel. OpenDialog sizes the window to 90% of the main window within MaxWidth
 * and MaxHeight and blocks in ShowDialog. It then copies the view model's final state into the out
 * parameter whether or not a blank was saved, and returns the IsBlankSaved flag. Loaded and
 * Closing send true and false under the same mediator message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using DentalCAM.Utils;
using DentalCAM.ViewModels;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for NewDiscWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class NewDiscWindow : Window, INewBlankWindow
    {
        /// <summary>
        /// Fraction of the owner's actual width and height the dialog asks for before the maximum
        /// caps apply.
        /// </summary>
        protected const double SIZE_FACTOR = 0.9;

        public NewDiscWindow()
        {
            InitializeComponent();
        }

        public bool OpenDialog(out NewBlankWindowParameters windowParameters)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Owner = Application.Current.MainWindow;
            Width = Owner.ActualWidth * SIZE_FACTOR < MaxWidth ? Owner.ActualWidth * SIZE_FACTOR : MaxWidth;
            Height = Owner.ActualHeight * SIZE_FACTOR < MaxHeight ? Owner.ActualHeight * SIZE_FACTOR : MaxHeight;
            ShowDialog();

            var viewModel = mainDiscPanel.DataContext as NewBlankViewModel;
            // No color selected (index -1) produces null instead of indexing the list.
            string color = viewModel.ColorSelectedIndex != -1 ? viewModel.ColorList[viewModel.ColorSelectedIndex] : null;

            var layers = new List<string>();
            foreach (var element in viewModel.MultiLayerList)
            {
                layers.Add(element.LayerPercentage);
            }

            // Scaling factors are the texts of the first three scaling boxes; numberOfLayers is
            // the layer list's count converted to a short.
            windowParameters = new NewBlankWindowParameters()
            {
                materialID = viewModel.SelectedMaterialID,
                blankID = viewModel.SelectedBlankID,
                blankHeight = Convert.ToSingle(viewModel.SelectedHeight),
                diameter = viewModel.SelectedDimension,
                scalingFactors = new string[] {
                    viewModel.ScalingTextBoxProperties[0].Text,
                    viewModel.ScalingTextBoxProperties[1].Text,
                    viewModel.ScalingTextBoxProperties[2].Text
                },
                color = color,
                numberOfLayers = Convert.ToInt16(viewModel.MultiLayerList.Count),
                layers = layers,
                imagePath = viewModel.BlockImagePath
            };

            return viewModel.IsBlankSaved;
        }

        private void ColorList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ((NewBlankViewModel)mainDiscPanel.DataContext).ColorListSelectionChangedCommand.Execute(null);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CreateDiscWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Mediator.Instance.Send("MainUpdateOverlayBorderVisibility", false);
        }

        private void CreateDiscWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Sent with true here and false in Closing, so the message brackets the time the
            // dialog is shown.
            Mediator.Instance.Send("MainUpdateOverlayBorderVisibility", true);
            MaterialSearchFilter.Focus();
            System.Windows.Input.Keyboard.Focus(MaterialSearchFilter);
        }
    }
}
