/*
 * Internal HTTP GET contract returning a typed RestResponse for a URI.
 */
namespace ObdaRa.Internal.Rest;

internal interface IRestClient
{
    Task<RestResponse<T>> GetAsync<T>(string requestUri, CancellationToken cancellationToken = default);
}
