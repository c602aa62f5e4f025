using System;

namespace DentalCAM.ViewModels.Module
{
    public static class Format
    {
        /// <summary>
        /// Formats numeric input with group separators and NumofPositions decimals, e.g. 1234.5
        /// with 2 gives 1,234.50 under the current culture.
        /// </summary>
        public static string GAS(object Expression, short NumofPositions)
        {
            string NumberFormat;
            string GAS;

            if (Expression == null)
            {
                GAS = "";
                return GAS;
            }

            NumberFormat = "{0:##,##0." + new string('0', (int)NumofPositions) + "}";
            // Non-numeric input is returned as its text.
            if (Double.TryParse(Expression.ToString(), out double _checkDouble))
            {
                if (NumofPositions == 0)
                {
                    // Zero places skips grouping, e.g. 1234.5 gives 1234 because of banker's
                    // rounding.
                    GAS = Math.Round(_checkDouble, 0).ToString();
                }
                else
                {
                    // String.Format on a numeric string leaves it unchanged; only numeric types
                    // are formatted.
                    GAS = String.Format(NumberFormat, _checkDouble);
                }
            }
            else
            {
                GAS = Expression.ToString();
            }

            return GAS;
        }

        /// <summary>
        /// Fills the given string with leading zeros
        /// </summary>
        /// <param name="Expression">value to be filled with zeros</param>
        /// <param name="length">total length of the returned string</param>
        /// <returns>the given string filled with zeros on the left</returns>
        public static string fctAddZeros(string Expression, short length)
        {
            string fctAddZeros;

            // Longer input is returned unchanged, never cut; null input throws.
            if (Expression.Length >= length)
            {
                fctAddZeros = Expression;
            }
            else
            {
                fctAddZeros = new String('0', length - Expression.Length) + Expression;
            }
            return fctAddZeros;
        }
    }
}
