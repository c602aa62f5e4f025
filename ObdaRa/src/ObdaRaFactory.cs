/*
 * Registers the logger first, so the log folder is checked and Log.Logger is set before anything
 * else. The built provider goes to a new ObdaRa that owns it, and that object is returned inside a
 * logging proxy.
 */
using Microsoft.Extensions.DependencyInjection;
using ObdaRa.DTOs;
using ObdaRa.Internal;
using ObdaRa.Internal.Api;
using ObdaRa.Logging;

namespace ObdaRa;

public static class ObdaRaFactory
{
    public static IObdaRa Create(string logFolderPath, byte[] encryptionKey, TaltetraCloudEnvironment env)
    {
        var services = new ServiceCollection();
        services.AddLogger(logFolderPath);
        services.AddRestClient(env);
        services.AddJobEncryption(encryptionKey);
        services.AddWithLogging<IMachineConfigurationService, MachineConfigurationService>();

        return LoggingWrapper.Wrap<IObdaRa>(new Internal.ObdaRa(services.BuildServiceProvider()));
    }
}
