/*
 * Shows the calculation tab. It builds its view model from the residual-material tab, gives the
 * simulator a flat background, and hides the simulator's axes and gnomon. A mediator message
 * rebinds the job-time bar to the current job. On the first Loaded, the view model still has no
 * visualizer, so this one is attached and other parts are told to initialize their visualizers. On
 * later loads, the calculation-tab mouse action is restored when a blank is returned. The
 * view-list handlers forward clicks to the view model and keep a click on the already selected
 * view from having its normal effect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using DentalCAM.ViewModels.Module;
using DentalCAM.Views.Dialogs.NewUI.UserControls;
using MeldeRix.CNCSimVisualization.WPF;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic of CalculationTab.xaml
    /// </summary>
    public partial class CalculationTab : UserControl
    {
        public CalculationTab()
        {
            this.InitializeComponent();

            this.DataContext = new CalculationTabViewModel(residualMaterialTab);

            // Both ends of the radial gradient use the same color with alpha 204 of 255, so the
            // background is a flat, partly transparent tint.
            simulatorVisualizerSTL.SimulatorVisualizer.BackgroundColorGradient = new MeldeRix.ColorGradient(MeldeRix.ColorGradientType.Radial, System.Drawing.Color.FromArgb(204, 247, 242, 249), System.Drawing.Color.FromArgb(204, 247, 242, 249));
            simulatorVisualizerSTL.SimulatorVisualizer.CoordinateAxes.IsVisible = false;
            simulatorVisualizerSTL.SimulatorVisualizer.Gnomon.IsVisible = false;
            // The callback reads CurrentJobViewModel each time the message arrives, so the bar
            // picks up a job that was replaced after construction.
            Mediator.Instance.Register("CalculationTabRefreshCalculationBarViewModel", parameter => this.calculationJobTime.DataContext = (calculationGridTab.DataContext as CalculationTabViewModel).CurrentJobViewModel);
        }

        private void CalculationTab_Loaded(object sender, RoutedEventArgs e)
        {
            bool isInitializedAsBlank = false;
            // A null visualizer marks the first load; on later loads the one assigned here is
            // kept.
            if((calculationGridTab.DataContext as CalculationTabViewModel).CalculationTabVisualizer == null)
            {
                isInitializedAsBlank = true;
                (calculationGridTab.DataContext as CalculationTabViewModel).CalculationTabVisualizer = simulatorVisualizerSTL.SimulatorVisualizer;
                Mediator.Instance.Send("CalculationTabInitializeVisualizers", null);
            }
            this.calculationJobTime.DataContext = (calculationGridTab.DataContext as CalculationTabViewModel).CurrentJobViewModel;
            // Asks the mediator for the current blank; the result is only compared to null.
            var isRemoved = Mediator.Instance.Send("CalculationTabGetBlank", null) as Blank;
            // Skipped on the first load, so the mouse action is only restored when the tab is
            // shown again and a blank exists.
            if (!isInitializedAsBlank && isRemoved != null) 
            {
                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.CalculationTab);
            }

        }

        private void ViewPanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            (VisualizerOptions.DataContext as PropertiesAndJobDetailsViewModelBase).ViewButtonPressedCommand.Execute(null);
        }

        private void ViewPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // fix: selected view got maximized when view was clicked / has already been selected
            var listBox = (ListBox) sender;
            // Maps the clicked element up to its ListBoxItem, so clicks on inner parts of an item
            // count as clicks on that item.
            var item = ItemsControl.ContainerFromElement(listBox, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null && item.IsSelected)
            {
                // Clearing and restoring the index makes the list raise selection changes instead
                // of handling a repeat click on the same view; with an old index of 0, the
                // selection is left cleared. Marking the event handled stops the normal click
                // handling.
                int oldSelectedIndex = listBox.SelectedIndex;
                listBox.SelectedIndex = -1;
                if(oldSelectedIndex != 0)
                    listBox.SelectedIndex = oldSelectedIndex;
                e.Handled = true;
            }
        }

    }
}
