// Stands in for the SharpVectors SVG controls (assembly SharpVectors.Converters.Wpf) as CustomListBoxItem.xaml and
// WorkflowStepper use them. Plain controls: they hold the SVG's address and draw nothing.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]

namespace SharpVectors.Converters
{
    public class SvgViewbox : Control
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(Uri), typeof(SvgViewbox));

        public Uri Source
        {
            get { return (Uri)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
    }

    public class SvgIcon : Control
    {
        public static readonly DependencyProperty UriSourceProperty =
            DependencyProperty.Register(nameof(UriSource), typeof(Uri), typeof(SvgIcon));

        public Uri UriSource
        {
            get { return (Uri)GetValue(UriSourceProperty); }
            set { SetValue(UriSourceProperty, value); }
        }
    }
}
