namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    using System.IO;
    using DentalCAM.Utils;
    using DentalCAM.ViewModels.Interfaces;
    using ObdaRa.DTOs;

    /// <summary>
    /// Class <see cref="CycleTypeStrategyProcessor"/> to process the CNC
    /// after calculation.
    /// </summary>
    public class CycleTypeStrategyProcessor
    {
        private readonly CycleTypeStrategy _cycleStrategy;

        /// <summary>
        /// Initializes a new instance of the <see cref="CycleTypeStrategyProcessor" /> class.
        /// </summary>
        /// <param name="cycleTypeStrategy">The cycle type strategy to use.</param>
        public CycleTypeStrategyProcessor(CycleTypeStrategy cycleTypeStrategy)
        {
            this._cycleStrategy = cycleTypeStrategy;
        }

        /// <summary>
        /// Executes the STL calculation.
        /// </summary>
        /// <returns>True if the STL path calculation is to be executed.</returns>
        public bool ExecuteSTLCalcpath()
        {
            return this._cycleStrategy.ExecuteSTLCalcpath();
        }

        /// <summary>
        /// The <see cref="Process(short,short,FB,string,Work,string,string,float,ILicenseService)"/> method.
        /// </summary>
        /// <returns>Returns whether the process was successful <see cref="bool"/>.</returns>
        public bool Process(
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
            // Encryption runs even when post-processing reports failure, so the NC file must exist
            // in the CNC folder either way.
            bool success = this._cycleStrategy.ExecutePostNC(workNumber, cycleNumber, fB, CNCFolder, work, OutFolder, InFolder, Zmat, licenseService);
            AddEncryptedSegmentToProtokoll(workNumber, cycleNumber, licenseService, CNCFolder);

            return success;
        }

        /// <summary>
        /// The AddEncryptedSegmentToProtokoll.
        /// </summary>
        public void AddEncryptedSegmentToProtokoll(
            short workNumber,
            short cycleNumber,
            ILicenseService licenseService,
            string CNCFolder)
        {
            string name = Transfer.GetNCFileName(workNumber, cycleNumber);
            // Reading throws if the NC file is missing.
            byte[] rawBytes = File.ReadAllBytes(CNCFolder + "\\" + name);
            string encryptedString = licenseService.EncryptJobSegment((TaltetraVersion)Constants.Version, rawBytes);
            // The plain NC file is overwritten with its encrypted text; calling this twice would
            // encrypt already encrypted data.
            IOStreamHelper.WriteAllText(CNCFolder + "\\" + name, encryptedString);
        }
    }
}
