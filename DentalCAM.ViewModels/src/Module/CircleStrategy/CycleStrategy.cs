/*
 * Internal contract for types that supply extra script parameters as one string.
 */
namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    internal interface CycleStrategy
    {
        string GetAdditionalScriptParameters();
    }
}
