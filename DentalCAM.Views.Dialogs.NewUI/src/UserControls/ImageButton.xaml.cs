/*
 * Code-behind for a button that holds enabled and disabled images and an IsActivated flag as
 * dependency properties, and raises ShowInfo from its mouse-down handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    public partial class ImageButton : Button
    {
        /// <summary>
        /// mZustand and mLocked both start at 0, and me_MouseDown stops early when either is 1.
        /// </summary>
        private Int16 mZustand = 0;
        private byte mLocked = 0;
        private Int16 Mtyp;

        public ImageButton()
        {
            this.InitializeComponent();
        }

        public static readonly DependencyProperty EnabledImageProperty =
            DependencyProperty.Register("EnabledImage", typeof(ImageSource), typeof(ImageButton),
            new PropertyMetadata(null));
        public ImageSource EnabledImage
        {
            get { return (ImageSource)GetValue(EnabledImageProperty); }
            set { SetValue(EnabledImageProperty, value); }
        }

        public static readonly DependencyProperty DisabledImageProperty =
            DependencyProperty.Register("DisabledImage", typeof(ImageSource), typeof(ImageButton),
            new PropertyMetadata(null));
        public ImageSource DisabledImage
        {
            get { return (ImageSource)GetValue(DisabledImageProperty); }
            set { SetValue(DisabledImageProperty, value); }
        }

        public static readonly DependencyProperty IsActivatedProperty =
            DependencyProperty.Register("IsActivated", typeof(bool), typeof(ImageButton),
            new PropertyMetadata(false));
        public bool IsActivated
        {
            get { return (bool)GetValue(IsActivatedProperty); }
            set { SetValue(IsActivatedProperty, value); }
        }

        public event EventHandler ShowInfo;

        /// <summary>
        /// ShowInfo is raised first on every mouse-down. If mLocked is 1, that is all. Otherwise a
        /// non-left button raises it a second time and returns, and a left button raises it again
        /// unless mZustand is 1. With both fields at 0, any click therefore raises ShowInfo twice.
        /// </summary>
        private void me_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowInfo?.Invoke(this, EventArgs.Empty);

            if (this.mLocked == 1)
                return;

            // A null e, as from a direct call, skips the button check and is treated like a left
            // click.
            if (e != null)
            {
                if (e.ChangedButton != MouseButton.Left)
                {
                    ShowInfo?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }

            if (this.mZustand == 1)
                return;

            ShowInfo?.Invoke(this, EventArgs.Empty);
        }
    }
}
