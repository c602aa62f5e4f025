// Stands in for the MaterialDesignThemes WPF theme library (assembly MaterialDesignThemes.Wpf): only the tags,
// attached properties and icon names the XAML and code use. Plain: nothing here draws anything of its own.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// The icon names the code and its bound strings use. None (0) is the default, read as "not set".
    /// </summary>
    public enum PackIconKind
    {
        None = 0,
        Alert,
        AutoFix,
        Boombox,
        Camera12px,
        Check,
        ChevronDown,
        Close,
        CogTransfer,
        DatabaseClockOutline,
        Delete,
        FileImport,
        GreaterThanOrEqual,
        Home,
        LessThanOrEqual,
        LightningBolt,
        Lock,
        LockOpenVariant,
        Magic,
        ObjectImport,
        Pharmacy,
        SortReverseVariant,
        Star,
        StarOutline
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }
    }

    public class Card : ContentControl
    {
    }

    public class Chip : Button
    {
    }

    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist));

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);

        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.RegisterAttached("Foreground", typeof(Brush), typeof(HintAssist));

        public static Brush GetForeground(DependencyObject element) => (Brush)element.GetValue(ForegroundProperty);

        public static void SetForeground(DependencyObject element, Brush value) => element.SetValue(ForegroundProperty, value);
    }
}
