/*
 * Two protective area shapes, valued 1 and 2; zero is unnamed.
 */
namespace DentalCAM.ViewModels.Module
{
    public static partial class ParameterAddresses
    {
    public enum ProtectiveAreaType
    {
        Circular = 1,
        Trioval = 2
    }
    }
}
