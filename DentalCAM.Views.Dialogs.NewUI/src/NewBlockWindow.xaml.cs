/*
 * Modal dialog that collects the settings for a new blank and returns them once it closes.
 * OpenDialog sizes the window against the application's main window and shows it modally. It then
 * copies the view model's final state into a NewBlankWindowParameters record. Load and close
 * handlers send one mediator message with true and then false, and a color selection change is
 * passed to a view model command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using MaterialDesignThemes.Wpf;
using Unclassified.TxLib;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for NewBlockWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class NewBlockWindow : Window, INewBlankWindow
    {
        /// <summary>
        /// Share of the owner window's size the dialog tries to take, capped by MaxWidth and
        /// MaxHeight.
        /// </summary>
        protected const double SIZE_FACTOR = 0.9;

        public NewBlockWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Blocks until the dialog closes, then reads the result from the view model bound in
        /// XAML. Parameters are always filled, even on cancel; the return value tells whether a
        /// blank was saved.
        /// </summary>
        public bool OpenDialog(out NewBlankWindowParameters windowParameters)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            // Owner must be set first, because the next two lines size the dialog from the owner's
            // actual size.
            Owner = Application.Current.MainWindow;
            // Takes the smaller of 90% of the owner and the maximum: an owner 1600 wide gives
            // 1440, which a MaxWidth of 1200 would cut to 1200.
            Width = Owner.ActualWidth * SIZE_FACTOR < MaxWidth ? Owner.ActualWidth * SIZE_FACTOR : MaxWidth;
            Height = Owner.ActualHeight * SIZE_FACTOR < MaxHeight ? Owner.ActualHeight * SIZE_FACTOR : MaxHeight;
            ShowDialog();

            // The view model is read only after ShowDialog returns, so the values are those left
            // when the user closed the window.
            var viewModel = mainBlockPanel.DataContext as NewBlankViewModel;
            // An index of -1 means no color is chosen, which yields a null color.
            string color = viewModel.ColorSelectedIndex != -1 ? viewModel.ColorList[viewModel.ColorSelectedIndex] : null;

            var layers = new List<string>();
            foreach (var element in viewModel.MultiLayerList)
            {
                layers.Add(element.LayerPercentage);
            }

            // Scaling factors are the raw text of the first three scaling boxes, so that list
            // needs at least three items; the layer count comes from the same list as the
            // percentages.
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

        private void ColorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((NewBlankViewModel)mainBlockPanel.DataContext).ColorListSelectionChangedCommand.Execute(null);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CreateBlockWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Mediator.Instance.Send("MainUpdateOverlayBorderVisibility", false);
        }

        private void CreateBlockWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Mediator.Instance.Send("MainUpdateOverlayBorderVisibility", true);
            // Focus sets logical focus and Keyboard.Focus gives the search box keyboard input, so
            // typing can start at once.
            MaterialSearchFilter.Focus();
            Keyboard.Focus(MaterialSearchFilter);
        }

        private void ListItemOverlayRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Prevent click event on MaterialList
            e.Handled = true;
        }

        private void ToolTipRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Prevent click event on MaterialList
            e.Handled = true;
        }
    }
}
