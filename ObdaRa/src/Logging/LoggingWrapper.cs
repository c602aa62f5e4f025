namespace ObdaRa.Logging;

/// <summary>
/// Static class to wrap instances with logging
/// </summary>
public static class LoggingWrapper
{
    /// <summary>
    /// Wraps an instance with logging
    /// </summary>
    public static T Wrap<T>(T instance) where T : class
    {
        // No logger is passed, so the interceptor is constructed with null.
        return LoggingProxyFactory.CreateProxy(instance);
    }
}
