using Serilog;

namespace ObdaRa.Logging;

/// <summary>
/// Marks a method or class where logging should be skipped
/// </summary>
[AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface,
    AllowMultiple = false)]
public class SkipLoggingAttribute : Attribute
{
}
