/*
 * Code-behind for the blank info tab. The constructor registers two mediator handlers, builds the
 * tab's view model around the residual-material job displayer, and styles the 3D visualizer; the
 * Loaded handler then passes that visualizer to the view model. Selecting a job shows a
 * SelectionBorder on the selected row only. Row containers may not exist yet, so the border update
 * runs again once the container generator reports ContainersGenerated. Clicks on job expanders,
 * STL lists, the visualizer and the view panel are forwarded as view-model commands.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using DentalCAM.Views.Dialogs.NewUI.UserControls;
using MaterialDesignThemes.Wpf;
using ObdaRa;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for BlankInfoTab.xaml
    /// </summary>
    
    public partial class BlankInfoTab : UserControl
    {
        public BlankInfoTab()
        {
            // Returns the PackIconKind whose name equals the parameter's text; Enum.Parse throws
            // when no member matches.
            Mediator.Instance.Register("GetPackIcon", (object parameter) =>
            {
                return Enum.Parse(typeof(PackIconKind), parameter.ToString());
            });
            // Expands the job expander of the row at the given index, e.g. "2" opens the third job
            // when at least three jobs are listed; nothing happens when that row's container or
            // expander has not been generated yet.
            Mediator.Instance.Register("BlankInfoTabOpenJobExpander", (object parameter) =>
            {
                if (JobList.Items.Count > int.Parse(parameter.ToString()))
                {
                    var item = JobList.Items[int.Parse(parameter.ToString())];
                    var listViewItem = JobList.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;

                    var jobExpander = listViewItem == null ? null : ComponentUtils.FindVisualChild<CustomJobExpander>(listViewItem);
                    if (jobExpander != null)
                        jobExpander.IsExpanded = true;
                }
            });

            
            InitializeComponent();
            // The view model needs residualMaterialJobDisplayer, which exists only after
            // InitializeComponent has built the XAML elements.
            DataContext = new BlankInfoTabViewModel(residualMaterialJobDisplayer);
            
            // Both gradient ends share one colour, so the background is a flat pale tint with
            // alpha 204 of 255.
            blankInfoVisualizer.SimulatorVisualizer.BackgroundColorGradient = new MeldeRix.ColorGradient(MeldeRix.ColorGradientType.Diagonal, System.Drawing.Color.FromArgb(204, 247, 242, 249), System.Drawing.Color.FromArgb(204, 247, 242, 249));
            blankInfoVisualizer.SimulatorVisualizer.CoordinateAxes.IsVisible = false;
            blankInfoVisualizer.SimulatorVisualizer.Gnomon.IsVisible = false;
        }

        /// <summary>
        /// Hands the simulator visualizer to the view model bound to mainGrid once the control is
        /// loaded.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (mainGrid.DataContext as BlankInfoTabViewModel).BlankInfoVisualizer = blankInfoVisualizer.SimulatorVisualizer;
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Blocks until the dispatcher has run all queued work above Background priority, such
            // as pending layout of the list, before the borders are updated.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));

            (sender as ListView).ItemContainerGenerator.StatusChanged += OnItemContainerGeneratorStatusChanged;

            // Rows already generated get their border now; the StatusChanged handler subscribed
            // above covers rows whose containers are generated later.
            UpdateBorderVisibility();
            // SelectionChanged also bubbles up from each job's STL list; only the job list's own
            // change selects another job.
            if (e.OriginalSource == JobList)
                (mainGrid.DataContext as BlankInfoTabViewModel).JobSelectionChangedCommand.Execute(null);
        }

        /// <summary>
        /// Shows the SelectionBorder inside each job's container only while that row is selected;
        /// rows without a generated container are skipped.
        /// </summary>
        private void UpdateBorderVisibility()
        {
            foreach (var item in JobList.Items)
            {
                var listViewItem = JobList.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                if (listViewItem != null)
                {
                    var border = FindDescendant<Border>(listViewItem, "SelectionBorder");
                    if (border != null)
                    {
                        border.Visibility = listViewItem.IsSelected ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Once containers are generated, the borders are updated and this handler unsubscribes
        /// itself.
        /// </summary>
        private void OnItemContainerGeneratorStatusChanged(object sender, EventArgs e)
        {
            if (JobList.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                UpdateBorderVisibility();
                JobList.ItemContainerGenerator.StatusChanged -= OnItemContainerGeneratorStatusChanged;
            }
            else
            {
                JobList.ItemContainerGenerator.StatusChanged += OnItemContainerGeneratorStatusChanged;
            }
        }

        /// <summary>
        /// Opens the clicked expander and selects its row's data item, which raises the job list's
        /// SelectionChanged and so the job selection command.
        /// </summary>
        private void CustomExpander_ExpanderClicked(object sender, EventArgs e)
        {
            var item = sender as CustomJobExpander;
            item.Expander.IsExpanded = true;
            
            var parent = FindParent<ListViewItem>(item);
            if (parent != null)
            {
                JobList.SelectedItem = parent.DataContext;  
            }
        }
        /// <summary>
        /// Climbs the visual tree starting at the child's parent and returns the nearest ancestor
        /// of type T, or null at the root; the child itself is never returned.
        /// </summary>
        private T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;

            T parent = parentObject as T;
            if (parent != null)
                return parent;

            return FindParent<T>(parentObject);
        }

        /// <summary>
        /// Depth-first search: each child is tested before its own subtree, and that subtree is
        /// searched before the next sibling; a null name accepts the first T found.
        /// </summary>
        private T FindDescendant<T>(DependencyObject element, string name = null) where T : FrameworkElement
        {
            if (element == null) return null;

            int childCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T typedChild)
                {
                    if (name == null || typedChild.Name == name)
                        return typedChild;
                }

                var descendant = FindDescendant<T>(child, name);
                if (descendant != null)
                    return descendant;
            }

            return null;
        }

        /// <summary>
        /// Forwards the STL index chosen inside a job expander to that job's own view model.
        /// </summary>
        private void JobExpander_STLSelectionChanged(object sender, int selectedIndex)
        {
            ((sender as CustomJobExpander).DataContext as BlankInfoTabViewModel.BlankInfoJobViewModel).STLSelectionChangedCommand.Execute(selectedIndex);
        }

        /// <summary>
        /// The clicked element is passed as the command parameter.
        /// </summary>
        private void BlankInfoVisualizerBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            (mainGrid.DataContext as BlankInfoTabViewModel).SimulatorVisualizerSTLPressedCommand.Execute(sender);
        }

        private void ViewPanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            (VisualizerOptions.DataContext as PropertiesAndJobDetailsViewModelBase).ViewButtonPressedCommand.Execute(null);
        }

        /// <summary>
        /// Clicking an already selected view item clears the selection and restores it, so
        /// selection changes are raised again. For index 0 nothing is restored, e.g. item 0
        /// selected and clicked leaves SelectedIndex at -1. Setting Handled stops the mouse-down
        /// from reaching the ListBox item.
        /// </summary>
        private void ViewPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var listBox = (ListBox)sender;

            var item = ItemsControl.ContainerFromElement(listBox, e.OriginalSource as DependencyObject) as ListBoxItem;

            if (item != null && item.IsSelected)
            {
                var restoreIndex = listBox.SelectedIndex;

                listBox.SelectedIndex = -1;
                if (restoreIndex != 0)
                {
                    listBox.SelectedIndex = restoreIndex;
                }

                e.Handled = true;
            }
        }
    }
}
