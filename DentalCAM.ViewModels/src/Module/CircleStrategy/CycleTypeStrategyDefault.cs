namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    using System.IO;
    using DentalCAM.Utils;
    using DentalCAM.ViewModels.Interfaces;
    using DentalCAM.ViewModels.Module;
    using ObdaRa.DTOs;
    using Material = DentalCAM.ViewModels.Module.Material;

    /// <summary>
    /// The default Cycle type strategy.
    /// </summary>
    internal class CycleTypeStrategyDefault : CycleTypeStrategy
    {
        /// <inheritdoc cref="CycleTypeStrategy.ExecuteSTLCalcpath()"/>
        public bool ExecuteSTLCalcpath() => true;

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
            // Repost and add path to protocol
            MW_Repost.RePostFiles(CNCFolder + "\\" + Transfer.GetNCFileName(workNumber, cycleNumber), workNumber, Zmat, Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()), ref fB, ref work, OutFolder, "", InFolder + workNumber);
            // A short pause after reposting before the folder check.
            MW_Shell.apiSleep(10);

            // Only the CNC folder's existence is checked, not the NC file itself.
            if (!Directory.Exists(CNCFolder))
            {
                return false;
            }

            return true;
        }
    }
}
