/*
 * Exception that carries an integer Error code beside its message; the REST code uses negative
 * codes, for example -1 for timeouts and -2 for 401 responses.
 */
using ObdaRa.DTOs;

namespace ObdaRa.Exceptions
{
    // ReSharper disable once UnusedType.Global
    public class TaltetraCloudException : ApplicationException
    {
        public int Error { get; }

        public TaltetraCloudException(int error, string message) : base(message)
        {
            Error = error;
        }

        public TaltetraCloudException(int error, string message, Exception innerException) : base(message, innerException)
        {
            Error = error;
        }
    }
}
