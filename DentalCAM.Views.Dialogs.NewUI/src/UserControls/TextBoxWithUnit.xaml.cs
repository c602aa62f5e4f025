/*
 * Code-behind for a numeric text box with a unit label. It exposes dependency properties for the
 * unit, value, hint, styling and read-only state. Handlers for the inner TextBox restrict typed
 * input to short numeric text and move focus on Enter. They also turn an empty box into "0" when
 * focus leaves and re-raise text edits as a plain TextChanged event carrying no text, so
 * subscribers read Value or the box themselves.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls {
    public partial class TextBoxWithUnit {

        #region PROPERTIES

        /// <summary>
        /// Raised with EventArgs.Empty on every text edit, including the "0" written when focus
        /// leaves an empty box.
        /// </summary>
        public event EventHandler TextChanged;
        public event EventHandler ButtonPressed;

        public static readonly DependencyProperty UnitProperty =
            DependencyProperty.Register("Unit", typeof(string), typeof(TextBoxWithUnit));
        public string Unit {
            get => (string)GetValue(UnitProperty);
            set => SetValue(UnitProperty, value);
        }

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(TextBoxWithUnit));
        public string Value {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register("Hint", typeof(string), typeof(TextBoxWithUnit));
        public string Hint{
            get => (string)GetValue(HintProperty);
            set => SetValue(HintProperty, value);
        }

        public static readonly DependencyProperty UnitVisibilityProperty =
            DependencyProperty.Register("UnitVisibility", typeof(Visibility), typeof(TextBoxWithUnit));
        public Visibility UnitVisibility {
            get => (Visibility)GetValue(UnitVisibilityProperty);
            set => SetValue(UnitVisibilityProperty, value);
        }

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(int), typeof(TextBoxWithUnit));
        public int CornerRadius {
            get => (int)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public static readonly DependencyProperty BorderThicknessProperty =
            DependencyProperty.Register("BorderThickness", typeof(int), typeof(TextBoxWithUnit));
        public int BorderThickness {
            get => (int)GetValue(BorderThicknessProperty);
            set => SetValue(BorderThicknessProperty, value);
        }

        /// <summary>
        /// Declared with new, so this value is stored apart from the inherited Control.Background,
        /// and setting the base property does not change it.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(System.Windows.Media.Brush), typeof(TextBoxWithUnit));
        public new System.Windows.Media.Brush Background {
            get => (System.Windows.Media.Brush)GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        /// <summary>
        /// An int with a default of 16, registered separately from the inherited double FontSize,
        /// so only whole sizes can be set here.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register("FontSize", typeof(int), typeof(TextBoxWithUnit), new PropertyMetadata(16));
        public int FontSize {
            get => (int)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(TextBoxWithUnit));
        public bool IsReadOnly{
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }
        #endregion

        public TextBoxWithUnit() {
            InitializeComponent();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e) {
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Uses the sender as the inner TextBox. Moving focus to the next element and then straight
        /// back raises LostFocus on the box, which commits a binding that updates on LostFocus and
        /// applies the empty-to-0 rule, while typing continues in the same box.
        /// </summary>
        private void TextBox_KeyUp(object sender, KeyEventArgs e) {
            TextBox tb = sender as TextBox;

            if (e.Key == Key.Return) {
                tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                tb.Focus();
            }
        }

        /// <summary>
        /// Rejects the whole composition if any character is not a digit, '.', ',' or '-'. For
        /// example, "1a" is blocked entirely. The position and count of these characters are not
        /// checked, so "1-.-" still passes.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            if (!e.Text.All(c => Char.IsDigit(c) || c == '.' || c == ',' || c == '-')) {
                e.Handled = true;
                return;
            }

            TextBox tb = sender as TextBox;

            // The check uses the current length before insertion. At 5 characters one more is
            // accepted; at 6 all typing is blocked, even when the existing text is selected and
            // would be replaced.
            if (tb.Text.Length >= 6)
                e.Handled = true;
        }

        /// <summary>
        /// Blocks the space key at key level as well, so spaces cannot enter the text by that
        /// route.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Space)
                e.Handled = true;
        }

        /// <summary>
        /// Null or empty text becomes "0" whenever focus leaves, so the box is never left blank.
        /// That write raises TextChanged again.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e) {
            TextBox tb = sender as TextBox;

            if (string.IsNullOrEmpty(tb.Text))
                tb.Text = "0";
        }
    }
}
