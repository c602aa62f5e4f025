/*
 * Builds a label and a solid brush for one residual-material colour entry by converting an OLE
 * colour integer into a WPF brush.
 */
using System.Windows.Media;

namespace DentalCAM.ViewModels
{
    public class ResidualMaterialColorViewModel : ViewModelBase
    {
        public ResidualMaterialColorViewModel(int color, string deviation)
        {
            LabelText = deviation;

            System.Drawing.Color deadColor = System.Drawing.ColorTranslator.FromOle(color);
            // The converted red goes into the blue slot and the blue into the red slot. For
            // example, OLE 0x0000FF gives R=255, B=0 from FromOle, then a brush with R=0, B=255.
            BackgroundColor = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                deadColor.A, deadColor.B, deadColor.G, deadColor.R));
        }

        private string _labelText;
        public string LabelText
        {
            get { return _labelText; }
            set
            {
                _labelText = value;
                OnPropertyChanged("LabelText");
            }
        }

        private SolidColorBrush _backgroundColor;
        public SolidColorBrush BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                _backgroundColor = value;
                OnPropertyChanged("BackgroundColor");
            }
        }
    }
}
