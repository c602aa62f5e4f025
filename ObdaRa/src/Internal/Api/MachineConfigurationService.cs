/*
 * Reads machine-configuration data from the v4 camClientApi paths through the injected REST
 * client. BaseUrl is relative, so the HttpClient's base address supplies the host. The REST client
 * already throws for 401, 403, 504 and any other failure, and it returns only success, 400 and 404
 * responses. EnsureContent then turns a 404 into code -5 and any response without data into -4.
 * GetMachinesAsync validates its input and maps 400 errors itself before EnsureContent runs.
 */
using ObdaRa.DTOs;
using ObdaRa.Exceptions;
using ObdaRa.Internal.Rest;
using System.Net;

namespace ObdaRa.Internal.Api {
    internal class MachineConfigurationService : IMachineConfigurationService {
        private readonly IRestClient _restClient;
        private const string BaseUrl = "/machine-configuration-service/camClientApi/v4";

        public MachineConfigurationService(IRestClient restClient) {
            _restClient = restClient;
        }

        public async Task<List<DentalCamVersion>> GetVersionsAsync(CancellationToken cancellationToken = default) {
            return EnsureContent(await _restClient.GetAsync<List<DentalCamVersion>>($"{BaseUrl}/versions", cancellationToken), "No versions found.");
        }

        public async Task<List<Oem>> GetOemsAsync(CancellationToken cancellationToken = default) {
            return EnsureContent(await _restClient.GetAsync<List<Oem>>($"{BaseUrl}/oems", cancellationToken), "No OEMs found.");
        }

        public async Task<List<MillingTool>> GetMillingTools(CancellationToken cancellationToken = default) {
            return EnsureContent(await _restClient.GetAsync<List<MillingTool>>($"{BaseUrl}/millingTools", cancellationToken), "No milling tools found.");
        }

        /// <summary>
        /// The version string is inserted unchanged; the methods below take a TaltetraVersion,
        /// whose ToString turns 2.1.0 into the path .../versions/2.1.0/oemMillingTools.
        /// </summary>
        public async Task<MaterialDatabase> GetMaterialDatabaseAsync(string version, CancellationToken cancellationToken = default) {
            return EnsureContent(await _restClient.GetAsync<MaterialDatabase>($"{BaseUrl}/versions/{version}/materials", cancellationToken), "No material database found.");
        }

        public async Task<List<OemMillingTool>> GetOemMillingToolsAsync(TaltetraVersion version, CancellationToken cancellationToken = default) {
            return EnsureContent(await _restClient.GetAsync<List<OemMillingTool>>($"{BaseUrl}/versions/{version}/oemMillingTools", cancellationToken), "No OEM milling tools found.");
        }

        public async Task<List<OemMachineModel>> GetOemMachineModelsAsync(TaltetraVersion version, CancellationToken cancellationToken = default) {
            return EnsureContent(await _restClient.GetAsync<List<OemMachineModel>>($"{BaseUrl}/versions/{version}/oemMachineModels", cancellationToken), "No OEM machine models found.");
        }
        
        /// <summary>
        /// A null or empty list fails with code -6 before any request is sent. The serials A1 and
        /// B2 give the query serialNumbers=A1&amp;serialNumbers=B2, repeating one parameter per
        /// serial.
        /// </summary>
        public async Task<List<Machine>> GetMachinesAsync(List<string> serialNumbers, CancellationToken cancellationToken = default) {
            if (serialNumbers == null || serialNumbers.Count == 0) {
                throw new TaltetraCloudException(-6, "Serial numbers cannot be empty.");
            }

            string query = string.Join("&", serialNumbers.Select(sn => $"serialNumbers={sn}"));
            var response = await _restClient.GetAsync<List<Machine>>($"{BaseUrl}/machines?{query}", cancellationToken);
            
            // A 400 is handled here because EnsureContent would report it as -4. Server error 6000
            // maps to -5, 8002 to -7 and any other code to -6; a 400 without a parsed error body
            // gives -6 with a generic message.
            if (response.HttpResponse.StatusCode == HttpStatusCode.BadRequest) {
                int errorCode;
                string errorMessage;
                if (response.Content.IsError) {
                    errorCode = response.Content.Error.Error switch {
                        6000 => -5,
                        8002 => -7,
                        _ => -6
                    };
                    errorMessage = response.Content.Error.ErrorMessage;
                }else {
                    errorCode = -6;
                    errorMessage = "Invalid parameters provided.";
                }
                throw new TaltetraCloudException(errorCode, errorMessage);
            }
            
            return EnsureContent(response, "No machines found.");
        }

        /// <summary>
        /// The 404 check runs first and throws -5, using the server's message when an error body
        /// was parsed. Any other response whose content is an error or None throws -4 with the
        /// caller's message.
        /// </summary>
        private static T EnsureContent<T>(RestResponse<T> response, string errorMessage) {
            if (response.HttpResponse.StatusCode == HttpStatusCode.NotFound) {
                var message = response.Content.IsError
                    ? response.Content.Error.ErrorMessage
                    : "Resource not found.";
                throw new TaltetraCloudException(-5, message);
            }
            
            if (!response.Content.IsData) {
                throw new TaltetraCloudException(-4, errorMessage);
            }

            return response.Content.Data;
        }
    }
}
