/*
 * Code-behind for a user control that wraps a combo box and exposes its settings as
 * Filtering-prefixed dependency properties for its template to bind to. Besides passing these
 * properties through, it recolors a named arrow on mouse-up and caps its own height from the
 * window height when the drop-down opens. It also toggles the drop-down on click, clears the inner
 * combo box from a clear button, and relays selection changes as a plain SelectionChanged event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    public partial class FilteringComboBox : UserControl
    {
        public FilteringComboBox()
        {
            this.InitializeComponent();
        }

        public static readonly DependencyProperty FilteringItemsSourceProperty =
          DependencyProperty.Register(
              "FilteringItemsSource", typeof(System.Collections.IEnumerable), typeof(FilteringComboBox));

        public System.Collections.IEnumerable FilteringItemsSource
        {
            get { return (System.Collections.IEnumerable)GetValue(FilteringItemsSourceProperty); }
            set { SetValue(FilteringItemsSourceProperty, value); }
        }

        /// <summary>
        /// Defaults to 0 and binds two-way unless a binding says otherwise, so the selection flows
        /// back to the source.
        /// </summary>
        public static readonly DependencyProperty FilteringSelectedIndexProperty =
            DependencyProperty.Register(
                "FilteringSelectedIndex", typeof(int), typeof(FilteringComboBox),
                new FrameworkPropertyMetadata((int)0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public int FilteringSelectedIndex
        {
            get { return (int)GetValue(FilteringSelectedIndexProperty); }
            set { SetValue(FilteringSelectedIndexProperty, value); }
        }

        public static readonly DependencyProperty SelectedItemProperty =
           DependencyProperty.Register(
               "FilteringSelectedItem", typeof(object), typeof(FilteringComboBox));

        public object FilteringSelectedItem
        {
            get { return (object)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register(
                "FilteringIsDropDownOpen", typeof(bool), typeof(FilteringComboBox));

        public bool FilteringIsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        public static readonly DependencyProperty IsTextSearchEnabledProperty =
          DependencyProperty.Register(
              "FilteringIsTextSearchEnabled", typeof(bool), typeof(FilteringComboBox));

        public bool FilteringIsTextSearchEnabled
        {
            set { SetValue(IsTextSearchEnabledProperty, value); }
            get { return (bool)GetValue(IsTextSearchEnabledProperty); }
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                "FilteringText", typeof(string), typeof(FilteringComboBox));

        public string FilteringText
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty IsEditableProperty =
           DependencyProperty.Register(
               "FilteringIsEditable", typeof(bool), typeof(FilteringComboBox));

        public bool FilteringIsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        public static readonly DependencyProperty DisplayTextColorProperty =
            DependencyProperty.Register(
                "FilteringDisplayTextColor", typeof(Brush), typeof(FilteringComboBox));

        public Brush FilteringDisplayTextColor
        {
            get { return (Brush)GetValue(DisplayTextColorProperty); }
            set { SetValue(DisplayTextColorProperty, value); }
        }

        /// <summary>
        /// Inside this class, this field hides the inherited BorderBrushProperty; the gray default
        /// applies to FilteringBorderBrush.
        /// </summary>
        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register(
                "FilteringBorderBrush", typeof(Brush), typeof(FilteringComboBox),
                new PropertyMetadata(new SolidColorBrush(Colors.Gray)));

        public Brush FilteringBorderBrush
        {
            get { return (Brush)GetValue(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }

        /// <summary>
        /// The default foreground for the selected item is given as an RGB color.
        /// </summary>
        public static readonly DependencyProperty SelectedItemForegroundProperty =
            DependencyProperty.Register(
                "FilteringSelectedItemForeground", typeof(Brush), typeof(FilteringComboBox),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(68, 71, 79))));

        public Brush FilteringSelectedItemForeground
        {
            get { return (Brush)GetValue(SelectedItemForegroundProperty); }
            set { SetValue(SelectedItemForegroundProperty, value); }
        }

        /// <summary>
        /// Within this class, the name MaxHeightProperty means this registration and hides
        /// FrameworkElement's field of the same name. The MaxHeight set in ComboBox_DropDownOpened
        /// is still FrameworkElement's property, not FilteringMaxHeight.
        /// </summary>
        public static readonly DependencyProperty MaxHeightProperty =
            DependencyProperty.Register(
                "FilteringMaxHeight", typeof(int), typeof(FilteringComboBox));

        public int FilteringMaxHeight
        {
            get { return (int)GetValue(MaxHeightProperty); }
            set { SetValue(MaxHeightProperty, value); }
        }

        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register(
                "Hint", typeof(string), typeof(FilteringComboBox));

        public string Hint
        {
            get { return (string)GetValue(HintProperty); }
            set { SetValue(HintProperty, value); }
        }

        public event EventHandler SelectionChanged;

        /// <summary>
        /// Gives FilteringDisplayTextColor a default brush parsed from a hex color string.
        /// </summary>
        static FilteringComboBox()
        {
            DisplayTextColorProperty.OverrideMetadata(typeof(FilteringComboBox),
                new FrameworkPropertyMetadata((Brush)new BrushConverter().ConvertFromString("#787878")));
        }

        /// <summary>
        /// Finds the Path named myArrow anywhere in this control's visual tree and fills it black;
        /// if it is not found, nothing changes.
        /// </summary>
        private void me_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Path myArrow = FindVisualChild<Path>(sender as FilteringComboBox, "myArrow");

            if (myArrow != null)
                myArrow.Fill = Brushes.Black;
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is tested before its own descendants, so the
        /// first match in that order is returned, or null when none exists. Matching reads
        /// FrameworkElement.Name, so T is expected to derive from FrameworkElement.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent, string name)
where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T && ((FrameworkElement)child).Name == name)
                    return (T)child;

                T subChild = FindVisualChild<T>(child, name);
                if (subChild != null)
                    return subChild;
            }

            return default(T);
        }

        /// <summary>
        /// Relays the inner selection change without its added or removed items; listeners read the
        /// new state from the bound properties.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The mediator is asked twice, once to check for null and once for the value, which must
        /// be a boxed double. The value is truncated and reduced by 300; for example, 850.7 gives
        /// 850 and a MaxHeight of 550.
        /// </summary>
        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            if (Utils.Mediator.Instance.Send("GetCurrentWindowHeight", null) != null)
                this.MaxHeight = (int)(double)Utils.Mediator.Instance.Send("GetCurrentWindowHeight", null) - 300;
        }

        /// <summary>
        /// Each left click flips FilteringIsDropDownOpen, opening a closed drop-down and closing an
        /// open one.
        /// </summary>
        private void ComboBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FilteringIsDropDownOpen = !FilteringIsDropDownOpen;
        }

        /// <summary>
        /// Looks up PART_ComboBox in this control's template; when it is missing, the click does
        /// nothing.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            var cb = (ComboBox)this.Template.FindName("PART_ComboBox", this);

            if (cb != null)
            {
                // The item, index and text are all reset, so neither a selection nor typed text
                // remains.
                cb.SelectedItem = null;
                cb.SelectedIndex = -1;
                cb.Text = System.String.Empty;
            }
        }
    }
}
