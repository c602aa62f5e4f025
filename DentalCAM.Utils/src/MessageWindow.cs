/*
 * Declares a factory that creates a message window with an owner flag and a width, and the dialog
 * contract it returns. Dialogs take plain text or rich inline elements, and either return a short
 * result or report back through a callback.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace DentalCAM.Utils {
    public interface IMessageWindowFactory {
        IMessageWindow CreateMessageWindow(bool hasOwner = true, int width = -1);
    }

    public interface IMessageWindow {
        short OpenDialog(string Text, string TitleText, short Style, bool isCancelButtonVisible, ref string Reply, string confirmButtonText = null);

        void OpenAsyncDialog(string Text, short Style, System.Action<string> onClose);

        short OpenDialog(List<Inline> textElements, string title, short style, bool isCancelButtonVisible,
            ref string reply, string confirmButtonText = null);

        void OpenAsyncDialog(List<Inline> textElements, short style, System.Action<string> onClose);
    }
}
