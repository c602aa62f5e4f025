/*
 * Fetches licensing and catalogue data (DentalCAM versions, machines, material database, OEMs with
 * their machine models and tools, milling tools) through an ObdaRa adapter and encrypts job
 * segments with it. The constructor picks the adapter's data folder and cloud environment once.
 * Each Get method sends a Downloading mediator message, runs the adapter call through
 * ExecuteWithRetryAsync, sends the matching Downloaded message and returns the result. Failures
 * show up as a logged message and a default result, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ObdaRa;
using ObdaRa.DTOs;
using VhfVersion = ObdaRa.DTOs.TaltetraVersion;
using VhfCloudEnvironment = ObdaRa.TaltetraCloudEnvironment;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;

namespace DentalCAM.ViewModels.Module
{
  using static ParameterAddresses;

  public class LicenseService : ILicenseService
  {
    private readonly IObdaRa _adapter;
    private readonly byte[] _encryptionKey;
  
    public LicenseService()
    {
      // The same key array goes to the factory on both constructor paths.
      _encryptionKey = new byte[] 
        { 
          0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
          0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
          0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
          0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 
        };
      
      var currentDirectoryPath = string.Empty;

      // With an existing user data folder, the environment index comes from the global settings;
      // otherwise the current working directory and Constants.CloudEnvironmentIndex are used.
      if (Directory.Exists(ApplicationInfo.UserDataPath))
      {
        currentDirectoryPath = ApplicationInfo.UserDataPath;
        _adapter = ObdaRaFactory.Create(
          currentDirectoryPath, 
          _encryptionKey,
          (VhfCloudEnvironment) GlobalV.
            S[HK.Set.CloudEnvironmentIndex].GetIntVal()
        );
        return;
      }
      
      currentDirectoryPath = Directory.GetCurrentDirectory();
      _adapter = ObdaRaFactory.Create(
        currentDirectoryPath,
        _encryptionKey,
        (VhfCloudEnvironment) Constants.CloudEnvironmentIndex
      );
    }
   
    public async Task<List<DentalCamVersion>> GetDentalCamVersionsAsync()
    {
      Minidiator.Send("LicenseService.OnDownloadingDentalCamVersion");
      var versions = await ExecuteWithRetryAsync(
          async () => await _adapter.GetDentalCamVersionsAsync()
        );
      // Sent even when the download failed, because ExecuteWithRetryAsync swallows the exception;
      // versions is then null.
      Minidiator.Send("LicenseService.OnDownloadedDentalCamVersion");       

      return versions;
    }
    public async Task<List<Machine>> GetMachinesAsync(List<string> serialNumbers)
    {
      Minidiator.Send("LicenseService.OnDownloadingMachines");
      var machines = await ExecuteWithRetryAsync(
          async () => await _adapter.GetMachinesAsync(serialNumbers)
        );
      Minidiator.Send("LicenseService.OnDownloadedMachines");       

      return machines;
    }
    public async Task<MaterialDatabase> GetMaterialDatabaseAsync(string version)
    {
      Minidiator.Send("LicenseService.OnDownloadingMaterialDatabase");
      var materialDatabase = await ExecuteWithRetryAsync(
          async () => await _adapter.GetMaterialDatabaseAsync(version)
        );
      Minidiator.Send("LicenseService.OnDownloadedMaterialDatabase");

      return materialDatabase;
    }
    public async Task<List<OemMachineModel>> GetOemMachineModelsAsync(VhfVersion version)
    {
      Minidiator.Send("LicenseService.OnDownloadingOemMachineModels");

      var oemMachineModels = await ExecuteWithRetryAsync(
          async () => await _adapter.GetOemMachineModelsAsync(version)
        );

      Minidiator.Send("LicenseService.OnDownloadedOemMachineModels");
      return oemMachineModels;
    }
    public async Task<List<Oem>> GetOemsAsync()
    {
      Minidiator.Send("LicenseService.OnDownloadingOems");
      var oems = await ExecuteWithRetryAsync(
          async () => await _adapter.GetOemsAsync()
        );
      Minidiator.Send("LicenseService.OnDownloadedOems");

      return oems;
    }
    public async Task<List<MillingTool>> GetMillingToolsAsync()
    {
      Minidiator.Send("LicenseService.OnDownloadingMillingTools");
      var millingTools = await ExecuteWithRetryAsync(
            async () => await _adapter.GetMillingToolsAsync()
          );
      Minidiator.Send("LicenseService.OnDownloadedMillingTools");

      return millingTools;
    }
    public async Task<List<OemMillingTool>> GetOemMillingToolsAsync(VhfVersion version)
    {
      Minidiator.Send("LicenseService.OnDownloadingOemMillingTools");
      var oemMillingTools = await ExecuteWithRetryAsync(
            async () => await _adapter.GetOemMillingToolsAsync(version)
          );
      Minidiator.Send("LicenseService.OnDownloadedOemMillingTools");

      return oemMillingTools;
    }
    /// <summary>
    /// Not wrapped in ExecuteWithRetryAsync, so adapter exceptions reach the caller and no mediator
    /// messages are sent.
    /// </summary>
    public string EncryptJobSegment(VhfVersion version, byte[] segmentData)
      => _adapter.EncryptJobSegment(version, segmentData);
    private async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation)
    {
       // With maxAttempts 1, the first failure is logged and the loop ends, so the delay below is
       // not reached.
       const int maxAttempts = 1;
       for (var attempt = 1; attempt <= maxAttempts; attempt++)
       {
         try
         {
           return await operation();
         }
         catch (Exception)
         {
           // After the loop default(T) is returned, which is null for the list results here.
           if (attempt == maxAttempts)
           {
             ExceptionHandler.LogMessage($"Operation failed after {maxAttempts} attempts");
             break;
           }

           // The wait doubles per attempt at 2^(attempt-1) seconds: 1 s after attempt 1, 2 s after
           // attempt 2, 4 s after attempt 3, when more attempts are allowed.
           var crtDelayDuration  = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
           ExceptionHandler.LogMessage(
             $"Operation failed on attempt {attempt}/{maxAttempts}. Retrying in {crtDelayDuration.TotalMilliseconds}ms"
           );
           await Task.Delay(crtDelayDuration);
         }
       }
       // Default value of type T
       // This might indicate an error or not found result.
       return default;
    }   
  }
}
