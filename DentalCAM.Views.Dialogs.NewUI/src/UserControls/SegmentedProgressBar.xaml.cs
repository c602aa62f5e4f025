/*
 * Draws a progress value as a row of equal segments. Value is clamped to Minimum..Maximum by
 * coercion, and together with NumberOfSegments it feeds UpdateSegments, which builds a fresh list
 * of SegmentData and assigns it as itemsControl's ItemsSource. Segments before the current
 * fraction are Complete, the segment holding the fraction is InProgress with star-sized filled and
 * empty parts, and the rest are Empty. UpdateSegments runs when Value or NumberOfSegments changes,
 * when the control loads and when it becomes visible; a Value change then raises the bubbling
 * ValueChanged routed event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

#pragma warning disable IDE1006 // Naming convention

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    [SuppressMessage("ReSharper", "StaticMemberInGenericType", Justification = "<Pending>")]
    public partial class SegmentedProgressBar
    {
        /// <summary>
        ///     Identifies the <see cref="NumberOfSegments" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty NumberOfSegmentsProperty =
            DependencyProperty.Register("NumberOfSegments", typeof(int), typeof(SegmentedProgressBar),
                new FrameworkPropertyMetadata(1,
                    OnNumberOfSegmentsChanged,
                    CoerceNumberOfSegments));

        /// <summary>
        ///     Identifies the <see cref="Value" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(SegmentedProgressBar),
                new FrameworkPropertyMetadata(0.0, OnValueChanged, CoerceValue));

        /// <summary>
        ///     Identifies the <see cref="Minimum" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(SegmentedProgressBar),
                new PropertyMetadata(0.0));

        /// <summary>
        ///     Identifies the <see cref="Maximum" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(SegmentedProgressBar),
                new PropertyMetadata(100.0));

        /// <summary>
        /// Bubbles up the element tree with the old and new Value, so an ancestor can listen for
        /// changes without holding a reference to this bar.
        /// </summary>
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<double>), typeof(SegmentedProgressBar));

        public static readonly DependencyProperty SegmentBackgroundProperty =
            DependencyProperty.Register("SegmentBackground", typeof(Brush), typeof(ProgressBar),
                new PropertyMetadata(new SolidColorBrush(Color.FromRgb(217, 217, 217))));

        public static readonly DependencyProperty SegmentForegroundProperty =
            DependencyProperty.Register("SegmentForeground", typeof(Brush), typeof(SegmentedProgressBar),
                new PropertyMetadata(new SolidColorBrush(Colors.Black)));

        /// <summary>
        /// GapWidth is read only inside UpdateSegments and has no change callback, so a new gap
        /// shows on the next rebuild rather than at once.
        /// </summary>
        public static readonly DependencyProperty GapWidthProperty =
            DependencyProperty.Register("GapWidth", typeof(double), typeof(SegmentedProgressBar),
                new PropertyMetadata(5.0));

        public SegmentedProgressBar()
        {
            InitializeComponent();
        }

        public event RoutedPropertyChangedEventHandler<double> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        /// <summary>
        /// Public, so any caller can raise the event with any pair of values; OnValueChanged uses
        /// it with the values from the property change.
        /// </summary>
        public void RaiseValueChanged(double oldValue, double newValue)
        {
            RoutedPropertyChangedEventArgs<double> arg =
                new RoutedPropertyChangedEventArgs<double>(oldValue, newValue, ValueChangedEvent);
            RaiseEvent(arg);
        }

        #region Dependency Properties

        /// <summary>
        ///     Gets or sets the value assigned to the <see cref="SegmentedProgressBar" />.
        /// </summary>
        public double Value
        {
            get => (double) GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SegmentedProgressBar segmentedProgressBar = d as SegmentedProgressBar;
            // Segments are rebuilt before ValueChanged is raised, so handlers already see the new
            // ItemsSource.
            segmentedProgressBar?.UpdateSegments();
            segmentedProgressBar?.RaiseValueChanged((double) e.OldValue, (double) e.NewValue);
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            SegmentedProgressBar segmentedProgressBar = d as SegmentedProgressBar;
            // Clamps against the Minimum and Maximum current when Value is set; for example, with
            // 0..100 a value of 130 is stored as 100. Minimum and Maximum have no callbacks, so
            // changing them later neither re-clamps Value nor rebuilds the segments.
            return Math.Max(segmentedProgressBar.Minimum, Math.Min(segmentedProgressBar.Maximum, (double) value));
        }

        public int NumberOfSegments
        {
            get => (int) GetValue(NumberOfSegmentsProperty);
            set => SetValue(NumberOfSegmentsProperty, value);
        }

        protected static void OnNumberOfSegmentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SegmentedProgressBar segmentedProgressBar = d as SegmentedProgressBar;
            segmentedProgressBar?.UpdateSegments();
        }

        private static object CoerceNumberOfSegments(DependencyObject d, object value)
        {
            // Stores 0 or a negative count as 1, so UpdateSegments builds at least one item.
            return Math.Max((int) value, 1);
        }

        /// <summary>
        ///     Gets or sets the minimum of the <see cref="SegmentedProgressBar" />.
        /// </summary>
        public double Minimum
        {
            get => (double) GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>
        ///     Gets or sets the maximum of the <see cref="SegmentedProgressBar" />.
        /// </summary>
        public double Maximum
        {
            get => (double) GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>
        ///     Gets or sets the <see cref="T:System.Windows.Media.Brush" /> that fills the background of a
        ///     <see cref="T:System.Windows.Controls.ProgressBar" />.
        /// </summary>
        public Brush SegmentBackground
        {
            get => (Brush) GetValue(SegmentBackgroundProperty);
            set => SetValue(SegmentBackgroundProperty, value);
        }

        /// <summary>
        ///     Gets or sets the <see cref="T:System.Windows.Media.Brush" /> that fills the <paramref name="Value" /> of a
        ///     <see cref="T:System.Windows.Controls.ProgressBar" />.
        /// </summary>
        public Brush SegmentForeground
        {
            get => (Brush) GetValue(SegmentForegroundProperty);
            set => SetValue(SegmentForegroundProperty, value);
        }

        /// <summary>
        ///     Gets or sets the width of gap between the progress bar's segments.
        /// </summary>
        public double GapWidth
        {
            get => (double) GetValue(GapWidthProperty);
            set
            {
                Math.Min(value, 1);
                SetValue(GapWidthProperty, value);
            }
        }

        #endregion Dependency Properties

        /// <summary>
        /// Item behind one segment: Status decides which of the three Is flags is true.
        /// FilledLength and EmptyLength are assigned only for the InProgress segment, as star sizes
        /// summing to 1, and stay at their defaults otherwise.
        /// </summary>
        public class SegmentData
        {
            public double Progress { get; set; }

            public Thickness Margin { get; set; }

            public bool IsComplete => Status == SegmentStatus.Complete;
            public bool IsEmpty => Status == SegmentStatus.Empty;
            public bool IsInProgress => Status == SegmentStatus.InProgress;

            public SegmentStatus Status { get; set; }

            public GridLength FilledLength { get; set; }


            public GridLength EmptyLength { get; set; }
        }

        public enum SegmentStatus
        {
            Complete,
            Empty,
            InProgress
        }

        protected void UpdateSegments()
        {
            // Turns Value into a fraction of the range, then splits NumberOfSegments times that
            // fraction into whole and fractional parts. Example: Value 30 in 0..100 with 4
            // segments gives 0.3 and 4 × 0.3 = 1.2, so one full segment and 0.2 of the next.
            double percentage = (Value - Minimum) / (Maximum - Minimum);
            double fullSegments = Math.Floor(NumberOfSegments * percentage);
            double remainingPercentage = NumberOfSegments * percentage - fullSegments;

            List<SegmentData> segmentData = new List<SegmentData>();

            for (int i = 0; i < NumberOfSegments; i++)
            {
                SegmentData data = new SegmentData();

                // Only segments after the first get a left margin of GapWidth, so the gaps sit
                // between segments and none appears before the first.
                if (i == 0) data.Margin = new Thickness(0);
                else data.Margin = new Thickness(GapWidth, 0, 0, 0);

                // Indexes below the whole count are Complete, and the index equal to it is
                // InProgress. On an exact boundary, such as 50 in 0..100 with 4 segments, the
                // InProgress segment gets 0 filled and 1 empty. At Maximum the whole count equals
                // NumberOfSegments, so every segment is Complete.
                if (i < fullSegments)
                    data.Status = SegmentStatus.Complete;
                else if (i == fullSegments)
                {
                    data.Status = SegmentStatus.InProgress;
                    // Star sizes share the segment's width in proportion, so 0.2 and 0.8 fill one
                    // fifth of it.
                    data.FilledLength = new GridLength(remainingPercentage, GridUnitType.Star);
                    data.EmptyLength = new GridLength(1 - remainingPercentage, GridUnitType.Star);
                }
                else data.Status = SegmentStatus.Empty;

                segmentData.Add(data);
            }

            // A new list is assigned on every call, so the items control regenerates all segments
            // instead of updating them in place.
            itemsControl.ItemsSource = segmentData;
        }

        private void me_Loaded(object sender, RoutedEventArgs e)
        {
            // Default property values fire no change callbacks, so without this a bar left at its
            // defaults would show no segments.
            UpdateSegments();
        }

        private void me_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Rebuilds only on becoming visible; e.NewValue is a boxed bool, and Equals compares
            // its value with true.
            if (Equals(e.NewValue, true)) UpdateSegments();
        }
    }
}
