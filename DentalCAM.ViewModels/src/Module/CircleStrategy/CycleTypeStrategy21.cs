namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    using System.IO;
    using DentalCAM.Utils;
    using DentalCAM.ViewModels.Interfaces;
    using DentalCAM.ViewModels.Module;
    using ObdaRa.DTOs;

    /// <summary>
    /// Cycle type strategy 21.
    /// </summary>
    internal class CycleTypeStrategy21 : CycleTypeStrategy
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
            // As for type 11 the target lies in the CNC folder, which already lies in the transfer
            // folder; the source file is PR plus the angle.
            File.Copy(
                MW_DataGen.GetMWDir() + "Input"
                + workNumber + "\\PR"
                + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)?.ToString()
                + ".nc",
                CNCFolder + "\\"
                + Transfer.GetNCFileName(
                    workNumber,
                    cycleNumber));

            // Always true; missing source or an existing target throws instead.
            return true;
        }
    }
}
