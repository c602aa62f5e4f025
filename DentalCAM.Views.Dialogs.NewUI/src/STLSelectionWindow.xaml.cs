/*
 * Modal dialog that shows an imported STL model with its height, material and machining options,
 * and lets the user pick a strategy and switch carving and drilling calculation. The constructor
 * creates the view model and hands it the 3D visualizer. OpenDialog fills the view model, imports
 * the model, shows the window, and writes the choices back through its ref parameters. Window
 * events are forwarded to view model commands.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using MeldeRix.Visualization;
using Unclassified.TxLib;
using ColorGradient = MeldeRix.ColorGradient;
using ColorGradientType = MeldeRix.ColorGradientType;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for STLSelectionWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class STLSelectionWindow : Window, ISTLSelectionWindow
    {
        public STLSelectionWindow()
        {
            // Set before InitializeComponent so bindings created while loading the XAML find the
            // view model.
            DataContext = new STLSelectionViewModel();
            InitializeComponent();
            (mainSTLSelectionBorder.DataContext as STLSelectionViewModel).STLViewVisualizer =
                simulatorVisualizerSTL.SimulatorVisualizer;
            // Both gradient stops use the same color, so the background is a flat, partly
            // transparent fill.
            simulatorVisualizerSTL.SimulatorVisualizer.BackgroundColorGradient =
                new ColorGradient(ColorGradientType.Horizontal, Color.FromArgb(204, 247, 242, 249),
                    Color.FromArgb(204, 247, 242, 249));
            simulatorVisualizerSTL.SimulatorVisualizer.CoordinateAxes.IsVisible = false;
            simulatorVisualizerSTL.SimulatorVisualizer.Gnomon.IsVisible = false;
        }

        public void OpenDialog(string STLName, string height, string material, string name,
            ref string machiningStrategyType, ref bool isCalculateCarvingActivated, 
            ref bool isCalculateDrillingActivated, bool isAdditionalSettingsPanelVisible, Window parent)
        {
            var viewModel = mainSTLSelectionBorder.DataContext as STLSelectionViewModel;
            // Long names keep only their last 35 characters after an ellipsis: a 50-character name
            // becomes "..." plus characters 15 to 49. Only the displayed name changes; the import
            // uses name.
            if (STLName.Length >= 35)
                STLName = "..." + STLName.Substring(STLName.Length - 35, 35);
            viewModel.STLName = STLName;
            viewModel.Height = height;
            viewModel.Material = material;
            viewModel.SelectedMachiningStrategyType = machiningStrategyType;
            viewModel.IsCalculateCarvingActivated = isCalculateCarvingActivated;
            viewModel.IsCalculateDrillingActivated = isCalculateDrillingActivated;
            viewModel.AdditionalParametersPanelVisibility = isAdditionalSettingsPanelVisible ? Visibility.Visible : Visibility.Hidden;
            // The import runs after the display values are set, and the recommended-settings
            // status is refreshed after both the import and the options are in place.
            viewModel.ImportSTL(name);
            viewModel.UpdateRecommendedSettingsStatus();

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Owner = parent;
            ShowDialog();

            // The ref values change only if MyReply is set and a real strategy was picked instead
            // of the localized placeholder text; otherwise the caller keeps its own values.
            if (viewModel.MyReply && viewModel.SelectedMachiningStrategyType != Tx.T("STLSelectionWindow.SelectIndication"))
            {
                machiningStrategyType = viewModel.SelectedMachiningStrategyType;
                isCalculateCarvingActivated = viewModel.IsCalculateCarvingActivated;
                isCalculateDrillingActivated = viewModel.IsCalculateDrillingActivated;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void window_ContentRendered(object sender, System.EventArgs e)
        {
            ((STLSelectionViewModel)DataContext).WindowContentRenderedCommand.Execute(null);
        }

        private void MachiningStrategy_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ((STLSelectionViewModel)DataContext).MachiningStrategySelectionChangedCommand.Execute(null);
        }

        private void simulatorVisualizerSTL_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ((STLSelectionViewModel)DataContext).SimulatorVisualizerSizeChangedCommand.Execute(new object[] { e.NewSize.Width, e.NewSize.Height });
        }

        private void window_OnLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drags the window only from its top 75 pixels and never when maximized; DragMove
            // needs the left button held down.
            if (Mouse.GetPosition(this.sTLSelectionWindow).Y <= 75 &&
                this.sTLSelectionWindow.WindowState != WindowState.Maximized &&
                e.LeftButton == MouseButtonState.Pressed)
            {
                base.OnMouseLeftButtonDown(e);
                this.sTLSelectionWindow.DragMove();
            }
        }
    }
}
