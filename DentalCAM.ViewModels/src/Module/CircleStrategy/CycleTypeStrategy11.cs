/*
 * Cycle type strategy that skips stlpathcalc.exe and copies a prepared Grind file of the work into
 * the CNC folder under the cycle's NC file name, where the processor then encrypts it.
 * CycleCalculation picks it when the FB's X_Typ appended to the CycleTypeStrategy type name
 * matches it.
 */
namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    using System.IO;
    using DentalCAM.Utils;
    using DentalCAM.ViewModels.Interfaces;
    using DentalCAM.ViewModels.Module;
    using ObdaRa.DTOs;

    /// <summary>
    /// Cycle type strategy 11.
    /// </summary>
    internal class CycleTypeStrategy11 : CycleTypeStrategy
    {
        /// <inheritdoc cref="CycleTypeStrategy.ExecuteSTLCalcpath()"/>
        public bool ExecuteSTLCalcpath() => false;

        /// <summary>
        /// The ExecutePostNC. <inheritdoc cref="CycleTypeStrategy.ExecutePostNC(short, short, FB, string, Work, string, string, float, ILicenseService)"/>
        /// </summary>
        public bool ExecutePostNC(
            short workNumber,
            short cycleNumber,
            FB fB,
            string CNCFolder,
            Work work,
            string OutFolder,
            string InFolder,
            float Zmat,
            ILicenseService licenseService)
        {
            // The source name is Grind plus the FB's X_Angle plus .nc; without the overwrite flag,
            // File.Copy throws if the NC file already exists.
            File.Copy(
                MW_DataGen.GetMWDir() + "Input"
                + workNumber + "\\Grind"
                + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)?.ToString()
                + ".nc",
                CNCFolder + "\\" +
                Transfer.GetNCFileName(
                    workNumber,
                    cycleNumber));

            // Returns true whenever the copy completes; a copy failure throws instead of returning
            // false.
            return true;
        }
    }
}
