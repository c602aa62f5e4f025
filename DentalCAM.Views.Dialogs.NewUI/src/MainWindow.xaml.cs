/*
 * Code-behind for the main WPF window. It forwards UI events to the MainTabViewModel held in
 * DataContext, registers the dialog factories at construction and configures the 3D visualizers
 * when the window loads. It also lets the user drag items in the job list to reorder them.
 * _isSuppressingSelectionChanged stops a tab change made from code from re-entering the selection
 * handler. _draggedItem and _insertIndex carry one drag from mouse-down through DragOver to Drop,
 * which resets them. The UpdateAvailabilityChanged subscription is added in mainWindow_Loaded and
 * removed in mainWindow_Closing.
 */
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

using DentalCAM.Factories;
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using DentalCAM.ViewModels.Module;
using DentalCAM.Views.UserControls;

namespace DentalCAM.Views.Dialogs.NewUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Last tab index accepted while GlobalV.WorkflowIndex was 1 or less; a rejected tab change
        /// is reverted to this value.
        /// </summary>
        private int _previousTabIndex;
        /// <summary>
        /// Set around code-driven tab changes. WPF raises SelectionChanged synchronously on the
        /// assignment, so the nested call returns at once instead of recursing.
        /// </summary>
        private bool _isSuppressingSelectionChanged;
        /// <summary>
        /// Target position for a dropped job; -1 means no target yet. DragOver sets it and Drop
        /// consumes it and resets it.
        /// </summary>
        private int _insertIndex = -1;
        private bool _isNestingActivated;
        private Timer updateIconTimer;
        private Line _insertionLine = new Line { Stroke = Brushes.Blue, StrokeThickness = 2, Visibility = Visibility.Collapsed };

        public MainWindow()
        {
            // Must run first: the named XAML elements used below (CloudPopupWindow,
            // CopyBlankPanel) exist only after it.
            InitializeComponent();

            // Closes the cloud popup whenever the window loses activation, so it does not float
            // over other applications.
            Deactivated += (s, e) =>
            {
                CloudPopupWindow.IsOpen = false;
            };

            // The logic classes create their windows through these static factories, so they must
            // be set before any of that logic runs.
            MessageWindowLogic.messageWindowFactory = new MessageWindowFactory();
            // Lets other code ask for the back-to-blank-archive navigation through the mediator;
            // the handler ignores its arguments, so null is passed.
            Minidiator.Register("ForceBackButtonBlank_Click", (parameter) =>
            {
                BackButtonBlank_Click(null, null);
            });
            STLSelectionWindowLogic.STLSelectionWindowFactory = new STLSelectionWindowFactory();
            NewBlankWindowLogic.newBlankWindowFactory = new NewBlankWindowFactory();

            // The copy panel's back button reuses the new-blank handler and so also ends in
            // GoToNesting.
            CopyBlankPanel.BackToNewBlankPanelButton.Click += NewBlankButton_Click;
            // In TPC mode the window stays hidden: minimized, collapsed and out of the taskbar.
            // mainWindow_ContentRendered also returns early in this mode, so the window is never
            // maximized.
            if (ApplicationInfo.InTPC)
            {
                WindowState = WindowState.Minimized;
                Visibility = Visibility.Collapsed;
                ShowInTaskbar = false;
            }
        }

        private void NewBlankButton_Click(object sender, RoutedEventArgs e)
        {
            MainTabViewModel.Instance.GoToNesting();
        }

        private void BackButtonBlank_Click(object sender, RoutedEventArgs e)
        {
            MainTabViewModel.Instance.GoBackToBlankArchive();
        }

        bool _isChangedFromTop;
        private void MainTopTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors; changes raised from
            // NestingAndBarsTab are not treated as top-level tab changes.
            if (e.Source is NestingAndBarsTab)
            {
                return;
            }

            if (_isSuppressingSelectionChanged)
            {
                return;
            }

            // Past workflow step 1, changing tabs is refused. For example, with WorkflowIndex 2
            // and a click from tab 0 to tab 1, SelectedIndex is set back to 0. The guard swallows
            // the nested event, and the rest of this handler still runs.
            if (GlobalV.WorkflowIndex > 1 && sender is TabControl tabControl)
            {
                _isSuppressingSelectionChanged = true;
                tabControl.SelectedIndex = _previousTabIndex;
                _isSuppressingSelectionChanged = false;
            }
            else
            {
                // Records the accepted index. The cast assumes the sender is the TabControl.
                _previousTabIndex = ((TabControl)sender).SelectedIndex;
            }

            // Only changes whose original source is a TabControl reach the view model command;
            // selections bubbling from lists or combo boxes inside the tabs are filtered out here.
            if (e.OriginalSource is TabControl)
            {
                _isChangedFromTop = true;
                _isChangedFromTop = false;
                (DataContext as MainTabViewModel).MainTopTabControlSelectionChangedCommand.Execute(null);
            }
        }

        /// <summary>
        /// Load sequence. It ensures the STL import folder exists, gives both visualizers to the
        /// view model and styles them, and shares one options data context. It then queues the
        /// license check and awaits view model loading before the optional machine registration
        /// dialog.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!Directory.Exists(Constants.STLImportFolder))
            {
                Directory.CreateDirectory(Constants.STLImportFolder);
            }

            // The cast throws if DataContext is not a MainTabViewModel.
            var mainViewModel = (MainTabViewModel)DataContext;
            ((MainTabViewModel)DataContext).MainSimulatorVisualizer = NestingUserControl.simulatorVisualizerSTL.SimulatorVisualizer;
            ((MainTabViewModel)DataContext).MainSettingBarsSimulatorVisualizer = NestingUserControl.barVisualizer.SimulatorVisualizer;
            // Both gradient ends use the same ARGB value, so the background is one flat colour
            // with alpha 204 of 255.
            NestingUserControl.simulatorVisualizerSTL.SimulatorVisualizer.BackgroundColorGradient = new MeldeRix.ColorGradient(MeldeRix.ColorGradientType.Horizontal, System.Drawing.Color.FromArgb(204, 247, 242, 249), System.Drawing.Color.FromArgb(204, 247, 242, 249));
            NestingUserControl.simulatorVisualizerSTL.SimulatorVisualizer.CoordinateAxes.IsVisible = false;
            NestingUserControl.simulatorVisualizerSTL.SimulatorVisualizer.Gnomon.IsVisible = false;
            NestingUserControl.barVisualizer.SimulatorVisualizer.CoordinateAxes.IsVisible = false;
            NestingUserControl.barVisualizer.SimulatorVisualizer.Gnomon.IsVisible = false;

            // Both options panels bind to the nesting properties grid's data context, so an edit
            // in either one changes the same object.
            MainBlankInfoPanel.VisualizerOptions.DataContext = NestingUserControl.PropertiesGrid.DataContext;
            CalculateJobUserControl.VisualizerOptions.DataContext = NestingUserControl.PropertiesGrid.DataContext;

            // Queued at Normal priority rather than run inline, so it executes once this handler
            // yields to the dispatcher. Any exception shows the error text and ends the process
            // with exit code -1.
            mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    Main.CheckLicenses();
                    BindingErrorTraceListener.SetTrace(SourceLevels.Warning, TraceOptions.None);
                    Mediator.Instance.Send("ChangeLanguage", GlobalV.S[(int)ParameterAddresses.HK.Set.Language].GetIntVal());
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error during app loading." + Environment.NewLine + ex.ToString(), Constants.Appl, MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(-1);
                }
            }));
            // Awaited so that the registration check below sees the flag set by view model
            // loading.
            await mainViewModel.OnLoadWindow(null, false);

            if (!ApplicationInfo.InTPC)
            {
                if (mainViewModel.displayMachineRegistrationWindow)
                {
                    // Modal and owned by the main window; ShowDialog blocks the rest of this
                    // method until the dialog closes.
                    var dialog = new MachineRegistrationWindow()
                    {
                        DataContext = new MachineRegistrationViewModel(mainViewModel.licenseService, mainViewModel.machineStore),
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        ShowInTaskbar = false,
                        Owner = mainWindow
                    };
                    dialog.ShowDialog();
                }
            }

            // The taskbar icon is loaded from the application's pack resources only at the end of
            // loading.
            Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/NEW/TaskbarIcon.ico"));
        }

        #region WindowLoading
        /// <summary>
        /// Sets the drag cursor: copy for file drops and none for anything else, so only files
        /// appear droppable.
        /// </summary>
        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// The whole DragEventArgs goes to the blank tab's DropCommand, which reads the file list;
        /// non-file drops are ignored.
        /// </summary>
        private void DropArea_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                (DataContext as MainTabViewModel).BlankTabViewModel.DropCommand.Execute(e);
            }
        }

        /// <summary>
        /// Ensures maximizing and revealing the main grid happen on the first ContentRendered only;
        /// the auto-import timer is started on every call.
        /// </summary>
        bool firstRendering = true;
        private void mainWindow_ContentRendered(object sender, EventArgs e)
        {
            if (ApplicationInfo.InTPC)
            {
                return;
            }

            if (firstRendering)
            {
                firstRendering = false;
                this.WindowState = System.Windows.WindowState.Maximized;
                // Queued so the grid appears after the maximize above has been processed.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainWindowGrid.Visibility = Visibility.Visible;
                }));
            }
            ((MainTabViewModel)DataContext).StartAutoImportStlTimer();
        }

        /// <summary>
        /// Detaches the update handler added in mainWindow_Loaded, then passes the CancelEventArgs
        /// to the application shutdown routine.
        /// </summary>
        private void mainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            (this.DataContext as MainTabViewModel).UpdateAvailabilityChanged -= OnUpdateAvailabilityChanged;
            Main.EndApplication(0, e);
        }
        #endregion

        #region Settings
        /// <summary>
        /// The material tree has two levels: MaterialGroupViewModel groups and
        /// MaterialGroupListItemViewModel materials. Selecting a group hides the material settings
        /// panel, and selecting a material shows it.
        /// </summary>
        private void MaterialSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            MaterialGroupListItemViewModel materialGroup;
            SettingsTabViewModel viewModel = (SettingsTabViewModel)((FrameworkElement)e.Source).DataContext;
            var materialGroupList = viewModel.MaterialSubGroupNameList;
            if (e.NewValue is MaterialGroupViewModel materialGroupVM)
            {
                Mediator.Instance.Send("SettingsMaterialSettingsPanelVisibilityUpdated", false);

                // The group's position in MaterialSubGroupNameList is passed as-is; IndexOf yields
                // -1 when the group is not in that list.
                var index = materialGroupList.IndexOf(materialGroupVM);
                viewModel.MaterialSubGroupNameListSelectionChangedCommand.Execute(index);
            }
            else if ((materialGroup = e.NewValue as MaterialGroupListItemViewModel) != null)
            {
                Mediator.Instance.Send("SettingsMaterialSettingsPanelVisibilityUpdated", true);

                // The parent group is the one whose MaterialNames contains the material. If none
                // does, only the view model is told about the selection.
                var selectedGroup = materialGroupList.FirstOrDefault(group => group.MaterialNames.Contains(materialGroup));
                viewModel.MaterialSelectionChanged(materialGroup.Name);
                selectedGroup?.MaterialSelectionChangedCommand.Execute(new object[] { materialGroup.MaterialID, materialGroup.MaterialIndex });
            }
        }

        /// <summary>
        /// Broadcasts a request to close every popup when the window loses focus.
        /// </summary>
        private void mainWindow_Deactivated(object sender, EventArgs e)
        {
            Mediator.Instance.Send("CloseAllPopups", null);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ((MainTabViewModel)DataContext).ShowSettings();
        }

        #endregion Settings

        #region JobQueue Drag&Drop
        private Point _dragStartPoint;
        private JobViewModel _draggedItem;

        /// <summary>
        /// Records the press point in window coordinates and the job under the mouse. A press
        /// outside any job leaves _draggedItem null, so no drag can start.
        /// </summary>
        private void JobCalculationList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);

            _draggedItem = GetItemUnderMouse(e);
        }

        private void JobCalculationList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(null);

                // A drag starts only after the pointer moves beyond the system minimum drag
                // distance on either axis, so a plain click still selects. DoDragDrop blocks until
                // the drop ends.
                if (Math.Abs(currentPosition.X - _dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(currentPosition.Y - _dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (_draggedItem != null)
                    {
                        DragDrop.DoDragDrop(JobCalculationList, _draggedItem, DragDropEffects.Move);
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from current and returns the first element of type T, or null
        /// at the root.
        /// </summary>
        static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T)
                {
                    return (T)current;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Picks the insertion slot: the first item, other than the dragged one, whose vertical
        /// midpoint is below the pointer. For example, with rows 30 high at y 0, 30 and 60,
        /// dragging row 0 with the pointer at y 40 gives midpoint 45 for row 1, so _insertIndex is
        /// 1 and the line is drawn at y 30.
        /// </summary>
        private void JobCalculationList_DragOver(object sender, DragEventArgs e)
        {
            if (_draggedItem == null)
            {
                return;
            }

            ListView listView = sender as ListView;
            Point posInList = e.GetPosition(listView);
            bool foundPosition = false;

            for (int i = 0; i < listView.Items.Count; i++)
            {
                // Virtualized rows have no generated container and return null, so they are
                // skipped.
                ListViewItem container = (ListViewItem)listView.ItemContainerGenerator.ContainerFromIndex(i);
                if (container != null && container.DataContext != _draggedItem)
                {
                    // The bounds give the row height, and the transform gives the row's top edge
                    // in list coordinates.
                    Rect bounds = VisualTreeHelper.GetDescendantBounds(container);
                    var transform = container.TransformToAncestor(listView);
                    Point posInContainer = transform.Transform(new Point(0, 0));

                    if (posInList.Y < posInContainer.Y + bounds.Height / 2)
                    {
                        _insertIndex = i;
                        ShowInsertionLine(posInContainer.Y);
                        foundPosition = true;
                        break;
                    }
                }
            }

            // No midpoint is below the pointer, so the job goes to the end and the line is drawn 4
            // units above the list's bottom.
            if (!foundPosition)
            {
                _insertIndex = listView.Items.Count;
                ShowInsertionLine(((ListView)sender).ActualHeight - 4);
            }
        }

        /// <summary>
        /// Moves the job within the list, then gives the view model a new list. Example with
        /// [A,B,C,D], dragging A to slot 3: removing gives [B,C,D], 0 &lt; 3 lowers the slot to 2,
        /// and inserting gives [B,C,A,D].
        /// </summary>
        private void JobCalculationList_Drop(object sender, DragEventArgs e)
        {
            var items = JobCalculationList.ItemsSource as List<JobViewModel>;
            if (_draggedItem != null && _insertIndex >= 0)
            {
                int draggedIndex = items.IndexOf(_draggedItem);
                items.Remove(_draggedItem);

                // Removing an item that sat before the target shifts the target one place left.
                if (draggedIndex >= 0 && draggedIndex < _insertIndex)
                {
                    _insertIndex--;
                }

                // Keeps a slot of Count, meaning append, valid after the removal.
                if (_insertIndex > items.Count)
                {
                    _insertIndex = items.Count;
                }

                items.Insert(_insertIndex, _draggedItem);
            }

            (DataContext as MainTabViewModel).JobCalculationList = new List<JobViewModel>(items);
            // Hides the indicator and clears the drag state, so the next drag starts from no
            // target.
            HideInsertionLine();

            _draggedItem = null;
            _insertIndex = -1;
        }

        /// <summary>
        /// Positions the insertion indicator through its top margin, in list coordinates.
        /// </summary>
        private void ShowInsertionLine(double y)
        {
            InsertionLine.Visibility = Visibility.Visible;
            InsertionLine.Margin = new Thickness(0, y, 0, 0);
        }

        private void HideInsertionLine()
        {
            InsertionLine.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Accepts mouse or drag arguments and falls back to (0,0) for any other type. It hit-tests
        /// the job list and returns the DataContext of the enclosing ListViewItem as a
        /// JobViewModel, or null.
        /// </summary>
        private JobViewModel GetItemUnderMouse(RoutedEventArgs e)
        {
            Point pos = (e as MouseEventArgs)?.GetPosition(JobCalculationList) ?? (e as DragEventArgs)?.GetPosition(JobCalculationList) ?? default;
            HitTestResult hit = VisualTreeHelper.HitTest(JobCalculationList, pos);
            if (hit == null)
            {
                return null;
            }

            var listViewItem = VisualUpwardSearch<ListViewItem>(hit.VisualHit);
            return listViewItem?.DataContext as JobViewModel;
        }

        /// <summary>
        /// Returns source itself if it is a T, otherwise its nearest visual ancestor of type T, or
        /// null.
        /// </summary>
        private static T VisualUpwardSearch<T>(DependencyObject source) where T : DependencyObject
        {
            while (source != null && !(source is T))
            {
                source = VisualTreeHelper.GetParent(source);
            }

            return source as T;
        }
        #endregion JobQueue Drag&Drop

        /// <summary>
        /// Moves the PropertyChanged subscription from the old settings view model to the new one,
        /// so only the current one drives Vm_PropertyChanged.
        /// </summary>
        private void MainSettingsPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldViewModel = e.OldValue as SettingsTabViewModel;
            var newViewModel = e.NewValue as SettingsTabViewModel;

            if (oldViewModel != null)
            {
                oldViewModel.PropertyChanged -= Vm_PropertyChanged;
            }

            if (newViewModel != null)
            {
                newViewModel.PropertyChanged += Vm_PropertyChanged;
            }
        }

        /// <summary>
        /// When the sub-group list is replaced and nothing is selected, the first tree item is
        /// selected. If its container is not generated yet, nothing is selected.
        /// </summary>
        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SettingsTabViewModel.MaterialSubGroupNameList) &&
                MaterialGroupList != null && MaterialGroupList.SelectedItem == null)
            {
                if ((MaterialGroupList?.DataContext as SettingsTabViewModel)?.MaterialSubGroupNameList is not null &&
                    MaterialGroupList.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem firstTreeViewItem)
                {
                    firstTreeViewItem.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Accordion behaviour: pressing a top-level group collapses every other group. For a
        /// nested material item, the root generator does not return a MaterialGroupViewModel, so
        /// nothing collapses.
        /// </summary>
        private void MaterialGroupList_PreviewMouseDown(object sender, MouseButtonEventArgs eventArgs)
        {
            var mousePos = eventArgs.GetPosition(MaterialGroupList);

            var hitTestResult = MaterialGroupList.InputHitTest(mousePos) as DependencyObject;
            while (hitTestResult != null && !(hitTestResult is TreeViewItem))
            {
                hitTestResult = VisualTreeHelper.GetParent(hitTestResult);
            }

            var clickedItem = hitTestResult as TreeViewItem;
            if (hitTestResult == null)
            {
                return;
            }
            var clickedMaterialGroup = MaterialGroupList.ItemContainerGenerator.ItemFromContainer(clickedItem) as MaterialGroupViewModel;
            if (clickedMaterialGroup == null)
            {
                return;
            }

            foreach (var otherGroup in MaterialGroupList.Items.OfType<MaterialGroupViewModel>().Where(g => g != clickedMaterialGroup))
            {
                var container = MaterialGroupList.ItemContainerGenerator.ContainerFromItem(otherGroup) as TreeViewItem;
                container.IsExpanded = false;
            }
        }

        /// <summary>
        /// Allows only digit input and at most 5 characters; the length is checked on the text
        /// before the new input is added.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!e.Text.All(char.IsDigit))
            {
                e.Handled = true; // Block non-numeric characters
                return;
            }

            if ((sender as System.Windows.Controls.TextBox).Text.Length >= 5)
            {
                e.Handled = true; // Block if the text length exceeds or equals the limit
            }
        }

        /// <summary>
        /// Space usually does not raise PreviewTextInput in a WPF TextBox, so it has to be blocked
        /// at the key level.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true; // Block space key entirely
            }
        }

        /// <summary>
        /// Returns early when there is no view model or when the STL visualizer is already
        /// assigned, so this setup runs once even if Loaded fires again.
        /// </summary>
        private void mainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var mainWindow = this.DataContext as MainTabViewModel;
            if (mainWindow is null || mainWindow.StlFilesimulatorVisualizerSTL is not null)
            {
                return;
            }

            mainWindow.StlFilesimulatorVisualizerSTL = stlVisualizer.SimulatorVisualizer;
            stlVisualizer.SimulatorVisualizer.BackgroundColorGradient = new MeldeRix.ColorGradient(MeldeRix.ColorGradientType.Horizontal, System.Drawing.Color.Transparent, System.Drawing.Color.Transparent);
            stlVisualizer.SimulatorVisualizer.CoordinateAxes.IsVisible = false;
            stlVisualizer.SimulatorVisualizer.Gnomon.IsVisible = false;
            stlVisualizer.Width = 470;
            stlVisualizer.Height = 520;

            // Reloads the machine type choices whenever licensing asks for a reload.
            mainWindow.LicensingViewModel.ReloadRequested += (senderTwo, args) =>
            {
                MachineTypeComboBox.LoadData();
            };

            ((MainTabViewModel)this.DataContext).UpdateAvailabilityChanged += OnUpdateAvailabilityChanged;
        }

        /// <summary>
        /// Scrolls by the raw wheel delta. One notch up (Delta 120) lowers the offset by 120 units.
        /// Marking the event handled stops inner controls from scrolling as well.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scv = (ScrollViewer)sender;
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Opens the same modal registration dialog as at load, on demand and regardless of the
        /// load-time flag.
        /// </summary>
        private void EditMachines_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (mainWindow.DataContext as MainTabViewModel);
            var dialog = new MachineRegistrationWindow()
            {
                DataContext = new MachineRegistrationViewModel(viewModel.licenseService, viewModel.machineStore),
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                Owner = mainWindow
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Ignored while a code-driven tab change is in progress. Otherwise it runs the same view
        /// model command as a top tab change and notes whether step 4 became active.
        /// </summary>
        private void WorkflowStepper_ActiveStepIndexChanged(object sender, int newIndex)
        {
            var viewModel = (mainWindow.DataContext as MainTabViewModel);

            if (_isSuppressingSelectionChanged)
            {
                return;
            }

            _isChangedFromTop = true;
            _isNestingActivated = newIndex == 4;
            _isChangedFromTop = false;
            viewModel.MainTopTabControlSelectionChangedCommand.Execute(null);
        }

        /// <summary>
        /// Tab 0 navigation goes through the view model, which decides whether to allow it. The
        /// press is marked handled so the control gets no normal click.
        /// </summary>
        private void MainWorkflowButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            (this.DataContext as MainTabViewModel).TryNavigateToTab(0);
            e.Handled = true;
        }

        /// <summary>
        /// Tab 1 navigation goes through the view model, and the press is marked handled.
        /// </summary>
        private void BlankArchiveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            (this.DataContext as MainTabViewModel).TryNavigateToTab(1);
            e.Handled = true;
        }

        /// <summary>
        /// Tab 2 navigation goes through the view model, and the press is marked handled.
        /// </summary>
        private void JobQueueButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            (this.DataContext as MainTabViewModel).TryNavigateToTab(2);
            e.Handled = true;
        }

        private void CloudPopupButton_Click(object sender, RoutedEventArgs e)
        {
            var button = PopupButtonContentControl;

            // The popup is anchored to the content control, offset 2 units horizontally and 35
            // units vertically.
            CloudPopupWindow.PlacementTarget = button;
            CloudPopupWindow.VerticalOffset = button.ActualHeight;
            CloudPopupWindow.HorizontalOffset = 2;
            CloudPopupWindow.VerticalOffset = 35;
        }

        /// <summary>
        /// Shows the modal update window only when the view model reports an update; otherwise
        /// nothing happens.
        /// </summary>
        private void OnUpdateAvailabilityChanged(object sender, EventArgs e)
        {
            MainTabViewModel viewModel = (DataContext as MainTabViewModel);
            if (viewModel.IsUpdateAvailable)
            {
                var updateWindow = new UpdateWindow
                {
                    DataContext = new UpdateWindowViewModel(viewModel.newestUpdateVersion),
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Owner = this
                };
                updateWindow.ShowDialog();
            }
        }

    }
}
