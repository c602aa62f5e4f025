/*
 * Public face of the cloud client. It fetches versions, OEMs and milling tools, per-version
 * machine models, milling tools and material databases, and machines by serial number. It also
 * encrypts job segments and starts and stops a 3Shape server. Implementations release their
 * resources through IDisposable.
 */
using ObdaRa.DTOs;

namespace ObdaRa;

public interface IObdaRa : IDisposable
{
    /// <summary>
    /// Every fetch has one overload without a CancellationToken and one with it.
    /// </summary>
    Task<List<DentalCamVersion>> GetDentalCamVersionsAsync();
    Task<List<DentalCamVersion>> GetDentalCamVersionsAsync(CancellationToken cancellationToken);
    Task<List<Oem>> GetOemsAsync();
    Task<List<Oem>> GetOemsAsync(CancellationToken cancellationToken);
    Task<List<MillingTool>> GetMillingToolsAsync();
    Task<List<MillingTool>> GetMillingToolsAsync(CancellationToken cancellationToken);
    Task<List<OemMachineModel>> GetOemMachineModelsAsync(TaltetraVersion version);
    Task<List<OemMachineModel>> GetOemMachineModelsAsync(TaltetraVersion version, CancellationToken cancellationToken);
    Task<List<OemMillingTool>> GetOemMillingToolsAsync(TaltetraVersion version);
    Task<List<OemMillingTool>> GetOemMillingToolsAsync(TaltetraVersion version, CancellationToken cancellationToken);
    Task<MaterialDatabase> GetMaterialDatabaseAsync(string version);
    Task<MaterialDatabase> GetMaterialDatabaseAsync(string version, CancellationToken cancellationToken);
    Task<List<Machine>> GetMachinesAsync(List<string> serialNumbers);
    Task<List<Machine>> GetMachinesAsync(List<string> serialNumbers, CancellationToken cancellationToken);
    string EncryptJobSegment(TaltetraVersion dentalCamVersion, byte[] segmentData);
    /// <summary>
    /// The port defaults to 30051 when the caller omits it.
    /// </summary>
    Start3ShapeServerResult Start3ShapeServer(int port = 30051);
    void Stop3ShapeServer();
}

/// <summary>Cloud environment; the number is the stored index (0 production, 1 test, 2 the compiled default).</summary>
public enum TaltetraCloudEnvironment
{
    Prod = 0,
    Test = 1,
    Dev = 2
}

public enum Start3ShapeServerResult
{
    /// <summary>
    /// Success is 0, so a result left at its default value reads as success.
    /// </summary>
    Success,
    SetFileNotFound,
    OutputPathNotConfigured,
    ServerExeNotFound,
    ServerFailedToStart,
    UnexpectedError
}
