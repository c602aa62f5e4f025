/*
 * Wraps a WPF combo box for picking a material, either a single MaterialEntry from the list or a
 * whole group through its header, and reports each change through SelectionChangedCommand. Every
 * change path builds a MaterialSelectorSelectionChangedEventArgs whose Kind is None, Single or
 * Group, executes the command with it, and only then writes the chosen name into Text. Writing
 * Text runs OnTextChanged, which shows the clear button while Text holds a name and collapses it
 * when Text is null or empty. The clear button, the group headers and the dropdown overlay are
 * separate handlers, but they share the SelectedIndex, Text and IsDropDownOpen properties.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using static DentalCAM.ViewModels.BlankTabViewModel;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaktionslogik für MaterialSelector.xaml
    /// </summary>
    public partial class MaterialSelector : UserControl
    {
        /// <summary>
        /// Registered as a plain IEnumerable, but the ItemsSource getter casts it to
        /// IEnumerable&lt;MaterialEntry&gt;, so any bound value must be a sequence of MaterialEntry
        /// or reading the property throws.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable),
            typeof(MaterialSelector));

        /// <summary>
        /// Starts at 0 and binds two-way by default, so a bound view model sees the index move to
        /// -1 when a group is chosen or the selection is cleared.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int),
            typeof(MaterialSelector), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object),
            typeof(MaterialSelector));
        /// <summary>
        /// Every write to Text runs OnTextChanged, which keeps the clear button's visibility in
        /// step with the text.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), 
            typeof(MaterialSelector), new FrameworkPropertyMetadata(OnTextChanged));
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool),
            typeof(MaterialSelector));
        public static readonly DependencyProperty SelectionChangedCommandProperty = DependencyProperty.Register("SelectionChangedCommand",
            typeof(DelegateCommand), typeof(MaterialSelector));
        /// <summary>
        /// Only set from OnTextChanged; it has no registered default, so until Text is first
        /// written it keeps the Visibility enum default.
        /// </summary>
        protected static DependencyProperty ClearSelectionButtonVisibilityProperty = DependencyProperty.Register("ClearSelectionButtonVisibility",
            typeof(Visibility), typeof(MaterialSelector));
        public static readonly DependencyProperty HintProperty = DependencyProperty.Register("Hint", typeof(string),
            typeof(MaterialSelector));
        public MaterialSelector()
        {
            InitializeComponent();
        }
        public IEnumerable<BlankTabViewModel.MaterialEntry> ItemsSource
        {
            get
            {
                return (IEnumerable<BlankTabViewModel.MaterialEntry>)GetValue(ItemsSourceProperty);
            }
            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }

        public int SelectedIndex
        {
            get
            {
                return (int)GetValue(SelectedIndexProperty);
            }
            set
            {
                SetValue(SelectedIndexProperty, value);
            }
        }

        public object SelectedItem
        {
            get
            {
                return (object)GetValue(SelectedItemProperty);
            }
            set
            {
                SetValue(SelectedItemProperty, value);
            }
        }

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        /// <summary>
        /// Collapses the clear button for a null or empty Text and shows it otherwise; for example,
        /// Text "" gives Collapsed and Text "Zirconia" gives Visible. Any other DependencyObject is
        /// ignored.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MaterialSelector materialSelector = d as MaterialSelector;
            if (materialSelector != null)
            {
                materialSelector.ClearSelectionButtonVisibility = string.IsNullOrEmpty(materialSelector.Text)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public bool IsDropDownOpen
        {
            get
            {
                return (bool)GetValue(IsDropDownOpenProperty);
            }
            set
            {
                SetValue(IsDropDownOpenProperty, value);
            }
        }

        public DelegateCommand SelectionChangedCommand
        {
            get
            {
                return (DelegateCommand)GetValue(SelectionChangedCommandProperty);
            }
            set
            {
                SetValue(SelectionChangedCommandProperty, value);
            }
        }

        protected Visibility ClearSelectionButtonVisibility
        {
            get
            {
                return (Visibility)GetValue(ClearSelectionButtonVisibilityProperty);
            }
            set
            {
                SetValue(ClearSelectionButtonVisibilityProperty, value);
            }
        }

        public string Hint
        {
            get
            {
                return (string)GetValue(HintProperty);
            }
            set
            {
                SetValue(HintProperty, value);
            }
        }

        /// <summary>
        /// Does nothing unless the command exists and CanExecute(null) returns true. An empty
        /// AddedItems (the selection was removed) reports Kind None with an empty name. Otherwise
        /// the first added item is reported as Kind Single with its Name. The command runs before
        /// Text changes, so its handler still sees the previous text.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectionChangedCommand?.CanExecute(null) != true)
            {
                return;
            }

            if (e.AddedItems.Count == 0)
            {
                string materialName = string.Empty;
                MaterialSelectorSelectionChangedEventArgs args = new MaterialSelectorSelectionChangedEventArgs()
                {
                    Kind = SelectionKind.None,
                    MaterialName = materialName
                };
                SelectionChangedCommand.Execute(args);
                Text = materialName;
            }
            else
            {
                // An added item that is not a MaterialEntry yields a null name, which reaches the
                // command as-is and collapses the clear button once written to Text.
                string materialName = (e.AddedItems[0] as MaterialEntry)?.Name;
                MaterialSelectorSelectionChangedEventArgs args = new MaterialSelectorSelectionChangedEventArgs()
                {
                    Kind = SelectionKind.Single,
                    MaterialName = materialName
                };
                SelectionChangedCommand.Execute(args);
                Text = materialName;
            }
        }

        /// <summary>
        /// Handles a click on a group header, which is a Border whose Tag holds the group name. It
        /// has the same CanExecute gate as the list selection, and any sender that is not a Border
        /// is ignored.
        /// </summary>
        private void HeaderBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (SelectionChangedCommand?.CanExecute(null) != true)
            {
                return;
            }

            if (!(sender is Border border))
            {
                return;
            }

            //Deselect the selection in the ComboBox, because a group has been selected.
            SelectedIndex = -1;

            // Tag must be non-null here, because ToString is called on it directly.
            string groupName = border.Tag.ToString();
            // Stands in for the group as a synthetic entry whose Name and Category are both the
            // group name, marked with IsCategoryUsed so it can be told apart from a real list
            // item.
            SelectedItem = new MaterialEntry()
            {
                Name = groupName,
                Category = groupName,
                IsCategoryUsed = true
            };

            // MaterialName carries the group name; Text is only updated to the group name after
            // the command has run.
            MaterialSelectorSelectionChangedEventArgs args = new MaterialSelectorSelectionChangedEventArgs()
            {
                Kind = SelectionKind.Group,
                MaterialName = groupName
            };
            SelectionChangedCommand.Execute(args);
            Text = groupName;
            //Close the dropdown again.
            IsDropDownOpen = false;
        }

        /// <summary>
        /// Unlike the other two paths, this one does not consult CanExecute; a null command is just
        /// skipped, and the selection and text are cleared either way.
        /// </summary>
        private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedIndex = -1;

            string materialName = string.Empty;
            MaterialSelectorSelectionChangedEventArgs args = new MaterialSelectorSelectionChangedEventArgs()
            {
                Kind = SelectionKind.None,
                MaterialName = materialName
            };
            SelectionChangedCommand?.Execute(args);
            Text = materialName;
        }

        /// <summary>
        /// Marking the event handled stops it from routing on to parent elements after the dropdown
        /// has been opened.
        /// </summary>
        private void DropdownOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            IsDropDownOpen = true;
            e.Handled = true;
        }
    }
}
