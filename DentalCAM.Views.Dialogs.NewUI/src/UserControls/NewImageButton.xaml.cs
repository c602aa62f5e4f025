/*
 * Shows either a bitmap ImageSource or an SVG path, never both at once, and acts as a toggle. When
 * SvgSource changes, OnSvgSourceChanged recomputes the two visibility properties: a real SVG path
 * shows the SVG and hides the image, while null or the default "/NULL" does the opposite. A mouse
 * press flips IsActivated and raises ShowInfo for listeners.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    public partial class NewImageButton : UserControl
    {
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource",
            typeof(ImageSource), typeof(NewImageButton), new PropertyMetadata(null));
        /// <summary>
        /// The "/NULL" default counts as "no SVG", so a new button starts in image mode with the
        /// defaults set just below.
        /// </summary>
        public static readonly DependencyProperty SvgSourceProperty = DependencyProperty.Register("SvgSource",
            typeof(string), typeof(NewImageButton), new PropertyMetadata("/NULL", OnSvgSourceChangedCallback));
        /// <summary>
        /// These two visibilities are always written together by OnSvgSourceChanged, so they stay
        /// opposite to each other after any SvgSource change.
        /// </summary>
        public static readonly DependencyProperty SvgVisibilityProperty = DependencyProperty.Register("SvgVisibility",
            typeof(Visibility), typeof(NewImageButton), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty ImageVisibilityProperty = DependencyProperty.Register("ImageVisibility",
            typeof(Visibility), typeof(NewImageButton), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty IsActivatedProperty = DependencyProperty.Register("IsActivated", typeof(bool), typeof(NewImageButton), new PropertyMetadata(false));

        public NewImageButton()
        {
            InitializeComponent();
        }

        public ImageSource ImageSource
        {
            get
            {
                return (ImageSource)GetValue(ImageSourceProperty);
            }
            set
            {
                SetValue(ImageSourceProperty, value);
            }
        }

        public string SvgSource
        {
            get
            {
                return (string)GetValue(SvgSourceProperty);
            }
            set
            {
                SetValue(SvgSourceProperty, value);
            }
        }

        private static void OnSvgSourceChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is NewImageButton newImageButton)
            {
                newImageButton.OnSvgSourceChanged();
            }
        }

        /// <summary>
        /// Treats null and "/NULL" alike: for example, SvgSource "/NULL" gives ImageVisibility
        /// Visible and SvgVisibility Collapsed, while "/Icons/a.svg" gives the reverse.
        /// </summary>
        private void OnSvgSourceChanged() 
        {
            bool isSvgSourceValid = SvgSource != null && SvgSource != "/NULL";
            SetValue(ImageVisibilityProperty, isSvgSourceValid ? Visibility.Collapsed : Visibility.Visible);
            SetValue(SvgVisibilityProperty, isSvgSourceValid ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Indicates if the button is activated or not.
        /// </summary>
        public bool IsActivated
        {
            get
            {
                return (bool)GetValue(IsActivatedProperty);
            }
            set
            {
                SetValue(IsActivatedProperty, value);
            }
        }

        public event EventHandler ShowInfo;

        /// <summary>
        /// IsActivated flips for every mouse button, not only the left one. ShowInfo is raised once
        /// before the flip and once more after it on both the left-button and other-button paths,
        /// so each press reaches subscribers twice.
        /// </summary>
        private void me_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowInfo?.Invoke(this, EventArgs.Empty);
            IsActivated = !IsActivated;
            if (e != null)
            {
                MouseButtonEventArgs mouseButtonEventArgs = e;
                if (mouseButtonEventArgs.ChangedButton != MouseButton.Left)
                {
                    ShowInfo?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
            ShowInfo?.Invoke(this, EventArgs.Empty);
        }
    }
}
