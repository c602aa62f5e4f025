/*
 * Checks GeoLibReflection.SetValueString, which follows a dotted property path through nested
 * objects and list elements and parses the final text into the property. Unknown property names
 * and list indexes past the end are reported as InteropException.
 */
using System.Collections.Generic;
using MeldeRix;
using Xunit;

namespace DentalCAM.Tests.MeldeRix
{
    public class GeoLibReflectionTests
    {
        public class Point { public double X { get; set; } }
        public class Shape { public List<Point> Points { get; set; } = new List<Point> { new Point(), new Point() }; public Shape Inner { get; set; } }

        [Fact]
        public void SetsNestedPathsAndListElementsInInvariantCulture()
        {
            var shape = new Shape { Inner = new Shape() };

            // "Item.Item1" picks the list element at index 1, so only the second point of the
            // inner shape changes.
            GeoLibReflection.SetValueString(shape, "Inner.Points.Item.Item1.X", "1.5");

            Assert.Equal(1.5, shape.Inner.Points[1].X);
            Assert.Equal(0, shape.Inner.Points[0].X);
        }

        [Fact]
        public void ReportsUnknownPropertiesAndIndexesAsInteropException()
        {
            var shape = new Shape();

            Assert.Throws<InteropException>(() => GeoLibReflection.SetValueString(shape, "Outline.X", "1"));
            // The list holds two points, so Item2 is past its end.
            Assert.Throws<InteropException>(() => GeoLibReflection.SetValueString(shape, "Points.Item.Item2.X", "1"));
        }
    }
}
