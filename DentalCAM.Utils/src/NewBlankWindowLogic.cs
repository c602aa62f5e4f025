/*
 * Opens a new blank window dialog through a factory that must be assigned first, returning its
 * result and handing back the chosen parameters.
 */
namespace DentalCAM.Utils
{
    public static class NewBlankWindowLogic
    {
        public static INewBlankWindowFactory newBlankWindowFactory;

        public static bool OpenDialog(NewWindowType type, out NewBlankWindowParameters windowParameters)
        {
            return newBlankWindowFactory.CreateNewBlankWindow(type).OpenDialog(out windowParameters);
        }
    }
}
