/*
 * A content control with a Heading dependency property whose change callback copies each new value
 * into a plain CLR Heading property. Bindings and styles set the dependency property, and code
 * reads the copy.
 */
using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Views.ContentControls
{
    public class ScrollViewerContentControl : ContentControl
    {
        #region dependencyProperties
        public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register(
              "Heading", typeof(string), typeof(ScrollViewerContentControl), new PropertyMetadata(HeadingChanged));

        /// <summary>
        /// Runs only when the dependency property changes. Assigning the CLR Heading directly does
        /// not update the dependency property.
        /// </summary>
        private static void HeadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ScrollViewerContentControl).Heading = e.NewValue as string;
        }
        #endregion

        public string Heading { get; set; }
    }
}
