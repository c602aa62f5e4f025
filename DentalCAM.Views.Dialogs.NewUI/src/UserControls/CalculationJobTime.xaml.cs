using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
	/// <summary>
	/// Interaction logic for CalculationJobTime.xaml
	/// </summary>
	public partial class CalculationJobTime : UserControl
	{
		/// <summary>
		/// Has no code-behind logic; the time display is defined in the XAML.
		/// </summary>
		public CalculationJobTime()
		{
			InitializeComponent();
		}
	}
}
