/*
 * Adds logging proxies to Microsoft dependency injection registrations. Each method registers a
 * factory for the service type. That factory builds or resolves the real instance, takes the
 * registered Serilog ILogger or else the global Log.Logger, and returns the proxy from
 * LoggingProxyFactory, so resolving the interface yields the proxy.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ObdaRa.Logging;

/// <summary>
/// Extension methods for IServiceCollection to add logging proxies
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers a service with automatic logging
    /// </summary>
    public static IServiceCollection AddWithLogging<TInterface, TImplementation>(
        this IServiceCollection services,
        ServiceLifetime lifetime = ServiceLifetime.Transient)
        where TInterface : class
        where TImplementation : class, TInterface
    {
        // The implementation is also registered under its own type so the factory below can
        // resolve it with its dependencies; resolving that type directly gives the instance
        // without a proxy.
        services.Add(new ServiceDescriptor(
            typeof(TImplementation),
            typeof(TImplementation),
            lifetime));

        // Both registrations share one lifetime; with Singleton, the proxy and the inner instance
        // are each created once.
        services.Add(new ServiceDescriptor(
            typeof(TInterface),
            provider =>
            {
                var implementation = provider.GetRequiredService<TImplementation>();
                var logger = provider.GetService<ILogger>() ?? Log.Logger;
                return LoggingProxyFactory.CreateProxy<TInterface, TImplementation>(implementation, logger);
            },
            lifetime));

        return services;
    }

    /// <summary>
    /// Registers a service factory with logging
    /// </summary>
    public static IServiceCollection AddWithLogging<TInterface>(
        this IServiceCollection services,
        Func<IServiceProvider, TInterface> factory,
        ServiceLifetime lifetime = ServiceLifetime.Transient)
        where TInterface : class
    {
        services.Add(new ServiceDescriptor(
            typeof(TInterface),
            provider =>
            {
                // The caller's factory runs again on each resolve under Transient lifetime, and
                // its result is proxied as TInterface.
                var instance = factory(provider);
                var logger = provider.GetService<ILogger>() ?? Log.Logger;
                return LoggingProxyFactory.CreateProxy(instance, logger);
            },
            lifetime));

        return services;
    }

    /// <summary>
    /// Decorates all existing registrations with logging
    /// </summary>
    public static IServiceCollection DecorateWithLogging<TInterface>(
        this IServiceCollection services)
        where TInterface : class
    {
        ServiceDescriptor existingDescriptor = null;
        // Scans from the end and stops at the first match, so only the most recent registration
        // for TInterface is replaced and earlier ones stay as they are.
        for (int i = services.Count - 1; i >= 0; i--)
        {
            if (services[i].ServiceType == typeof(TInterface))
            {
                existingDescriptor = services[i];
                services.RemoveAt(i);
                break;
            }
        }

        // Must be called after the service is registered; if none is found, this throws.
        if (existingDescriptor == null)
            throw new InvalidOperationException($"Service {typeof(TInterface).Name} is not registered");

        services.Add(new ServiceDescriptor(
            typeof(TInterface),
            provider =>
            {
                TInterface implementation;

                // Rebuilds the inner instance the way the original descriptor would. Factory
                // registrations such as the typed client from AddHttpClient take this branch, type
                // registrations are built with ActivatorUtilities, and instance registrations
                // reuse the given object.
                if (existingDescriptor.ImplementationFactory != null)
                {
                    implementation = (TInterface)existingDescriptor.ImplementationFactory(provider);
                }
                else if (existingDescriptor.ImplementationType != null)
                {
                    implementation = (TInterface)ActivatorUtilities.CreateInstance(
                        provider,
                        existingDescriptor.ImplementationType);
                }
                else
                {
                    implementation = (TInterface)existingDescriptor.ImplementationInstance;
                }

                var logger = provider.GetService<ILogger>() ?? Log.Logger;
                return LoggingProxyFactory.CreateProxy<TInterface>(implementation, logger);
            },
            existingDescriptor.Lifetime));

        return services;
    }
}
