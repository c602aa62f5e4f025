using DentalCAM.Utils;
using DentalCAM.Views.Dialogs.NewUI;

namespace DentalCAM.Factories
{
    /// <summary>
    /// Makes the message boxes that MessageWindowLogic opens.
    /// </summary>
    public class MessageWindowFactory : IMessageWindowFactory
    {
        public IMessageWindow CreateMessageWindow(bool hasOwner = true, int width = -1)
        {
            return new MessageWindow(hasOwner, width);
        }
    }
}
