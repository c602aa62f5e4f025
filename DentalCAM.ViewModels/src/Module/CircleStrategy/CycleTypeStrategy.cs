/*
 * Contract for cycle types that run an STL path calculation and an NC post step, each returning a
 * bool.
 */
namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    public interface CycleTypeStrategy
    {
        bool ExecuteSTLCalcpath();
        bool ExecutePostNC(short workNumber, short cycleNumber, FB fB, string CNCFolder, Work work, string OutFolder, string InFolder, float Zmat, DentalCAM.ViewModels.Interfaces.ILicenseService licenseService);
    }
}
