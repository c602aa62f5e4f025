/*
 * Code-behind for a nesting and bar-editing tab that forwards view events to commands on
 * MainTabViewModel, its PropertiesViewModel, STLEditViewModel and the bar editor's view model, and
 * relays app-wide messages through Mediator and Minidiator. The bar visualizer moves between two
 * hosts. When STLEditViewModel raises AutoBarStarting, the visualizer is lifted out of
 * simulatorVisualizerBorder into PropertiesGrid at a fixed size, and the event's Done handle is
 * signaled once it has loaded there. AutoBarDone puts it back. The autoBarStartCompleted field
 * carries that handle from the start handler to the Loaded handler. The calculation button
 * generates a job and, for one specific result, reloads jobs and resets the blank and tab views.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using DentalCAM.Utils;
using DentalCAM.ViewModels;
using DentalCAM.ViewModels.Module;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for NestingAndBarsTab.xaml
    /// </summary>
    public partial class NestingAndBarsTab : UserControl
    {
        /// <summary>
        /// Done handle of the pending automatic-bar start. OnAutoBarStart sets it and the Loaded
        /// handler signals and clears it, so it is non-null only while the relocated visualizer has
        /// not loaded yet.
        /// </summary>
        private System.Threading.ManualResetEventSlim autoBarStartCompleted;

        public NestingAndBarsTab()
        {
            InitializeComponent();
            // Lets other parts enable or disable the properties grid by message. The parameter
            // must be a bool, because the unboxing cast throws on anything else, including null.
            Mediator.Instance.Register("EnablePropertiesGrid", (paramter) =>
            {
                PropertiesGrid.IsEnabled = (bool)paramter;
            });
            // Both gradient endpoints use the same color, so the background is uniform rather than
            // graded.
            simulatorVisualizerSTL.SimulatorVisualizer.BackgroundColorGradient = new MeldeRix.ColorGradient(MeldeRix.ColorGradientType.LinearUpRight, System.Drawing.Color.FromArgb(((int)(((byte)(204)))), ((int)(((byte)(247)))), ((int)(((byte)(242)))), ((int)(((byte)(249))))), System.Drawing.Color.FromArgb(((int)(((byte)(204)))), ((int)(((byte)(247)))), ((int)(((byte)(242)))), ((int)(((byte)(249))))));
            simulatorVisualizerSTL.SimulatorVisualizer.CoordinateAxes.IsVisible = false;
            simulatorVisualizerSTL.SimulatorVisualizer.Gnomon.IsVisible = false;

            // The handlers subscribe on the shared singleton, and nothing in this class
            // unsubscribes them.
            STLEditViewModel viewModel = STLEditViewModel.Instance;
            viewModel.AutoBarStarting += OnAutoBarStart;
            viewModel.AutoBarDone += OnAutoBarDone;
        }

        /// <summary>
        /// Signals e.Done once the bar visualizer is laid out, either at once or after it has been
        /// moved into PropertiesGrid and loaded there.
        /// </summary>
        private void OnAutoBarStart(object sender, STLEditViewModel.TaskEventArgs e)
        {
            //Go Automatic Bars / Pins: send the Eventhandler here and not in the MainViewModel. This is way better.
            if (barVisualizer.Visibility == Visibility.Visible
                && !double.IsNaN(barVisualizer.ActualWidth) && barVisualizer.ActualWidth > 0.0)
            {
                // A visible visualizer with a real positive width is already laid out, so nothing
                // is moved and the handle is signaled immediately. A collapsed or zero-width
                // visualizer falls through to relocation.
                e.Done.Set();
                return;
            }

            // The data context is captured and set back on the control, so it stays the same after
            // the control is detached from the border and added to the grid, even if it was only
            // inherited.
            object barVisualizerViewModel = barVisualizer.DataContext;
            simulatorVisualizerBorder.Child = null;
            barVisualizer.DataContext = barVisualizerViewModel;
            // A fixed 300 by 300 size replaces the automatic size it had in the border;
            // OnAutoBarDone restores automatic sizing with NaN.
            barVisualizer.Height = 300;
            barVisualizer.Width = 300;
            PropertiesGrid.Children.Add(barVisualizer);
            // ZIndex -10 draws it beneath the grid's other children in column 1, so it can load
            // without covering the properties.
            barVisualizer.SetValue(Panel.ZIndexProperty, -10);
            barVisualizer.SetValue(Grid.ColumnProperty, 1);

            // The handle must be stored before Loaded can fire, because the Loaded handler signals
            // whatever this field holds.
            autoBarStartCompleted = e.Done;
            barVisualizer.Loaded += SimulatorVisualizerSettingBarsSide_Loaded;
        }

        private void OnAutoBarDone(object sender, EventArgs e)
        {
            // Returns early when the visualizer is still in the border, as happens when
            // OnAutoBarStart signaled without moving it.
            if (barVisualizer.Parent == simulatorVisualizerBorder)
                return;

            PropertiesGrid.Children.Remove(barVisualizer);
            barVisualizer.SetValue(Panel.ZIndexProperty, 0);
            // NaN restores automatic sizing inside the border.
            barVisualizer.Height = double.NaN;
            barVisualizer.Width = double.NaN;
            simulatorVisualizerBorder.Child = barVisualizer;
        }

        private void SimulatorVisualizerSettingBarsSide_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs once the visualizer has loaded inside PropertiesGrid. It releases the handle,
            // clears the field and unhooks itself, so later Loaded events do nothing here. It also
            // detaches BarVisualizer_SizeChanged from SizeChanged, which has no effect if that
            // handler was not attached.
            autoBarStartCompleted.Set();
            autoBarStartCompleted = null;
            barVisualizer.Loaded -= SimulatorVisualizerSettingBarsSide_Loaded;
            barVisualizer.SizeChanged -= BarVisualizer_SizeChanged;
        }

        private void ListView_ScrollSelectedIntoView(object sender, SelectionChangedEventArgs e)
        {
            // The sender must be a ListView; any other control gives null and the next line
            // throws.
            var lv = sender as ListView;

            if (lv.SelectedItem != null)
            {
                lv.ScrollIntoView(lv.SelectedItem);
            }
        }

        private void PopupWindow_Opened(object sender, EventArgs e)
        {
            // Focuses the popup text box with the caret at the start and no text selected.
            PopupTextBox.Focus();
            PopupTextBox.SelectionStart = 0;
            PopupTextBox.SelectionLength = 0;
        }

        private void CalculationButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The loading flag is cleared on both paths: after the normal run, and in the
                // catch, which also shows the exception.
                Mediator.Instance.Send("SetIsWindowLoading", true);
                var content = CalculationButton.DataContext;
                // Uses the view model bound to mainCard, not this control's own DataContext, to
                // reach the license service.
                MainTabViewModel viewModel = (mainCard.DataContext as MainTabViewModel);

                // GenJob receives the nesting folder name and archive index, plus a callback that
                // shows JobSummaryWindow modally for the CNC folder it is given.
                if (Mill.GenJob(Nesting.GetFolderName(), Nesting.GetArchivIndex(), viewModel.licenseService, "", (string MustCNCfolder) =>
                    {
                        var dialog = new JobSummaryWindow(MustCNCfolder)
                        {
                            ShowInTaskbar = false,
                            Owner = Window.GetWindow(this),
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        };
                        // GetValueOrDefault turns a null dialog result, such as from a window
                        // closed without setting one, into false.
                        return dialog.ShowDialog().GetValueOrDefault();
                    }) == 2)
                {
                    // Only a GenJob result of 2 runs this refresh. Jobs are reloaded from every
                    // CNC folder, the new-blank flag is reset, the top tab control goes to index
                    // 0, and the blank tab and notifications are refreshed. Any other result just
                    // ends the loading state.
                    Mediator.Instance.Send("SetIsWindowLoading", true);
                    foreach (string folder in GlobalV.Mp.GetCNCFolders())
                    {
                        Jobs.InitializeJobs(folder, false);
                    }
                    World3D.Instance.isNewBlankUsed = false;
                    Mediator.Instance.Send("MainTopTabControlSelectedIndexUpdated", 0);
                    Mediator.Instance.Send("UpdateBlankIsUnderCalculation", null);
                    Minidiator.Send("BlankTabCallRefreshView", null);
                    Minidiator.Send("Properties.ClearNotifications", null);
                }
                Mediator.Instance.Send("SetIsWindowLoading", false);
            }
            catch (Exception Ex)
            {
                Mediator.Instance.Send("SetIsWindowLoading", false);
                ExceptionHandler.ShowException(Ex);
            }
        }

        private void LabelPopup_Opened(object sender, EventArgs e)
        {
            // The focus change is queued on the dispatcher rather than run inside Opened, so it is
            // applied after the work already queued ahead of it.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LabelText.Focus();
                LabelText.SelectionStart = 0;
                LabelText.SelectionLength = 0;
            }));
        }

        private void ViewPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ListBox listBox = (ListBox)sender;
            // Finds the ListBoxItem containing the element under the mouse. A click outside every
            // item gives null and leaves normal handling alone.
            ListBoxItem listBoxItem = ItemsControl.ContainerFromElement(listBox, e.OriginalSource as DependencyObject) as ListBoxItem;


            // Check if the selected item was clicked. Without this statement, the PreviewMouseDown-event
            // will deselect the item that will be moved
            if (listBoxItem != null && listBoxItem.IsSelected)
            {
                //Store the currently selected index
                int storeSelectedIndex = listBox.SelectedIndex;

                // Deselect the item before the drag event started
                // Should only be for the very first element, otherwise most of it wont work
                listBox.SelectedIndex = -1;

                // Example: with item 2 selected, a click sets the index to -1 and then back to 2,
                // so selection handlers run twice and the item stays selected. With item 0
                // selected, the click leaves nothing selected.
                if (storeSelectedIndex != 0)
                {
                    // Select the item using the drag event
                    listBox.SelectedIndex = storeSelectedIndex;
                }

                // Marking the event handled keeps the ListBox's own click handling from changing
                // the selection set here.
                e.Handled = true;
            }
        }

        /// <summary>
        /// On release, the view button command runs for any mouse button, whether or not the press
        /// changed the selection.
        /// </summary>
        private void ViewPanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            (DataContext as MainTabViewModel).PropertiesViewModel.ViewButtonPressedCommand.Execute(null);
        }

        /// <summary>
        /// The STL edit panels: each expander carries its expand command in Tag (RoutedEventArgs
        /// as parameter; the view model marks it handled so outer expanders do not react).
        /// </summary>
        private void EditPanel_Expanded(object sender, RoutedEventArgs e)
        {
            ((DelegateCommand)((Expander)sender).Tag).Execute(e);
        }

        /// <summary>
        /// Collapsing the pins panel, or the orientation panel below, runs the matching collapse
        /// command on the STLEditViewModel singleton.
        /// </summary>
        private void SetPinsPanel_Collapsed(object sender, RoutedEventArgs e)
        {
            STLEditViewModel.Instance.SetPinsPanelCollapsedCommand.Execute(null);
        }

        private void OrientationPanel_Collapsed(object sender, RoutedEventArgs e)
        {
            STLEditViewModel.Instance.AdjustOrientationPanelCollapsedCommand.Execute(null);
        }

        /// <summary>
        /// Tabs and sliders of the STL editors: Tag carries the command that applies the choice
        /// once the mouse is released (the bound selection or value is in the view model by then).
        /// </summary>
        private void EditorCommand_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((DelegateCommand)((FrameworkElement)sender).Tag).Execute(null);
        }

        /// <summary>
        /// A machine picked from the open list (not one the view model selects): Tag carries the
        /// command that switches the nesting to that machine.
        /// </summary>
        private void MachineType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keyboard changes made while the list is closed also skip the command, because only
            // an open drop-down passes this check.
            if (((ComboBox)sender).IsDropDownOpen)
                ((DelegateCommand)((FrameworkElement)sender).Tag).Execute(null);
        }

        /// <summary>Sinter bar sliders, Tag "S", "H1", "H2" or "H3": the value before the change is kept for undo.</summary>
        private void SinterBarSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The Tag string goes unchanged to the command as its parameter, so the view model
            // knows which slider is about to move.
            MainTabViewModel.Instance.STLEditSinStegViewModel.SaveLastValueCommand.Execute(((FrameworkElement)sender).Tag);
        }

        /// <summary>The height command takes the slider index, 0 for H1 to 2 for H3.</summary>
        private void SinterBarSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            STLEditSinStegViewModel viewModel = MainTabViewModel.Instance.STLEditSinStegViewModel;
            // Any Tag other than S is read as a height slider. The digit after H gives the index
            // by char arithmetic: H2 gives '2' minus '1', which is 1. Such a tag needs at least
            // two characters.
            string slider = (string)((FrameworkElement)sender).Tag;
            if (slider == "S")
                viewModel.SSliderValueChangedCommand.Execute(null);
            else
                viewModel.HSliderValueChangedCommand.Execute(slider[1] - '1');
        }

        /// <summary>
        /// Mouse down, move and up on the main visualizer pass the border itself to the
        /// PropertiesViewModel commands; the wheel handler passes the event args instead.
        /// </summary>
        private void MainVisualizerBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            (DataContext as MainTabViewModel).PropertiesViewModel.SettingBarsMainVisualizerPressedCommand.Execute(sender);
        }

        private void MainVisualizerBorder_MouseMove(object sender, MouseEventArgs e)
        {
            (DataContext as MainTabViewModel).PropertiesViewModel.MainVisualizerMouseMoveCommand.Execute(sender);
        }

        private void MainVisualizerBorder_MouseUp(object sender, MouseButtonEventArgs e)
        {
            (DataContext as MainTabViewModel).PropertiesViewModel.MainVisualizerMouseUpCommand.Execute(sender);
        }

        private void MainVisualizerBorder_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            (DataContext as MainTabViewModel).PropertiesViewModel.MainVisualizerMouseWheelCommand.Execute(e);
        }

        /// <summary>
        /// Capturing the mouse keeps move and button-up events coming to this border while the
        /// pointer is outside it, so a drag in the small visualizer still reaches the released
        /// command. The button-up handler releases the capture.
        /// </summary>
        private void SimulatorVisualizerBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as Border).CaptureMouse();
            (barEditor.DataContext as STLEditSetBarsViewModel).SettingBarsSmallVisualizerPressedCommand.Execute(sender);
        }

        private void SimulatorVisualizerBorder_MouseMove(object sender, MouseEventArgs e)
        {
            (barEditor.DataContext as STLEditSetBarsViewModel).SettingBarsSmallVisualizerMouseMovedCommand.Execute(sender);
        }

        private void SimulatorVisualizerBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (sender as Border).ReleaseMouseCapture();
            (barEditor.DataContext as STLEditSetBarsViewModel).SettingBarsSmallVisualizerReleasedCommand.Execute(sender);
        }

        /// <summary>
        /// Forwards the barVisualizer field, not the sender, together with the size change to the
        /// bar editor's view model.
        /// </summary>
        private void BarVisualizer_SizeChanged(object visualizerControl, SizeChangedEventArgs e)
        {
            STLEditSetBarsViewModel setBarsViewModel = barEditor.DataContext as STLEditSetBarsViewModel;
            setBarsViewModel.BarVisualizerSizeChanged(barVisualizer, e);
        }

        private void SaveJobButton_Click(object sender, RoutedEventArgs e)
        {
            // The Minidiator reply must be a bool, or the unboxing cast throws.
            bool visible = (bool)Minidiator.Send("GetSetSideBarVisulizerVisibility", null);

            if (visible)
            {
                // The pins panel is collapsed before the exit confirmation, so it stays collapsed
                // even if the user then declines.
                STLEditViewModel.Instance.SetPinsPanelCollapsedCommand.Execute(null);
            }

            var viewModel = DataContext as MainTabViewModel;
            // Declining stops here, leaving the blank in use and the block and notifications as
            // they were.
            if (!viewModel.ConfirmExitNesting())
            {
                return;
            }
            // The blank is released before the view model deletes the block, if it is empty, and
            // notifications are cleared.
            Nesting.GetBlank().IsBeingUsed = false;
            viewModel.DeleteIfEmptyBlock();
            Minidiator.Send("Properties.ClearNotifications", null);

        }

        /// <summary>
        /// Heights are measured in screen coordinates from the top of simulatorVisualizerSTL. The
        /// total height is its bottom minus its top, and the usable height is the top of
        /// visualizerToolBar minus that same top. PointToScreen returns device pixels, so these
        /// values can differ from ActualHeight when display scaling is not 100%.
        /// </summary>
        private void Visualizer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var viewModel = DataContext as MainTabViewModel;

            // Total height of the visualizer
            var TopWindow = simulatorVisualizerSTL.PointToScreen(new System.Windows.Point(0, 0)).Y;
            var visualizerHeight = simulatorVisualizerSTL.PointToScreen(new System.Windows.Point(0, simulatorVisualizerSTL.ActualHeight)).Y;
            viewModel.NestingVisualizerHeight = visualizerHeight - TopWindow;

            // Usable height of the visualizer
            var usableHeight = visualizerToolBar.PointToScreen(new System.Windows.Point(0, 0)).Y;
            // Example: a top at 100, a bottom at 700 and the toolbar at 650 give a total of 600
            // and a usable height of 550.
            viewModel.NestingVisualizerUsableHeight = usableHeight - TopWindow;
            // The new size is passed as a two-element array, width first.
            viewModel.PropertiesViewModel.SimulatorVisualizerSizeChangedCommand.Execute(new object[] { e.NewSize.Width, e.NewSize.Height });

        }

        /// <summary>
        /// Sends wheel input from the list to its parents. Marking the preview handled stops the
        /// original wheel event, and a new bubbling MouseWheel is raised on the ListView itself.
        /// Raised there, the event's route starts above the list's inner scroll viewer, so an
        /// enclosing scroll viewer scrolls instead of the list.
        /// </summary>
        private void ListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Input already marked handled is left alone. The raised event is the bubbling
            // MouseWheel, not the preview, so it does not come back into this handler.
            if (!e.Handled)
            {
                e.Handled = true;
               
                var newEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                newEventArgs.RoutedEvent = UIElement.MouseWheelEvent;
                newEventArgs.Source = sender;

                (sender as ListView).RaiseEvent(newEventArgs);
            }
        }
    }
}
