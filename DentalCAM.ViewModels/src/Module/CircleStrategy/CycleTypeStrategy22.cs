namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    using DentalCAM.Utils;
    using DentalCAM.ViewModels.Interfaces;
    using DentalCAM.ViewModels.Module;
    using ObdaRa.DTOs;

    /// <summary>
    /// Cycle type strategy 22.
    /// </summary>
    internal class CycleTypeStrategy22 : CycleTypeStrategy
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
            // The NC file lies in the CNC folder, where the processor encrypts it; the dialog gets
            // FB by reference and may change it.
            MW_Repost.PostUserDialog(
                CNCFolder + "\\" + Transfer.GetNCFileName(workNumber, cycleNumber),
                ref fB);

            // Always true; nothing here reports failure.
            return true;
        }
    }
}
