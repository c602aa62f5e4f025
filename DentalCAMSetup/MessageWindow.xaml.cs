/*
 * The setup's modal message dialog. Each window builds its own view model from the continue-loop
 * callback and the title. OpenDialog hands that view model the text and the style through the
 * mediator.
 */
using System;
using System.Windows;
using Mediator = DentalCAM.Utils.Mediator;
using DentalCAMSetup.Utils.Factories;
using DentalCAMSetup.ViewModels.Dialogs;

namespace DentalCAMSetup
{
    /// <summary>
    /// The setup's message dialog: shows the text in the given style and returns the reply
    /// (1 confirm, 0 cancel or closed).
    /// </summary>
    public partial class MessageWindow : Window, IMessageWindow
    {
        private readonly MessageWindowViewModel viewModel;

        public MessageWindow(Func<bool> continueLoop, string title)
        {
            InitializeComponent();
            viewModel = new MessageWindowViewModel(continueLoop, title);
            DataContext = viewModel;
            // Each activation passes the window itself to the view model's command.
            Activated += (sender, args) => viewModel.ActivateWindowCommand.Execute(this);
        }

        /// <summary>
        /// The mediator messages go out before ShowDialog, which blocks until the window closes;
        /// MyReply is read only after that.
        /// </summary>
        public short OpenDialog(string Text, short Style)
        {
            Mediator.Instance.Send("MessageLabelTextUpdated", Text);
            Mediator.Instance.Send("MessageCallDefine", Style);
            ShowDialog();
            return viewModel.MyReply;
        }
    }

    /// <summary>
    /// App registers this factory with MessageWindowFactoryInstance, and each call makes a new
    /// window.
    /// </summary>
    public class MessageWindowFactory : IMessageWindowFactory
    {
        public IMessageWindow CreateMessageWindow(Func<bool> continueLoop, string title)
        {
            return new MessageWindow(continueLoop, title);
        }
    }
}
