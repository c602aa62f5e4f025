/*
 * Code-behind for a list box item whose look is driven by dependency properties: a pack icon with
 * a separate selected icon, an SVG with its source and margin, an image source, title and top
 * text, and a visibility switch for each part. Only SvgVisibility, SvgSource and SvgMargin declare
 * defaults. The rest fall back to their type's default, so unset visibilities are Visible and
 * unset icons are the first PackIconKind value. On load, SelectedIcon takes Icon's value if it was
 * left at that default.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaction logic for CustomListBoxItem.xaml
    /// </summary>
    public partial class CustomListBoxItem : ListBoxItem
    {
        public CustomListBoxItem()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(PackIconKind), typeof(CustomListBoxItem));

        public PackIconKind Icon
        {
            get { return (PackIconKind)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// No default is given, so the icon shows unless a binding or setter hides it.
        /// </summary>
        public static readonly DependencyProperty IconVisibilityProperty =
        DependencyProperty.Register("IconVisibility", typeof(Visibility), typeof(CustomListBoxItem));

        public Visibility IconVisibility
        {
            get { return (Visibility)GetValue(IconVisibilityProperty); }
            set { SetValue(IconVisibilityProperty, value); }
        }

        /// <summary>
        /// Collapsed by default, so the SVG shows only when asked for.
        /// </summary>
        public static readonly DependencyProperty SvgVisibilityProperty =
        DependencyProperty.Register("SvgVisibility", typeof(Visibility), typeof(CustomListBoxItem), new PropertyMetadata { DefaultValue = Visibility.Collapsed });

        public Visibility SvgVisibility
        {
            get { return (Visibility)GetValue(SvgVisibilityProperty); }
            set { SetValue(SvgVisibilityProperty, value); }
        }

        /// <summary>
        /// Items left unset get this placeholder path rather than null.
        /// </summary>
        public static readonly DependencyProperty SvgSourceProperty =
        DependencyProperty.Register("SvgSource", typeof(string), typeof(CustomListBoxItem), new PropertyMetadata { DefaultValue = "/NOTFOUND" });

        public string SvgSource
        {
            get { return (string)GetValue(SvgSourceProperty); }
            set { SetValue(SvgSourceProperty, value); }
        }

        /// <summary>
        /// The margin is 8 on every side unless set.
        /// </summary>
        public static readonly DependencyProperty SvgMarginProperty =
        DependencyProperty.Register("SvgMargin", typeof(Thickness), typeof(CustomListBoxItem), new PropertyMetadata { DefaultValue = new Thickness(8, 8, 8, 8) });

        public Thickness SvgMargin
        {
            get { return (Thickness)GetValue(SvgMarginProperty); }
            set { SetValue(SvgMarginProperty, value); }
        }

        /// <summary>
        /// If left unset, it gets Icon's value in me_Loaded.
        /// </summary>
        public static readonly DependencyProperty SelectedIconProperty =
            DependencyProperty.Register("SelectedIcon", typeof(PackIconKind), typeof(CustomListBoxItem));

        public PackIconKind SelectedIcon
        {
            get { return (PackIconKind)GetValue(SelectedIconProperty); }
            set { SetValue(SelectedIconProperty, value); }
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(CustomListBoxItem));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly DependencyProperty TopTextProperty =
            DependencyProperty.Register("TopText", typeof(string), typeof(CustomListBoxItem));

        public string TopText
        {
            get { return (string)GetValue(TopTextProperty); }
            set { SetValue(TopTextProperty, value); }
        }

        /// <summary>
        /// With no default, the text is Visible unless set otherwise.
        /// </summary>
        public static readonly DependencyProperty TextVisibilityProperty =
        DependencyProperty.Register("TextVisibility", typeof(Visibility), typeof(CustomListBoxItem));

        public Visibility TextVisibility
        {
            get { return (Visibility)GetValue(TextVisibilityProperty); }
            set { SetValue(TextVisibilityProperty, value); }
        }

        /// <summary>
        /// This is likewise Visible when unset.
        /// </summary>
        public static readonly DependencyProperty ImageVisibilityProperty =
        DependencyProperty.Register("ImageVisibility", typeof(Visibility), typeof(CustomListBoxItem));

        public Visibility ImageVisibility
        {
            get { return (Visibility)GetValue(ImageVisibilityProperty); }
            set { SetValue(ImageVisibilityProperty, value); }
        }

        public static readonly DependencyProperty ImageSourceProperty =
        DependencyProperty.Register("ImageSource", typeof(string), typeof(CustomListBoxItem));

        public string ImageSource
        {
            get { return (string)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        /// <summary>
        /// The check cannot tell an unset SelectedIcon from one set explicitly to the default kind,
        /// so the latter is replaced too. Once copied, SelectedIcon no longer equals the default
        /// unless Icon does. Later Icon changes are therefore not followed, and repeated Loaded
        /// events change nothing.
        /// </summary>
        private void me_Loaded(object sender, RoutedEventArgs e)
        {
            if (SelectedIcon == default(PackIconKind))
                SelectedIcon = Icon;
        }
    }
}
