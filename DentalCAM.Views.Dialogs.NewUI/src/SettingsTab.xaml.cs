/*
 * Window whose layout and behavior live entirely in its XAML; the constructor only loads that
 * markup.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for SettingsTab.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class SettingsTab : Window
    {
        public SettingsTab()
        {
            InitializeComponent();
        }
    }
}
