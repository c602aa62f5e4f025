/*
 * Sends GET requests through the given HttpClient and wraps each reply in a RestResponse that
 * holds the raw message and a RestContent, which is typed data, an ErrorResult or None. Success
 * bodies are deserialized as T, and failing bodies are read as error results. Failing statuses
 * then become TaltetraCloudException codes, except 400 and 404, which go back to the caller. A
 * timeout the caller did not cancel becomes code -1.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using OneOf.Types;
using ObdaRa.Exceptions;

namespace ObdaRa.Internal.Rest
{
     internal class RestClient : IRestClient
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Camel-case names with case-insensitive matching, used for data bodies and error bodies
        /// alike.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public RestClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }
        public async Task<RestResponse<T>> GetAsync<T>(string requestUri, CancellationToken cancellationToken = default)
        {
            var response = await GetAwaited(requestUri, cancellationToken);

            var content = await PrepareContent<T>(response);

            if (response.IsSuccessStatusCode)
            {
                return new RestResponse<T>(response, content);
            }

            // The message is the parsed error text, or empty if there is none; 401 gives -2, 403
            // gives -3, 504 gives -1, and any other failure gives int.MinValue.
            var error = content.IsError ? content.Error.ErrorMessage : "";
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    throw new TaltetraCloudException(-2, error);
                case HttpStatusCode.Forbidden:
                    throw new TaltetraCloudException(-3, error);
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.NotFound:
                    return new RestResponse<T>(response, content);
                case HttpStatusCode.GatewayTimeout:
                    throw new TaltetraCloudException(-1, error);
                default:
                    throw new TaltetraCloudException(int.MinValue, error);
            }
        }

        private async Task<HttpResponseMessage> GetAwaited(string requestUri, CancellationToken cancellationToken)
        {
            try
            {
                return await _httpClient.GetAsync(requestUri, cancellationToken);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TaltetraCloudException(-1, "Request timed out.");
            }
        }

        private async Task<RestContent<T>> PrepareContent<T>(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // An empty body, invalid JSON or the literal null yields None instead of data.
                return
                    TryDeserialize<T>(content) is { } data
                        ? data
                        : new None();
            }

            // try to deserialize as error result
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            switch (mediaType)
            {
                case "text/plain":
                    return new ErrorResult(int.MinValue, content);
                case "application/json":
                    if (TryDeserialize<ErrorResult>(content) is { } error)
                    {
                        return error;
                    }

                    break;
                default:
                    return new None();
            }

            // Fallback
            if (TryDeserialize<string>(content) is { } str)
            {
                return new ErrorResult(int.MinValue, str);
            }

            if (content.Length > 0)
            {
                return new ErrorResult(int.MinValue, content);
            }

            return new None();
        }

        private T? TryDeserialize<T>(string content)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(content, _jsonSerializerOptions);
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }
}
