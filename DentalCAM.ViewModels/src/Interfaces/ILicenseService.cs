/*
 * Async lookups for DentalCAM versions, OEMs, machines by serial number, OEM machine models, a
 * material database, milling tools and OEM milling tools. It also has one synchronous call that
 * turns a version and raw segment bytes into a string. VhfVersion is an alias for TaltetraVersion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ObdaRa.DTOs;
using VhfVersion = ObdaRa.DTOs.TaltetraVersion;

namespace DentalCAM.ViewModels.Interfaces
{
    public interface ILicenseService
    {
        Task<List<DentalCamVersion>> GetDentalCamVersionsAsync();
        Task<List<Oem>> GetOemsAsync();
        Task<List<Machine>> GetMachinesAsync(List<string> serialNumbers);
        Task<List<OemMachineModel>> GetOemMachineModelsAsync(VhfVersion version);
        Task<MaterialDatabase> GetMaterialDatabaseAsync(string version);
        Task<List<MillingTool>> GetMillingToolsAsync();
        Task<List<OemMillingTool>> GetOemMillingToolsAsync(VhfVersion version);
        string EncryptJobSegment(VhfVersion version, byte[] segmentData);
    }
}
