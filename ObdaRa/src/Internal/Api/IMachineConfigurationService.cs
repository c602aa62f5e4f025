/*
 * Internal contract for the machine-configuration fetches; every call is asynchronous and takes an
 * optional CancellationToken.
 */
using ObdaRa.DTOs;

namespace ObdaRa.Internal.Api;

internal interface IMachineConfigurationService
{
    /// <summary>
    /// Omitting the token passes default, which equals CancellationToken.None, so that call cannot
    /// be cancelled.
    /// </summary>
    Task<List<DentalCamVersion>> GetVersionsAsync(CancellationToken cancellationToken = default);
    Task<List<Oem>> GetOemsAsync(CancellationToken cancellationToken = default);
    Task<List<MillingTool>> GetMillingTools(CancellationToken cancellationToken = default);
    Task<MaterialDatabase> GetMaterialDatabaseAsync(string version, CancellationToken cancellationToken = default);
    Task<List<OemMillingTool>> GetOemMillingToolsAsync(TaltetraVersion version, CancellationToken cancellationToken = default);
    Task<List<OemMachineModel>> GetOemMachineModelsAsync(TaltetraVersion version, CancellationToken cancellationToken = default);
    Task<List<Machine>> GetMachinesAsync(List<string> serialNumbers, CancellationToken cancellationToken = default);
}
