/*
 * User control that exposes one dependency property, IconUri, which its markup and callers can
 * bind.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaction logic for AnimatedLoadingIndicator.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class AnimatedLoadingIndicator : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the default is null and no change callback runs; the CLR
        /// property below only wraps GetValue and SetValue.
        /// </summary>
        public static readonly DependencyProperty IconUriProperty =
            DependencyProperty.Register("IconUri", typeof(Uri), typeof(AnimatedLoadingIndicator));

        public AnimatedLoadingIndicator()
        {
            InitializeComponent();
        }

        public Uri IconUri
        {
            get { return (Uri)this.GetValue(IconUriProperty); }
            set { this.SetValue(IconUriProperty, value); }
        }
    }
}
