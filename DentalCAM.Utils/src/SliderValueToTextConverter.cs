/*
 * Multi-value converter that joins a slider's double value and a unit string into "value unit"
 * text, and splits such text back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DentalCAM.Utils
{
    public class SliderValueToTextConverter : IMultiValueConverter
    {

        /// <summary>
        /// Needs values[0] to be a double and values[1] a string; anything else yields an empty
        /// string. The number is formatted with the current culture, not the culture argument.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string text = string.Empty;

            if (values.Length >= 2)
            {
                double sliderValue;
                object valueValue = values[0];
                if (valueValue is double)
                {
                    sliderValue = (double)valueValue;
                    string unitValue = values[1] as string;
                    if (unitValue != null)
                    {
                        return string.Format("{0} {1}", sliderValue, unitValue);
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Expects exactly one space: "12.5 mm" gives 12.5 and "mm"; text that does not split into
        /// two parts or parse leaves both sources unchanged via Binding.DoNothing.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            string sourceValue = value as string;
            if (sourceValue != null && targetTypes.Length >= 2)
            {
                if (sourceValue.Contains(" "))
                {
                    string[] splittedString = sourceValue.Split(' ');
                    if (splittedString.Length == 2 && double.TryParse(splittedString[0], out double doubleValue))
                        return new object[] { doubleValue, splittedString[1] };
                }
            }

            return new object[] { Binding.DoNothing, Binding.DoNothing };
        }
    }
}
