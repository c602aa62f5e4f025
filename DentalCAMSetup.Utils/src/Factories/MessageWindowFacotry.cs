/*
 * Keeps one process-wide IMessageWindowFactory in a static holder. SetInstance must run before
 * GetInstance, which returns null until then, and each later SetInstance replaces the holder.
 * Callers get the factory through GetFactory and use it to build IMessageWindow objects from a
 * Func<bool> callback and a title.
 */
using System;

namespace DentalCAMSetup.Utils.Factories
{
    public class MessageWindowFactoryInstance
    {
        private static MessageWindowFactoryInstance INSTANCE;

        private IMessageWindowFactory factory;

        private MessageWindowFactoryInstance(IMessageWindowFactory factory)
        {
            this.factory = factory;
        }

        public static void SetInstance(IMessageWindowFactory factory)
        {
            INSTANCE = new MessageWindowFactoryInstance(factory);
        }

        public static MessageWindowFactoryInstance GetInstance()
        {
            return INSTANCE;
        }

        public IMessageWindowFactory GetFactory()
        {
            return this.factory;
        }
    }

    public interface IMessageWindow
    {
        short OpenDialog(string Text, short Style);
    }

    public interface IMessageWindowFactory
    {
        IMessageWindow CreateMessageWindow(Func<bool> continueLoop, string title);
    }
}
