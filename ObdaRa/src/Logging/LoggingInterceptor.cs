/*
 * Castle DynamicProxy interceptor that logs, for each intercepted call, the entry, the exit with
 * elapsed milliseconds, and any exception. It uses a logger tagged with the target type as source
 * context. Synchronous calls are timed around Proceed, while for methods returning a Task the exit
 * or fault is logged from a continuation once the task completes. A SkipLogging attribute on the
 * method or on the target type bypasses all of this.
 */
using System.Diagnostics;
using System.Reflection;
using Castle.DynamicProxy;
using Serilog;

namespace ObdaRa.Logging;

/// <summary>
/// Interceptor that adds logging to all methods of a class
/// </summary>
public class LoggingInterceptor(ILogger logger = null!) : IInterceptor
{
    /// <summary>
    /// Falls back to the global logger as it is when the interceptor is built, so a logger assigned
    /// to Log.Logger later is not picked up.
    /// </summary>
    private readonly ILogger _logger = logger ?? Log.Logger;

    public void Intercept(IInvocation invocation)
    {
        var method = invocation.Method;
        // TargetType is the concrete target's type for proxies that have a target; the declaring
        // type covers proxies without one.
        var type = invocation.TargetType ?? method.DeclaringType;
        var typeLogger = _logger.ForContext(type!);

        if (method.GetCustomAttribute<SkipLoggingAttribute>() != null ||
            type?.GetCustomAttribute<SkipLoggingAttribute>() != null)
        {
            invocation.Proceed();
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        var methodName = $"{type?.Name}.{method.Name}";

        try
        {
            typeLogger.Information("ENTERING {MethodName}", methodName);

            // For Task-returning methods Proceed returns once the task exists, so only synchronous
            // throws reach the catch below; later faults are logged by the continuations.
            invocation.Proceed();

            if (IsAsyncMethod(method))
            {
                HandleAsyncMethod(invocation, typeLogger, methodName, stopwatch);
            }
            else
            {
                stopwatch.Stop();
                typeLogger.Information("EXITING {MethodName} [{Duration}ms]", methodName, stopwatch.ElapsedMilliseconds);
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            typeLogger.Error(ex, "EXCEPTION in {MethodName} after {Duration}ms", methodName, stopwatch.ElapsedMilliseconds);
            throw;
        }
    }

    private void HandleAsyncMethod(IInvocation invocation, ILogger logger, string methodName, Stopwatch stopwatch)
    {
        var returnValue = invocation.ReturnValue;

        if (returnValue is Task task)
        {
            var returnType = invocation.Method.ReturnType;

            // For Task<T> the original task stays as the return value, keeping its result type,
            // and the continuation only logs alongside it.
            if (returnType.IsGenericType &&
                returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                task.ContinueWith(t =>
                {
                    stopwatch.Stop();

                    if (t.IsFaulted)
                        logger.Error(t.Exception?.GetBaseException(), "ASYNC EXCEPTION in {MethodName} after {Duration}ms", methodName, stopwatch.ElapsedMilliseconds);
                    else
                        logger.Information("EXITING {MethodName} [{Duration}ms]", methodName, stopwatch.ElapsedMilliseconds);
                }, TaskContinuationOptions.ExecuteSynchronously);

                return;
            }

            // For plain Task the caller gets the continuation instead. It returns t and is
            // unwrapped, so the returned task completes only after logging and carries t's
            // outcome.
            invocation.ReturnValue = task.ContinueWith(t =>
            {
                stopwatch.Stop();

                if (t.IsFaulted)
                    logger.Error(t.Exception?.GetBaseException(), "ASYNC EXCEPTION in {MethodName} after {Duration}ms", methodName, stopwatch.ElapsedMilliseconds);
                else
                    logger.Information("EXITING {MethodName} [{Duration}ms]", methodName, stopwatch.ElapsedMilliseconds);

                return t;
            }, TaskContinuationOptions.ExecuteSynchronously).Unwrap();
        }
    }

    private static bool IsAsyncMethod(MethodInfo method)
    {
        var returnType = method.ReturnType;
        // Any method returning a Task counts, whether or not it is declared async; ValueTask does
        // not.
        return typeof(Task).IsAssignableFrom(returnType);
    }
}
