/*
 * Opens modal and non-modal message dialogs through a window factory that must be assigned before
 * any call. Each modal OpenDialog clears the loading state, remembers whether the main overlay
 * border was visible and shows it. It then runs the dialog synchronously on the UI dispatcher and
 * restores the remembered visibility. These steps go through Minidiator messages handled
 * elsewhere. The Style-typed overloads cast to short and funnel into the two core overloads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace DentalCAM.Utils
{
    public static class MessageWindowLogic
    {
        public static IMessageWindowFactory messageWindowFactory;

        public const int StyleWarning = 1;
        public const int StyleError = 2;
        public const int StyleOther = 3;

        public const short ResultConfirmed = 1;
        public const short ResultCanceled = 0;

        /// <summary>
        /// Several names share a value: YesNo, YESNO and OkCancel equal Warning (1), while Ok and
        /// OK equal Other (3). A dialog receiving the short cannot tell these apart.
        /// </summary>
        public enum Style : int
        {
            Warning = 1,
            Error = 2,
            Other = 3,
            Ok = Other,
            OK = Other,
            YesNo = Warning,
            YESNO = Warning,
            OkCancel = Warning,
        }

        public static class MsgWindowTypes
        {
            public const short OkType = (short)Style.Ok;
            public const short ErrorWarningType = (short)Style.Error;
        }

        public static short OpenDialog(string text, short style, ref string reply, bool isCancelButtonVisible = true, string title = "", int width = -1, string confirmButtonText = null)
        {
            Minidiator.Send("SetIsWindowLoading", false);
            // When no handler answers, Send returns null, and Convert.ToBoolean turns that into
            // false.
            bool overlayWasVisible = Convert.ToBoolean(Minidiator.Send("MainGetOverlayBorderVisibility"));
            Minidiator.Send("MainUpdateOverlayBorderVisibility", 1);

            // A ref parameter cannot be captured by the lambda, so the reply passes through a
            // local and is copied back after the dialog closes.
            string replyCopy = reply;
            // Dispatcher.Invoke runs the dialog on the UI thread and blocks the caller until it
            // returns.
            short result = Application.Current.Dispatcher.Invoke(() =>
                messageWindowFactory.CreateMessageWindow(true, width).OpenDialog(text, title, style, isCancelButtonVisible, ref replyCopy, confirmButtonText));
            reply = replyCopy;

            Minidiator.Send("MainUpdateOverlayBorderVisibility", overlayWasVisible);
            return result;
        }

        public static short OpenDialog(List<Inline> messageElements, short style, ref string reply, bool isCancelButtonVisible = true, string title = "", int width = -1, string confirmButtonText = null)
        {
            Minidiator.Send("SetIsWindowLoading", false);
            bool overlayWasVisible = Convert.ToBoolean(Minidiator.Send("MainGetOverlayBorderVisibility"));
            Minidiator.Send("MainUpdateOverlayBorderVisibility", 1);

            string replyCopy = reply;
            short result = Application.Current.Dispatcher.Invoke(() =>
                messageWindowFactory.CreateMessageWindow(true, width).OpenDialog(messageElements, title, style, isCancelButtonVisible, ref replyCopy, confirmButtonText));
            reply = replyCopy;

            Minidiator.Send("MainUpdateOverlayBorderVisibility", overlayWasVisible);
            return result;
        }

        public static short OpenDialog(string message, Style style, bool isCancelButtonVisible = true, string title = "", int width = -1, string confirmButtonText = null)
        {
            string reply = null;
            return OpenDialog(message, (short)style, ref reply, isCancelButtonVisible, title, width, confirmButtonText);
        }

        public static short OpenDialog(string message, Style style, ref string reply, bool isCancelButtonVisible, string title = "", int width = -1, string confirmButtonText = null)
        {
            return OpenDialog(message, (short)style, ref reply, isCancelButtonVisible, title, width, confirmButtonText);
        }

        public static short OpenDialog(List<Inline> messageElements, Style style, bool isCancelButtonVisible = true, string title = "", int width = -1, string confirmButtonText = null)
        {
            string reply = null;
            return OpenDialog(messageElements, (short)style, ref reply, isCancelButtonVisible, title, width, confirmButtonText);
        }

        public static void OpenAsyncDialog(string Text, short Style, Action<string> onClose, int width = -1)
        {
            // Unlike the modal overloads, this shows the overlay without clearing the loading
            // state or restoring visibility afterward, and does not go through the dispatcher. The
            // result arrives through onClose.
            Mediator.Instance.Send("MainUpdateOverlayBorderVisibility", 1);
            messageWindowFactory.CreateMessageWindow(false, width).OpenAsyncDialog(Text, Style, onClose);
        }
    }
}
