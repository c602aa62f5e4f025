/*
 * The setup's main window; App sets its DataContext and starts the install on Loaded.
 */
using System.Windows;

namespace DentalCAMSetup
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
