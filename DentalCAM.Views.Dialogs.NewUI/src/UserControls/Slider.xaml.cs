/*
 * Wraps a System.Windows.Controls.Slider, whose mouse events these handlers receive, behind a
 * decimal Value kept in step with a protected InternalValue. A change to either one is copied to
 * the other, and InternalValue's coercion clamps to Minimum..Maximum and rounds to
 * NumberOfDecimalPlaces. Dragging with the left button maps the pointer's X position onto the
 * range and writes InternalValue, with the mouse captured so the drag keeps tracking outside the
 * control. ValueChanged is raised only when a change to InternalValue alters Value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#pragma warning disable IDE1006 // Naming convention

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    public partial class Slider
    {
        /// <summary>
        /// Two-way by default, so a plain binding to Value writes user changes back to its source.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(decimal), typeof(Slider),
                new FrameworkPropertyMetadata(decimal.Zero,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly DependencyProperty InternalValueProperty =
            DependencyProperty.Register(nameof(InternalValue), typeof(decimal), typeof(Slider),
                new FrameworkPropertyMetadata(decimal.Zero,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnInternalValueChanged, CoerceInternalValue));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(decimal), typeof(Slider),
                new FrameworkPropertyMetadata(100m,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(decimal), typeof(Slider),
                new FrameworkPropertyMetadata(decimal.Zero, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty LargeChangeProperty =
            DependencyProperty.Register(nameof(LargeChange), typeof(decimal), typeof(Slider),
                new FrameworkPropertyMetadata((decimal) 0.1,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register(nameof(SmallChange), typeof(decimal), typeof(Slider),
                new FrameworkPropertyMetadata((decimal) 0.1,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty UnitsProperty =
            DependencyProperty.Register(nameof(Units), typeof(string), typeof(Slider),
                new FrameworkPropertyMetadata("",
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty NumberOfDecimalPlacesProperty =
            DependencyProperty.Register(nameof(NumberOfDecimalPlaces), typeof(int), typeof(Slider),
                new FrameworkPropertyMetadata(1,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public Slider()
        {
            InitializeComponent();
        }

        public event EventHandler ValueChanged;

        /// <summary>
        ///     Gets or sets the value assigned to the <see cref="Slider" />.
        /// </summary>
        public decimal Value
        {
            get => (decimal) GetValue(ValueProperty);
            // Bindings and styles set the property through SetValue and bypass this setter, so
            // clamping here covers only code that assigns Value directly; the other paths are
            // clamped once the value reaches InternalValue.
            set => SetValue(ValueProperty, ClampValue(value));
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Slider sd = d as Slider;
            // Copies the value into InternalValue, whose coercion clamps and rounds; if that
            // yields a different number, OnInternalValueChanged writes it back into Value. The
            // inequality checks keep the two callbacks from passing the same number back and
            // forth.
            if (sd.InternalValue != Convert.ToDecimal(e.NewValue)) sd.InternalValue = Convert.ToDecimal(e.NewValue);
        }

        protected decimal InternalValue
        {
            get => (decimal) GetValue(InternalValueProperty);
            set => SetValue(InternalValueProperty, value);
        }

        private static object CoerceInternalValue(DependencyObject d, object val)
        {
            Slider sd = d as Slider;
            decimal value = Convert.ToDecimal(val);
            return sd.ClampValue(value);
        }

        private static void OnInternalValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Slider sd = d as Slider;
            if (sd.Value != Convert.ToDecimal(e.NewValue))
            {
                sd.Value = Convert.ToDecimal(e.NewValue);
                // Raised after Value is updated and only when Value differed, so an outside
                // assignment to Value that needs no correction raises nothing. Example with one
                // decimal place: dragging to 12.35 coerces InternalValue to 12.4, Value becomes
                // 12.4, and the event fires once.
                sd.ValueChanged?.Invoke(sd, EventArgs.Empty);
            }
        }

        /// <summary>
        ///     Gets or sets the maximum of the <see cref="Slider" />.
        /// </summary>
        public decimal Maximum
        {
            get => (decimal) GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>
        ///     Gets or sets the minimum of the <see cref="Slider" />.
        /// </summary>
        public decimal Minimum
        {
            get => (decimal) GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>
        ///     Gets or sets the large change of the <see cref="Slider" />.
        /// </summary>
        public decimal LargeChange
        {
            get => (decimal) GetValue(LargeChangeProperty);
            set => SetValue(LargeChangeProperty, value);
        }

        /// <summary>
        ///     Gets or sets the <see cref="Slider" /> increment value used whenever mouse wheel is rotated on the Slider.
        /// </summary>
        public decimal SmallChange
        {
            get => (decimal) GetValue(SmallChangeProperty);
            set => SetValue(SmallChangeProperty, value);
        }

        /// <summary>
        ///     Gets or sets units as string to the <see cref="Slider" />.
        /// </summary>
        public string Units
        {
            get => (string) GetValue(UnitsProperty);
            set => SetValue(UnitsProperty, value);
        }

        /// <summary>
        ///     Gets or sets the number of decimal places displayed by the <see cref="Slider" />.
        /// </summary>
        public int NumberOfDecimalPlaces
        {
            get => (int) GetValue(NumberOfDecimalPlacesProperty);
            set => SetValue(NumberOfDecimalPlacesProperty, value);
        }

        /// <summary>
        /// Capturing the mouse keeps MouseMove events arriving while the button is held, even after
        /// the pointer leaves the slider.
        /// </summary>
        private void mySlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ((System.Windows.Controls.Slider) sender).CaptureMouse();
        }

        /// <summary>
        /// Releases the capture taken on mouse down, so other elements get mouse input again.
        /// </summary>
        private void mySlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ((System.Windows.Controls.Slider) sender).ReleaseMouseCapture();
        }

        private void mySlider_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                System.Windows.Controls.Slider slider = (System.Windows.Controls.Slider) sender;
                Point pos = e.GetPosition(slider);
                // Maps the pointer's X linearly over the slider's rendered width. Example: width
                // 200, X 50 and range 0..10 give 0 + 0.25 × 10 = 2.5. Under capture X can be
                // negative or beyond the width, and ClampValue pins such values to the ends.
                decimal value = Minimum + (decimal) (pos.X / slider.ActualWidth) * (Maximum - Minimum);
                InternalValue = ClampValue(value);
            }
        }

        /// <summary>
        /// Registered with handledEventsToo set to true, so capture still starts when a part of the
        /// slider has already marked the mouse-down as handled.
        /// </summary>
        private void mySlider_Loaded(object sender, RoutedEventArgs e)
        {
            ((System.Windows.Controls.Slider) sender).AddHandler(PreviewMouseDownEvent,
                new MouseButtonEventHandler(mySlider_PreviewMouseDown),
                true);
        }

        /// <summary>
        /// Out-of-range input returns the bound itself, unrounded. In-range input is rounded to
        /// NumberOfDecimalPlaces with halves away from zero, so 2.45 at one place becomes 2.5.
        /// decimal.Round throws for a place count outside 0 to 28.
        /// </summary>
        private decimal ClampValue(decimal value)
        {
            if (value < Minimum) return Minimum;
            if (value > Maximum) return Maximum;
            return decimal.Round(value, NumberOfDecimalPlaces, MidpointRounding.AwayFromZero);
        }
    }
}
