using DentalCAM.ViewModels;
using DentalCAM.Utils;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace DentalCAM.Views.Dialogs.NewUI
{
    public partial class MessageWindow : Window, IMessageWindow
    {
        public MessageWindow(bool hasOwner, int width)
        {
            // The view model must exist before InitializeComponent so the XAML bindings resolve
            // against it on first load.
            DataContext = new MessageWindowViewModel();
            if (hasOwner)
            {
                Owner = Application.Current.MainWindow;
            }

            InitializeComponent();
            // -1 means keep the width set in XAML; any other value overrides it.
            if (width != -1)
            {
                Width = width;
            }
        }

        /// <summary>
        /// Open message box asynchronously with message in text and in style (OK, ErrorOK, CautionYesNo,...)
        /// </summary>
        public void OpenAsyncDialog(string Text, short Style, Action<string> onClose)
        {
            var viewModel = DataContext as MessageWindowViewModel;
            // Appends rather than replaces, so calling this twice on one window shows both texts.
            viewModel.MessageElements.Add(new Run(Text));
            viewModel.OnClose = onClose;
            viewModel.Define(Style, true, null);
            OpenAsyncDialog();
        }

        /// <summary>
        /// Open message box asynchronously with message in text elements and style (OK, ErrorOK, CautionYesNo,...)
        /// </summary>
        public void OpenAsyncDialog(List<Inline> textElements, short style, Action<string> onClose)
        {
            var viewModel = DataContext as MessageWindowViewModel;
            viewModel.MessageElements = textElements;
            viewModel.OnClose = onClose;
            viewModel.Define(style, true, null);
            OpenAsyncDialog();
        }

        /// <summary>
        /// Open message box asynchronously
        /// </summary>
        protected void OpenAsyncDialog()
        {
            var viewModel = DataContext as MessageWindowViewModel;
            // Owner is always reset to the main window here, even when the constructor was told
            // there is no owner.
            Owner = Application.Current.MainWindow;
            Visibility = Visibility.Visible;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = true;

            messageTextBlock.Inlines.Clear();
            foreach (var element in viewModel.MessageElements)
            {
                messageTextBlock.Inlines.Add(element);
            }
            try
            {
                // The handler runs once per Closed, and it passes the reply of the non-modal box
                // to the callback as text.
                Closed += (sender2, e2) => {
                    viewModel.OnClose(viewModel.Reply.ToString());
                    Mediator.Instance.Send("MainUpdateOverlayBorderVisibility", 0);
                };
                // Show returns at once; the caller gets its answer only through onClose.
                Show();
                Activate();
                Focus();
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Open message box with message in text and in style (OK, ErrorOK, CautionYesNo,...)
        /// </summary>
        public short OpenDialog(string Text, string TitleText, short Style, bool isCancelButtonVisible, ref string Reply, string confirmButtonText = null)
        {
            var viewModel = DataContext as MessageWindowViewModel;
            // As in the asynchronous variant, the text is appended to any elements already
            // present.
            viewModel.MessageElements.Add(new Run(Text));
            viewModel.TitleText = TitleText;
            viewModel.Define(Style, isCancelButtonVisible, confirmButtonText);
            // Reply is a ref parameter but is never written; the result is only the returned
            // short.
            return OpenDialog();
        }

        /// <summary>
        /// Open message box with message in text elements and style (OK, ErrorOK, CautionYesNo,...)
        /// </summary>
        public short OpenDialog(List<Inline> textElements, string title, short style, bool isCancelButtonVisible, ref string reply, string confirmButtonText = null)
        {
            var viewModel = DataContext as MessageWindowViewModel;
            viewModel.MessageElements = textElements;
            viewModel.TitleText = title;
            viewModel.Define(style, isCancelButtonVisible, confirmButtonText);
            return OpenDialog();
        }

        /// <summary>
        /// Open message box
        /// </summary>
        protected short OpenDialog()
        {
            var viewModel = DataContext as MessageWindowViewModel;
            Owner = Application.Current.MainWindow;

            messageTextBlock.Inlines.Clear();
            foreach (var element in viewModel.MessageElements)
            {
                messageTextBlock.Inlines.Add(element);
            }
            try
            {
                ShowInTaskbar = false;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // Blocks until the window closes; the confirm button sets Reply to 1 before
                // closing.
                this.ShowDialog();
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }

            // Whatever Define left in Reply is returned when the window is closed by Cancel or by
            // the title bar.
            return viewModel.Reply;
        }

        // Required to move the window when border is removed
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove throws if the left button is no longer pressed, so it must stay in this
            // handler.
            DragMove();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnConfirm_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as MessageWindowViewModel).Reply = 1;
            Close();
        }

    }
}
