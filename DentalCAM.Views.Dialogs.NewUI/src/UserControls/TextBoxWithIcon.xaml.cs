/*
 * Backs a text box control with an icon, an extra button and a clear button, exposing its text,
 * hint, tooltip, visibilities and look as dependency properties. Edits in the inner text box raise
 * TextChanged, and the extra button raises ButtonPressed. The clear button empties CustomText, and
 * UpdateClearButtonVisisibility shows it only while CustomText has text and ClearButtonVisibility
 * is Visible. That check reruns on text changes, on CustomText assignments through the wrapper and
 * on data-context changes. Focus given to the control is passed on to InternalTextBox.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

#pragma warning disable IDE1006 // Naming convention

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaction logic for TextBoxWithIcon.xaml
    /// </summary>
    public partial class TextBoxWithIcon
    {
        public TextBoxWithIcon()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered without metadata, so each property here starts at its type's default: null
        /// for the strings and the brush, 0 for the ints, and Visibility.Visible, the first member
        /// of that enum, for the visibilities.
        /// </summary>
        public static readonly DependencyProperty IconNameProperty =
            DependencyProperty.Register(nameof(IconName), typeof(string), typeof(TextBoxWithIcon));

        public static readonly DependencyProperty IconToolTipProperty =
            DependencyProperty.Register(nameof(IconToolTip), typeof(string), typeof(TextBoxWithIcon));

        public static readonly DependencyProperty CustomTextProperty =
            DependencyProperty.Register(nameof(CustomText), typeof(string), typeof(TextBoxWithIcon));

        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register(nameof(Hint), typeof(string), typeof(TextBoxWithIcon));

        public static readonly DependencyProperty ButtonVisibilityProperty =
            DependencyProperty.Register(nameof(ButtonVisibility), typeof(Visibility), typeof(TextBoxWithIcon));

        public static readonly DependencyProperty IconVisibilityProperty =
            DependencyProperty.Register(nameof(IconVisibility), typeof(Visibility), typeof(TextBoxWithIcon));

        public static readonly DependencyProperty ClearButtonVisibilityProperty =
            DependencyProperty.Register(nameof(ClearButtonVisibility), typeof(Visibility), typeof(TextBoxWithIcon));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(int), typeof(TextBoxWithIcon));

        public static readonly DependencyProperty BorderThicknessProperty =
            DependencyProperty.Register(nameof(BorderThickness), typeof(int), typeof(TextBoxWithIcon));

        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(TextBoxWithIcon));

        public event EventHandler TextChanged;
        public event EventHandler ButtonPressed;

        public string IconName
        {
            get => (string) GetValue(IconNameProperty);
            set => SetValue(IconNameProperty, value);
        }

        public string IconToolTip
        {
            get => (string) GetValue(IconToolTipProperty);
            set => SetValue(IconToolTipProperty, value);
        }

        public string CustomText
        {
            get => (string) GetValue(CustomTextProperty);
            set
            {
                SetValue(CustomTextProperty, value);
                // Only assignments through this wrapper refresh the clear button here; a binding
                // update skips this setter, so TextBox_TextChanged and me_DataContextChanged are
                // the other paths that refresh it.
                UpdateClearButtonVisisibility();
            }
        }

        public string Hint
        {
            get => (string) GetValue(HintProperty);
            set => SetValue(HintProperty, value);
        }

        public Visibility ButtonVisibility
        {
            get => (Visibility) GetValue(ButtonVisibilityProperty);
            set => SetValue(ButtonVisibilityProperty, value);
        }

        public Visibility IconVisibility
        {
            get => (Visibility) GetValue(IconVisibilityProperty);
            set => SetValue(IconVisibilityProperty, value);
        }

        public Visibility ClearButtonVisibility
        {
            get => (Visibility) GetValue(ClearButtonVisibilityProperty);
            // Has no change callback, so a new value reaches clearButton only at the next refresh
            // triggered by text, CustomText or data-context changes.
            set => SetValue(ClearButtonVisibilityProperty, value);
        }

        public int CornerRadius
        {
            get => (int) GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public int BorderThickness
        {
            get => (int) GetValue(BorderThicknessProperty);
            set => SetValue(BorderThicknessProperty, value);
        }

        public Brush Background
        {
            get => (Brush) GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Carries no text, only a signal that the inner text changed; handlers run before the
            // clear button is refreshed.
            TextChanged?.Invoke(this, EventArgs.Empty);
            UpdateClearButtonVisisibility();
        }

        /// <summary>
        /// The clear button is hidden when the text is null or empty or when ClearButtonVisibility
        /// is not Visible; otherwise it is visible.
        /// </summary>
        private void UpdateClearButtonVisisibility()
        {
            // Hidden rather than Collapsed keeps the button's layout space, so the text area does
            // not shift as the button appears or disappears.
            clearButton.Visibility = (string.IsNullOrEmpty(CustomText) || ClearButtonVisibility != Visibility.Visible)
                ? Visibility.Hidden
                : Visibility.Visible;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ButtonPressed?.Invoke(this, EventArgs.Empty);
        }

        private void Clear_Filter_Click(object sender, RoutedEventArgs e)
        {
            // Assigning through the wrapper also hides the clear button at once, because the text
            // is now empty.
            CustomText = "";
        }

        private void me_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Rechecks the clear button when the data context is replaced, since a bound
            // CustomText may have changed with it.
            UpdateClearButtonVisisibility();
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e); //not necessary, just to be sure
            // Passes focus to InternalTextBox so that focusing the control puts the caret in the
            // editable box; Keyboard.Focus then requests keyboard focus on it directly.
            InternalTextBox.Focus();
            Keyboard.Focus(InternalTextBox);
        }
    }
}
