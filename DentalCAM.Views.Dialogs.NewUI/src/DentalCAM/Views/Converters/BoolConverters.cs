/*
 * Two WPF binding converters. One maps bool to Visibility and back, with options to invert the
 * mapping and to choose Collapsed or Hidden for the hidden state, and it can be used inline as a
 * markup extension. The other takes two doubles from a multi-binding and builds a
 * BlankArchiveListViewer from them.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DentalCAM.ViewModels.Models;

namespace DentalCAM.Views.Converters {
    #region ValueConverter

    // Converts bool to Visibility and vice versa.
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToVisibilityConverter : MarkupExtension, IValueConverter {
        /// <summary>
        /// When true, false shows the element and true hides it.
        /// </summary>
        public bool IsInverted { get; set; }

        /// <summary>
        /// Defaults to true, so the hidden state is Collapsed and takes no layout space, instead of
        /// Hidden.
        /// </summary>
        public bool IsCollapsedWhenInvisible { get; set; } = true;

        private Visibility TrueValue {
            get {
                if (IsInverted)
                    return IsCollapsedWhenInvisible ? Visibility.Collapsed : Visibility.Hidden;
                return Visibility.Visible;
            }
        }

        private Visibility FalseValue {
            get {
                if (this.IsInverted)
                    return Visibility.Visible;
                 return IsCollapsedWhenInvisible ? Visibility.Collapsed : Visibility.Hidden;
            }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Do the conversion from bool to visibility
            if (value is bool) {
                bool val = (bool)value;
                return val ? TrueValue : FalseValue;
            }

            // Any non-bool value, including null, maps to the hidden state, or to Visible when
            // inverted.
            return FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            // Do the conversion from visibility to bool
            if (value is Visibility) {
                Visibility val = (Visibility)value;
                // Returns true only for an exact match with TrueValue. For example, when not
                // inverted and with IsCollapsedWhenInvisible true, Visible gives true and both
                // Hidden and Collapsed give false.
                return (val == TrueValue);
            }

            return false;
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            // Returns the converter itself, so XAML can create and configure it inline without
            // declaring a resource.
            return this;
        }
    }

    public class WidthHeightParamConverter : IMultiValueConverter {
        public object Convert(object[] Values, Type Target_Type, object Parameter, CultureInfo culture) {
            // Values[0] becomes Height and Values[1] becomes Width, so the order of the bindings
            // must match. A value that is not a boxed double, such as
            // DependencyProperty.UnsetValue, throws InvalidCastException.
            return new BlankArchiveListViewer() { Height = (double)Values[0], Width = (double)Values[1] };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
    #endregion
}
