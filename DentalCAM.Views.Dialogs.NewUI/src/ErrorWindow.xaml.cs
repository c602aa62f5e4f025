/*
 * Modal error window that implements IMessageWindow. Its only supported call is the plain-text
 * OpenDialog; the asynchronous and inline-text variants throw NotSupportedException. The main
 * window is made the owner before the XAML loads, so the dialog stays on top of it. The window can
 * be dragged by its top strip.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DentalCAM.Utils;

namespace DentalCAM.Views.Dialogs.NewUI
{
    public partial class ErrorWindow : Window, IMessageWindow
    {
        /// <summary>
        /// Height in device-independent pixels of the top strip that can be used to drag the
        /// window.
        /// </summary>
        private const double TITLE_BAR_HEIGHT = 75;

        public ErrorWindow()
        {
            Owner = Application.Current.MainWindow;
            InitializeComponent();
        }

        public void OpenAsyncDialog(string Text, short Style, Action<string> onClose)
        {
            throw new NotSupportedException();
        }

        public void OpenAsyncDialog(List<Inline> textElements, short style, Action<string> onClose)
        {
            throw new NotSupportedException();
        }

        public short OpenDialog(string Text, string TitleText, short Style, bool isCancelButtonVisible, ref string Reply, string confirmButtonText = null)
        {
            // ShowDialog blocks until the window is closed, for example by the close button, and
            // the method then returns 1.
            ShowDialog();
            return 1;
        }

        public short OpenDialog(List<Inline> textElements, string title, short style, bool isCancelButtonVisible, ref string reply, string confirmButtonText = null)
        {
            throw new NotSupportedException();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void window_OnLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only for a left press in the top 75 pixels of a window that is not
            // maximized; for example, a press at Y=60 moves the window and one at Y=120 does not.
            if (Mouse.GetPosition(errorWindow).Y <= TITLE_BAR_HEIGHT &&
                errorWindow.WindowState != WindowState.Maximized && e.LeftButton == MouseButtonState.Pressed)
            {
                base.OnMouseLeftButtonDown(e);
                errorWindow.DragMove();
            }
        }
    }
}
