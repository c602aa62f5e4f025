/*
 * Panel that splits its area into Columns by Rows equal tiles and places children down each column
 * before moving right. Measure offers each child one tile of space and, for an unbounded
 * dimension, sizes the grid from the largest child. Arrange then places child i at column i / Rows
 * and row i % Rows.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Utils
{
  /// <summary>
  /// Uniform grid panel that fills columns first and then rows ( a UniformGrid fills rows first )
  /// </summary>
  public class ColumnFirstUniformGrid : Panel
  {
    #region Methods

    #region PUBLIC - Protected Methods

    protected override Size MeasureOverride(Size availableSize)
    {
      // An unbounded width stays unbounded for the children instead of being divided.
      var tileWidth = Double.IsInfinity(availableSize.Width) ? Double.PositiveInfinity : availableSize.Width / Columns;
      var tileHeight = Double.IsInfinity(availableSize.Height) ? Double.PositiveInfinity : availableSize.Height / Rows;

      var tileMeasure = new Size(tileWidth, tileHeight);
      double maxWidth = 0;
      double maxHeight = 0;

      foreach (UIElement child in InternalChildren)
      {
        child.Measure(tileMeasure);
        maxWidth = Math.Max(maxWidth, child.DesiredSize.Width);
        maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
      }

      // Unbounded dimensions take the largest child size times the tile count; bounded ones claim
      // the whole available size. Example: widest child 50 with Columns 2 gives width 100.
      var gridWidth = Double.IsInfinity(availableSize.Width) ? maxWidth*Columns : availableSize.Width;
      var gridHeight = Double.IsInfinity(availableSize.Height) ? maxHeight*Rows : availableSize.Height;

      return new Size(gridWidth, gridHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      var tileWidth = finalSize.Width/Columns;
      var tileHeight = finalSize.Height/Rows;

      for (var i = 0; i < InternalChildren.Count; ++i)
      {
        // Example with Rows = 3: child 3 starts column 1 at row 0, and child 4 goes to column 1,
        // row 1.
        var column = i/Rows;
        var row = i%Rows;

        var x = column*tileWidth;
        var y = row*tileHeight;

        // Every tile gets the same size, whatever the child's desired size.
        InternalChildren[i].Arrange(new Rect(x, y, tileWidth, tileHeight));
      }
      return finalSize;
    }

    #endregion

    #endregion

    #region Properties and Fields

    /// <summary>
    /// The defaults give 2 columns by 3 rows, six tiles.
    /// </summary>
    public int Columns { get; set; } = 2;
    public int Rows { get; set; } = 3;

    #endregion
  }
}
