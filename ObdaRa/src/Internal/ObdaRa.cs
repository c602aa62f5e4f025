/*
 * Forms the library's public entry object. It pulls the machine configuration service and the job
 * encryptor out of a service provider it owns, and forwards each query or encryption call to them
 * unchanged. Each query comes as a pair of overloads, and the one without a token passes
 * CancellationToken.None. It also runs one external server process through a single
 * ThreeShapeServerProcess instance, which is started after reading an output path from a settings
 * file. Disposal stops that process, disposes the provider and flushes the global Serilog logger,
 * so the object should be disposed once, after its last call.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using ObdaRa.DTOs;
using ObdaRa.Internal.Api;
using ObdaRa.Internal.Encryption;

namespace ObdaRa.Internal;

internal class ObdaRa : IObdaRa, IDisposable
{
    /// <summary>
    /// Owned by this object: Dispose disposes it, which also disposes the disposable services it
    /// created.
    /// </summary>
    private readonly ServiceProvider _services;
    private readonly IMachineConfigurationService _machineConfigurationService;
    private readonly IJobEncryption _jobEncryption;
    /// <summary>
    /// Tracks the server process this object started; Start replaces it and Stop clears it.
    /// </summary>
    private readonly ThreeShapeServerProcess _serverProcess = new();

    public ObdaRa(ServiceProvider serviceProvider)
    {
        _services = serviceProvider;
        // Both services are resolved once here and kept for this object's whole lifetime, whatever
        // lifetime they were registered with.
        _machineConfigurationService = _services.GetRequiredService<IMachineConfigurationService>();
        _jobEncryption = _services.GetRequiredService<IJobEncryption>();
    }

    public Task<List<DentalCamVersion>> GetDentalCamVersionsAsync()
    {
        return GetDentalCamVersionsAsync(CancellationToken.None);
    }

    public async Task<List<DentalCamVersion>> GetDentalCamVersionsAsync(CancellationToken cancellationToken)
    {
        return await _machineConfigurationService.GetVersionsAsync(cancellationToken);
    }

    public Task<List<Oem>> GetOemsAsync()
    {
        return GetOemsAsync(CancellationToken.None);
    }

    public async Task<List<Oem>> GetOemsAsync(CancellationToken cancellationToken)
    {
        return await _machineConfigurationService.GetOemsAsync(cancellationToken);
    }

    public async Task<List<MillingTool>> GetMillingToolsAsync()
    {
        return await GetMillingToolsAsync(CancellationToken.None);
    }
    
    public async Task<List<MillingTool>> GetMillingToolsAsync(CancellationToken cancellationToken)
    {
        return await _machineConfigurationService.GetMillingTools(cancellationToken);
    }

    public Task<List<OemMachineModel>> GetOemMachineModelsAsync(TaltetraVersion version)
    {
        return GetOemMachineModelsAsync(version, CancellationToken.None);
    }

    public async Task<List<OemMachineModel>> GetOemMachineModelsAsync(TaltetraVersion version,
        CancellationToken cancellationToken)
    {
        return await _machineConfigurationService.GetOemMachineModelsAsync(version, cancellationToken);
    }

    public Task<List<OemMillingTool>> GetOemMillingToolsAsync(TaltetraVersion version)
    {
        return GetOemMillingToolsAsync(version, CancellationToken.None);
    }

    public async Task<List<OemMillingTool>> GetOemMillingToolsAsync(TaltetraVersion version,
        CancellationToken cancellationToken)
    {
        return await _machineConfigurationService.GetOemMillingToolsAsync(version, cancellationToken);
    }

    public Task<MaterialDatabase> GetMaterialDatabaseAsync(string version)
    {
        return GetMaterialDatabaseAsync(version, CancellationToken.None);
    }

    public async Task<MaterialDatabase> GetMaterialDatabaseAsync(string version, CancellationToken cancellationToken)
    {
        return await _machineConfigurationService.GetMaterialDatabaseAsync(version, cancellationToken);
    }
    
    public Task<List<Machine>> GetMachinesAsync(List<string> serialNumbers)
    {
        return GetMachinesAsync(serialNumbers, CancellationToken.None);
    }

    public async Task<List<Machine>> GetMachinesAsync(List<string> serialNumbers, CancellationToken cancellationToken)
    {
        return await _machineConfigurationService.GetMachinesAsync(serialNumbers, cancellationToken);
    }

    // Jobs
    public string EncryptJobSegment(TaltetraVersion dentalCamVersion, byte[] segmentData)
    {
        return _jobEncryption.EncryptJobSegment(dentalCamVersion, segmentData);
    }

    // 3Shape utils

    public Start3ShapeServerResult Start3ShapeServer(int port = 30051)
    {
        // Each failure maps to its own result value, and any exception from these steps is logged
        // and returned as UnexpectedError instead of reaching the caller.
        try
        {
            var (fileExists, outputPath) = SetPdtReader.ReadOutputPath();
            if (!fileExists)
            {
                return Start3ShapeServerResult.SetFileNotFound;
            }

            // A settings file that exists but has no usable P107 value gives a null path, which is
            // reported separately from a missing file.
            if (outputPath == null)
            {
                return Start3ShapeServerResult.OutputPathNotConfigured;
            }

            var serverExe = ThreeShapeServerProcess.FindServerExe();
            if (serverExe == null)
            {
                return Start3ShapeServerResult.ServerExeNotFound;
            }

            // Start first kills every running server process with the same name, so a second call
            // restarts the server rather than adding another one.
            var serverStarted = _serverProcess.Start(serverExe, outputPath, port);
            return serverStarted ? Start3ShapeServerResult.Success : Start3ShapeServerResult.ServerFailedToStart;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error in Start3ShapeServer");
            return Start3ShapeServerResult.UnexpectedError;
        }
    }

    public void Stop3ShapeServer()
    {
        // Errors are logged and swallowed here, so Dispose can still go on to dispose the provider
        // and flush the log.
        try
        {
            _serverProcess.Stop();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error in Stop3ShapeServer");
        }
    }

    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Order matters: the server is stopped while logging still works, and the logger is
            // flushed last so that messages from the earlier steps get written.
            Stop3ShapeServer();
            _services.Dispose();
            Log.CloseAndFlush();
        }
    }

   
    // Proper full dispose for use with using or app lifetime
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~ObdaRa()
    {
        // With disposing false nothing runs, so the finalizer leaves the process, the provider and
        // the logger untouched.
        Dispose(false);
    }
}
