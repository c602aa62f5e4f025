using DentalCAM.Utils;
using DentalCAM.Views.Dialogs.NewUI;

namespace DentalCAM.Factories
{
    /// <summary>
    /// Makes the per-STL strategy dialog that STLSelectionWindowLogic opens.
    /// </summary>
    public class STLSelectionWindowFactory : ISTLSelectionWindowFactory
    {
        public ISTLSelectionWindow CreateSTLSelectionWindow()
        {
            return new STLSelectionWindow();
        }
    }
}
