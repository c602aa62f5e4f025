using System.Net.Http;

namespace ObdaRa.Internal.Rest
{
    // Simple wrapper to encapsulate the actual http response and to also forward the content
    internal class RestResponse<T> : IDisposable
    {
        /// <summary>
        /// Owns the HttpResponseMessage, so disposing this wrapper also disposes the response.
        /// </summary>
        public RestResponse(HttpResponseMessage httpResponse, RestContent<T> content)
        {
            HttpResponse = httpResponse;
            Content = content;
        }

        public HttpResponseMessage HttpResponse { get; }
        public RestContent<T> Content { get; }

        /// <summary>
        /// When disposing is false, the call comes from the finalizer, so HttpResponse is left
        /// alone because it may already be finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                HttpResponse.Dispose();
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            // After an explicit Dispose, the finalizer no longer needs to run.
            GC.SuppressFinalize(this);
        }

        
        // ReSharper disable once UnusedMember.Global
        ~RestResponse()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }
    }
}
