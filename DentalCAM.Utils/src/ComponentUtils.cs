/*
 * Extension helper that finds the first descendant of a given type in a WPF visual tree.
 */
using System.Windows;
using System.Windows.Media;

namespace DentalCAM.Utils
{
  public static class ComponentUtils
  {
    #region Methods

    /// <summary>
    /// Depth-first: each child is tested, then its whole subtree is searched before the next
    /// sibling. Returns null when no descendant matches.
    /// </summary>
    public static T FindVisualChild<T>(this DependencyObject parent)
      where T : DependencyObject
    {
      var count = VisualTreeHelper.GetChildrenCount(parent);

      for (var i = 0; i < count; ++i)
      {
        var child = VisualTreeHelper.GetChild(parent, i);

        if (child as T != null) return child as T;

        var nextLevel = FindVisualChild<T>(child);
        if (nextLevel != null) return nextLevel;
      }
      return null;
    }

    #endregion
  }
}
