/*
 * Code-behind for a job expander that holds a list of STL items and keeps the list selection, each
 * item's selection marker and other expanders in step. A preview mouse handler tells header clicks
 * from STL item clicks by climbing to named ancestors. STL clicks toggle the list selection, and
 * the list's change handler then sets each item's STLSelectionVisibility. Each instance registers
 * three mediator messages that carry { index, job, ... } arrays, and it acts according to whether
 * that job is its own DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaction logic for CustomJobExpander.xaml
    /// </summary>
    public partial class CustomJobExpander : UserControl
    {
        public CustomJobExpander()
        {
            InitializeComponent();
            // Hidden keeps the marker's layout space, unlike Collapsed.
            SelectionVisibility = Visibility.Hidden;
            // Every instance registers, so each message reaches all live expanders.
            Utils.Mediator.Instance.Register("UpdateSTLlistSelection", new Action<object>((parameter) =>
            {
                OnUpdateSTLlistSelection(parameter);
            }));

            Utils.Mediator.Instance.Register("UpdateCurrentSTLListSelection", new Action<object>((parameter) =>
            {
                OnUpdateCurrentSTLListSelection(parameter);
            }));

            Utils.Mediator.Instance.Register("UpdateSTLlistHighlight", new Action<object>((parameter) =>
            {
                OnHighlightSTLlistSelection(parameter);
            }));

        }

        public Visibility SelectionVisibility
        {
            get { return (Visibility)GetValue(SelectionVisibilityProperty); }
            set { SetValue(SelectionVisibilityProperty, value); }
        }

        public static readonly DependencyProperty SelectionVisibilityProperty =
            DependencyProperty.Register("SelectionVisibility", typeof(Visibility), typeof(CustomJobExpander));

        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(CustomJobExpander));

        public event EventHandler ExpanderClicked;
        public event EventHandler<int> STLSelectionChanged;

        private void Expander_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Running an empty delegate synchronously at Background priority first lets queued
            // higher-priority dispatcher work, such as layout and binding, complete.
            Application.Current.Dispatcher.Invoke(new Action(delegate { }), System.Windows.Threading.DispatcherPriority.Background);

            // Returning before e.Handled is set leaves header clicks to the expander's own header
            // handling.
            if (isHeader(e.OriginalSource as FrameworkElement))
                return;

            // The selection changes before ExpanderClicked is raised.
            if (IsSTLItem(e.OriginalSource as FrameworkElement))
            {
                STL_PreviewMouseLeftButtonDown(e);
            }

            ExpanderClicked?.Invoke(this, EventArgs.Empty);
            // Told after the job is selected, so the STL's details are those of this job.
            if (IsSTLItem(e.OriginalSource as FrameworkElement))
                STLSelectionChanged?.Invoke(this, STLList.SelectedIndex);

            // Marking the event handled stops later handlers of this mouse-down from reacting to
            // the body click.
            e.Handled = true;
        }

        /// <summary>
        /// True when the element or any ancestor carries one of the names. It climbs the logical
        /// Parent and falls back to TemplatedParent only when Parent is null, so parts inside a
        /// template reach their templated control. Null input gives false.
        /// </summary>
        private bool IsNamedElementFound(FrameworkElement element, params string[] name)
        {
            if (element == null)
                return false;

            for (int i = 0; i < name.Length; i++)
            {
                if (element.Name == name[i])
                    return true;
            }

            if (element.Parent == null && element.TemplatedParent == null)
                return false;

            if (element.Parent != null)
            {
                // A parent that is not a FrameworkElement becomes null here, and the next call
                // then ends the search with false.
                return IsNamedElementFound(element.Parent as FrameworkElement, name);
            }
            else
            {
                if (element.TemplatedParent != null)
                    return IsNamedElementFound(element.TemplatedParent as FrameworkElement, name);
            }

            return false;
        }

        /// <summary>
        /// DataContext must be a BlankInfoJobViewModel; null or another type makes the call throw.
        /// </summary>
        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.BlankInfoTabViewModel.BlankInfoJobViewModel).JobExpanderExpandedCommand.Execute(DataContext);
        }

        private bool IsSTLItem(FrameworkElement element)
        {
            return IsNamedElementFound(element, "STLItem");
        }

        private bool isHeader(FrameworkElement element)
        {
            return IsNamedElementFound(element, "BorderHeader", "HeaderSite");
        }

        /// <summary>
        /// Toggles expansion and marks the click handled so nothing further processes it.
        /// </summary>
        private void Button_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            IsExpanded = !IsExpanded;
            e.Handled = true;
        }

        /// <summary>
        /// Clicking the item that is already selected clears the selection, and clicking any other
        /// item selects it; both raise STLList_SelectionChanged.
        /// </summary>
        private void STL_PreviewMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            var listBoxItem = FindClickedListViewItem(e.OriginalSource as DependencyObject);
            if (listBoxItem != null)
            {
                if (listBoxItem.DataContext == STLList.SelectedItem)
                    STLList.SelectedItem = null;
                else
                    STLList.SelectedItem = listBoxItem.DataContext;
            }
        }

        /// <summary>
        /// Recomputes the marker for all items. Items without a generated container are skipped and
        /// keep their old value.
        /// </summary>
        private void STLList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var item in STLList.Items)
            {
                var listBoxItem = STLList.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;

                if (listBoxItem != null)
                {
                    (listBoxItem.DataContext as ViewModels.JobSTLViewModel).STLSelectionVisibility = (listBoxItem.IsSelected) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Climbs the visual tree and returns null when no ListViewItem lies above the element.
        /// </summary>
        private ListViewItem FindClickedListViewItem(DependencyObject originalSource)
        {
            while ((originalSource != null) && !(originalSource is ListViewItem))
            {
                originalSource = System.Windows.Media.VisualTreeHelper.GetParent(originalSource);
            }

            return originalSource as ListViewItem; ;
        }

        /// <summary>
        /// Works on the job's BlankInfoSTLs, not on this list. Index -1 applies the flag to all of
        /// them; otherwise only that index gets it and the rest are collapsed. For example, index 1
        /// with true over three STLs gives Collapsed, Visible, Collapsed.
        /// </summary>
        private void OnHighlightSTLlistSelection(object parameter)
        {
            var param = (object[])parameter;

            var index = Convert.ToInt32(param[0]);
            var job = param[1] as ViewModels.BlankInfoTabViewModel.BlankInfoJobViewModel;
            var visibile = ((bool)param[2] == true ? Visibility.Visible : Visibility.Collapsed);

            if (index == -1)
            {
                foreach (var item in job.BlankInfoSTLs)
                {
                    item.STLSelectionVisibility = visibile;
                }
            }

            else
            {
                for (var i = 0; i < job.BlankInfoSTLs.Count; i++)
                {
                    var STL = job.BlankInfoSTLs[i];
                    if (i == index)
                        STL.STLSelectionVisibility = visibile;
                    else
                        STL.STLSelectionVisibility = Visibility.Collapsed;
                }
            }

        }

        private void OnUpdateSTLlistSelection(object parameter)
        {
            var param = (object[])parameter;

            var index = Convert.ToInt32(param[0]);
            var daContext = param[1] as ViewModels.BlankInfoTabViewModel.BlankInfoJobViewModel;

            // Indexes past the last item are ignored: with 3 items, index 3 returns because 2 < 3.
            // Index -1 passes and clears the selection.
            if (STLList.Items.Count - 1 < index)
                return;

            // Only expanders showing other jobs follow this index; OnUpdateCurrentSTLListSelection
            // handles the matching one.
            if (this.DataContext != daContext)
                STLList.SelectedIndex = index;

        }

        private void OnUpdateCurrentSTLListSelection(object parameter)
        {
            var param = (object[])parameter;

            var index = Convert.ToInt32(param[0]);
            var daContext = param[1] as ViewModels.BlankInfoTabViewModel.BlankInfoJobViewModel;

            if (STLList.Items.Count - 1 < index)
                return;

            if (this.DataContext == daContext)
                STLList.SelectedIndex = index;
        }
    }
}
