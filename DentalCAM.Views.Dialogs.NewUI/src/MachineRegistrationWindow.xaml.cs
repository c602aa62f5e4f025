/*
 * Machine registration window that forwards its Loaded and Closing events to commands on its
 * MachineRegistrationViewModel and can be dragged by its top strip. The cancel button closes the
 * window, which also runs the closing command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DentalCAM.Utils;
using DentalCAM.ViewModels;

namespace DentalCAM.Views.Dialogs.NewUI
{
    public partial class MachineRegistrationWindow : Window
    {
        private const double TITLE_BAR_HEIGHT = 75;

        public MachineRegistrationWindow()
        {
            InitializeComponent();
        }

        private void window_OnLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same rule as the error window: a left press in the top 75 pixels of a window that is
            // not maximized starts the drag.
            if (Mouse.GetPosition(machineRegistrationWindow).Y <= TITLE_BAR_HEIGHT &&
                machineRegistrationWindow.WindowState != WindowState.Maximized && e.LeftButton == MouseButtonState.Pressed)
            {
                base.OnMouseLeftButtonDown(e);
                machineRegistrationWindow.DragMove();
            }
        }

        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            ((MachineRegistrationViewModel)DataContext).WindowLoadedCommand.Execute(null);
        }

        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ((MachineRegistrationViewModel)DataContext).WindowClosingCommand.Execute(null);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises the Closing event, so the closing command also runs on cancel.
            Close();
        }
    }
}
