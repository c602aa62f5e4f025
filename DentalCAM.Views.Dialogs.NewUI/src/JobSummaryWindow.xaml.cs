/*
 * Shows a job summary window whose view model is built from the directory passed in, and lets the
 * user drag the window with a left press anywhere on it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DentalCAM.ViewModels;

namespace DentalCAM.Views.Dialogs.NewUI
{
    public partial class JobSummaryWindow : Window
    {
        public JobSummaryWindow(string mustCncDir)
        {
            // Set before InitializeComponent, so XAML bindings already resolve against this view
            // model when they are created.
            DataContext = new JobSummaryWindowViewModel(mustCncDir);
            InitializeComponent();
        }

        private void window_OnLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
    }
}
