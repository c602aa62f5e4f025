/*
 * Registers the library's infrastructure on a service collection. It sets up a global Serilog
 * logger writing to a daily rolling file and to the console, a typed HTTP client for the cloud API
 * wrapped in a logging proxy, and the job encryptor built from a fixed-length key. Each method
 * validates its input and throws before registering anything, and returns the same collection so
 * that calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using ObdaRa.DTOs;
using ObdaRa.Internal.Encryption;
using ObdaRa.Internal.Rest;
using ObdaRa.Logging;

namespace ObdaRa.Internal;

internal static class ServiceExtensions
{
    public static IServiceCollection AddLogger(this IServiceCollection services, string logFolderPath)
    {
        // Null and empty both raise ArgumentNullException; the folder must already exist, because
        // it is never created here.
        if (string.IsNullOrEmpty(logFolderPath))
        {
            throw new ArgumentNullException(nameof(logFolderPath), "Log folder path cannot be null or empty.");
        }

        if (!Directory.Exists(logFolderPath))
        {
            throw new DirectoryNotFoundException($"Log folder path '{logFolderPath}' does not exist.");
        }

        // Sets the static Log.Logger instead of registering a service, so it affects every Serilog
        // call in the process. Serilog inserts the period into the file name before the extension,
        // starts a further numbered file once one passes 50 MB, and keeps the 14 most recent
        // files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.File(
                path: Path.Combine(logFolderPath, "TaltetraCloudAdatper-.log"),
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                fileSizeLimitBytes: 50 * 1024 * 1024, // 50MB
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Console(
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        return services;
    }

    public static IServiceCollection AddRestClient(this IServiceCollection services, TaltetraCloudEnvironment env)
    {
        services.AddHttpClient<IRestClient, RestClient>(client =>
        {
            // DENTALCAM_CLOUD_URL (e.g. http://127.0.0.1:5080, the local stand-in) replaces the environment's host
            var cloudUrl = Environment.GetEnvironmentVariable("DENTALCAM_CLOUD_URL");
            // The configure delegate runs whenever the factory creates a client, so the variable
            // is read at that point, not at registration; an unknown enum value throws.
            client.BaseAddress = !string.IsNullOrEmpty(cloudUrl) ? new Uri(cloudUrl) : env switch
            {
                TaltetraCloudEnvironment.Dev => new Uri("https://api.development.taltetra.example"),
                TaltetraCloudEnvironment.Test => new Uri("https://api.test.taltetra.example"),
                TaltetraCloudEnvironment.Prod => new Uri("https://api.taltetra.example"),
                _ => throw new ArgumentOutOfRangeException(nameof(env), env, null) // should never happen
            };
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("ClientApiKey", "YOUR_CLIENT_API_KEY");
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        // Must come after AddHttpClient, because it replaces that registration and throws if none
        // exists.
        services.DecorateWithLogging<IRestClient>();
        return services;
    }

    public static IServiceCollection AddJobEncryption(this IServiceCollection services, byte[] key)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));
        
        // 32 bytes is 256 bits; a key of any other length is rejected before anything is
        // registered.
        if (key.Length != 32)
            throw new ArgumentException("Key must be a 32-byte array.", nameof(key));

        // The lambda captures the key array. Each resolve therefore builds a new transient
        // JobEncryption from that same array, behind a logging proxy.
        services.AddWithLogging<IJobEncryption>(_ => new JobEncryption(key));
        return services;
    }
}
