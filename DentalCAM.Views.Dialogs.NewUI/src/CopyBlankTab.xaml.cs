/*
 * Tab control with no code-behind logic beyond loading its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI
{
    public partial class CopyBlankTab : UserControl
    {
        public CopyBlankTab()
        {
            InitializeComponent();
        }
    }
}
