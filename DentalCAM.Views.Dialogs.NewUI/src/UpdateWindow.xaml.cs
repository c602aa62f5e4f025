using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class UpdateWindow
    {
        public UpdateWindow()
        {
            InitializeComponent();
        }

        private void window_OnLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Allow moving the window by dragging its top area – no titlebar provided.
            if ((Mouse.GetPosition(CAMUpdateWindow).Y <= 75) &&
                (CAMUpdateWindow.WindowState != WindowState.Maximized) &&
                (e.LeftButton == MouseButtonState.Pressed))
            {
                base.OnMouseLeftButtonDown(e);
                CAMUpdateWindow.DragMove();
            }
        }

        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return is treated like clicking the run-update button: the same Click
                // handlers run, then its command, in the order a click runs them.
                ButtonRunUpdate.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                ButtonRunUpdate.Command.Execute(ButtonRunUpdate.CommandParameter);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
