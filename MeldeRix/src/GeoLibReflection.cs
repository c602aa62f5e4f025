/*
 * Sets a property named by a dot-separated path, starting from a root object, using a string value
 * converted to the property's type. Each segment but the last is read by reflection to step into
 * child objects. A segment pair "Item" then "ItemN" selects element N of an indexed collection
 * instead.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MeldeRix;

namespace MeldeRix
{
    public class GeoLibReflection
    {
        public static void SetValueString(object parent, string query, string value)
        {
            string[] subqueries = query.Split('.');

            if (subqueries.Length == 0)
                return;

            // Stops before the last segment, so subqueries[subQueryIndex + 1] always exists inside
            // the loop.
            for (int subQueryIndex = 0; subQueryIndex < subqueries.Length - 1; subQueryIndex++)
            {
                PropertyInfo subQuery = parent.GetType().GetProperty(subqueries[subQueryIndex]);
                if (subQuery == null)
                    throw new InteropException("Unknown property: \"" + subqueries[subQueryIndex] + "\" from \"" + query + "\"");
                // For "Item.Item2.Name", "Item" and "Item2" resolve to element 2; "Name" is then
                // set on that element.
                if (subqueries[subQueryIndex] == "Item" && subqueries[subQueryIndex + 1].StartsWith("Item")) //object is an array or list
                {
                    if (subQuery.GetIndexParameters().Length == 0)
                        throw new InteropException("The following property is not indexed: \"" + subqueries[subQueryIndex] + "\" from \"" + query + "\"");
                    // Strips the four-letter "Item" prefix, so "Item2" gives 2.
                    int arrayItemIndex = int.Parse(subqueries[subQueryIndex + 1].Substring(4));
                    Object arrayCount = parent.GetType().InvokeMember("Count", BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.Public, null, parent, null);
                    if (arrayItemIndex >= (int)arrayCount)
                        throw new InteropException("Invalid index for property: \"" + subqueries[subQueryIndex] + "\" from \"" + query + "\"");
                    parent = parent.GetType().InvokeMember("Item", BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.Public, null, parent, new object[] { arrayItemIndex });
                    // Skips the "ItemN" segment, which the indexer call has already used.
                    subQueryIndex++;
                }
                else
                {
                    parent = subQuery.GetValue(parent);
                }
                if (parent == null)
                    throw new InteropException("Unknown property: \"" + subqueries[subQueryIndex] + "\" from \"" + query + "\"");
            }


            PropertyInfo currProperty = parent.GetType().GetProperty(subqueries.Last());
            if (currProperty == null)
                throw new InteropException("Unknown property: \"" + subqueries.Last() + "\" from \"" + query + "\"");


            // Invariant culture makes parsing independent of the machine's locale, e.g. "1.5" for
            // a double.
            var convertedValue = TypeDescriptor.GetConverter(currProperty.PropertyType).ConvertFromString(null, CultureInfo.InvariantCulture, value);

            currProperty.SetValue(parent, convertedValue);
        }
    }
}
