/*
 * Extends the WPF ScrollViewer with two bindable sizing values, RepeatButtonSize and ThumbHeight.
 * The class itself reads neither; it only stores them as dependency properties.
 */
using System.Windows;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    public partial class ScrollViewer : System.Windows.Controls.ScrollViewer
    {
        /// <summary>
        /// Registered without metadata, so both properties default to 0 until they are set or
        /// bound.
        /// </summary>
        public static readonly DependencyProperty RepeatButtonSizeProperty =
            DependencyProperty.Register("RepeatButtonSize", typeof(int), typeof(ScrollViewer));

        public static readonly DependencyProperty ThumbHeightProperty =
            DependencyProperty.Register("ThumbHeight", typeof(double), typeof(ScrollViewer));

        public ScrollViewer()
        {
            InitializeComponent();
        }

        public int RepeatButtonSize
        {
            get
            {
                return (int)GetValue(RepeatButtonSizeProperty);
            }

            set
            {
                SetValue(RepeatButtonSizeProperty, value);
            }
        }

        public double ThumbHeight
        {
            get
            {
                return (double)GetValue(ThumbHeightProperty);
            }

            set
            {
                SetValue(ThumbHeightProperty, value);
            }
        }
    }
}
