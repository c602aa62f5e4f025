/*
 * Immutable pair of a numeric error code and its message, both set at construction.
 */
namespace ObdaRa.Internal.Rest;

internal class ErrorResult
{
    public ErrorResult(int error, string errorMessage)
    {
        Error = error;
        ErrorMessage = errorMessage;
    }

    public int Error { get; }
    public string ErrorMessage { get; }
}
