/*
 * Wraps a target in a Castle proxy whose only interceptor is a LoggingInterceptor. A null target
 * throws ArgumentNullException, and a null logger makes the interceptor use the global one.
 */
using Castle.DynamicProxy;
using Serilog;

namespace ObdaRa.Logging;

/// <summary>
/// Factory class that creates dynamic proxies with logging
/// </summary>
public static class LoggingProxyFactory
{
    /// <summary>
    /// One generator is shared so that Castle can reuse the proxy types it has already generated.
    /// </summary>
    private static readonly ProxyGenerator ProxyGenerator = new ProxyGenerator();

    /// <summary>
    /// Creates a class logging proxy
    /// </summary>
    public static T CreateProxy<T>(T target, ILogger logger = null) where T : class
    {
        if (target == null)
            throw new ArgumentNullException(nameof(target));

        var interceptor = new LoggingInterceptor(logger);

        // Interface types get an interface proxy; for class types Castle can intercept only
        // virtual members.
        if (typeof(T).IsInterface)
        {
            return ProxyGenerator.CreateInterfaceProxyWithTarget(target, interceptor);
        }

        return ProxyGenerator.CreateClassProxyWithTarget(target, interceptor);
    }

    /// <summary>
    /// Creates an interface logging proxy
    /// </summary>
    public static TInterface CreateProxy<TInterface, TImplementation>(TImplementation target, ILogger logger = null)
        where TInterface : class
        where TImplementation : class, TInterface
    {
        if (target == null)
            throw new ArgumentNullException(nameof(target));

        var interceptor = new LoggingInterceptor(logger);
        return ProxyGenerator.CreateInterfaceProxyWithTarget<TInterface>(target, interceptor);
    }
}
