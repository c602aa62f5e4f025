/*
 * User control tab defined by its XAML; the code-behind only builds the component tree in the
 * constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI
{
    /// <summary>
    /// Interaction logic for PrefabWorkflowBlankTab.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class PrefabWorkflowBlankTab : UserControl
    {
        public PrefabWorkflowBlankTab()
        {
            InitializeComponent();
        }
    }
}
