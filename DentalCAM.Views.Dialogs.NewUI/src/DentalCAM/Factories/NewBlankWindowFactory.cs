using DentalCAM.Utils;
using DentalCAM.Views.Dialogs.NewUI;

namespace DentalCAM.Factories
{
    /// <summary>
    /// Makes the new-blank dialog that NewBlankWindowLogic opens: the block window for blocks
    /// (NewBlockWindow, NewBlankInBlockHolder), the disc window otherwise (NewDiscWindow, NORMAL).
    /// </summary>
    public class NewBlankWindowFactory : INewBlankWindowFactory
    {
        public INewBlankWindow CreateNewBlankWindow(NewWindowType type)
        {
            if (type == NewWindowType.NewBlockWindow)
            {
                return new NewBlockWindow();
            }
            return new NewDiscWindow();
        }
    }
}
