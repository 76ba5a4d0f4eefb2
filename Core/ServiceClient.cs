/*
 * Wraps the platform service's HTTP API for the command line. Each sub-client method builds a
 * route from escaped ids and passes it, with an optional body, to ServiceRequest.SendAsync.
 * SendAsync adds the caller's tenant, API key and, for a user context, user id as headers, then
 * returns the status code with the raw body text. BlacksmithServiceClient only groups the
 * sub-clients by area, and the runlet and datasource areas split again into deployed-or-tenant
 * calls and catalog calls. None of these classes holds state beyond the one static HttpClient, and
 * parsed replies keep their data as a JsonElement until the extensions here read it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Models;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;

namespace Blacksmith.ServiceClient.Models.HttpJsonResponse
{
    /// <summary>The service's answer: {"message": "...", "data": ...}.</summary>
    public class ResponseMessage<T>
    {
        /// <summary>
        /// Null when the body has no "message"; ResponseMessageTool.Extract fills it in for the
        /// untyped reply.
        /// </summary>
        public string? Message { get; set; }
        /// <summary>
        /// With T as object, System.Text.Json reads any present, non-null "data" value as a
        /// JsonElement, which the extension methods below rely on.
        /// </summary>
        public T? Data { get; set; }
    }

    /// <summary>An answer whose data is read later, as a <see cref="JsonElement"/>.</summary>
    public class ResponseMessage : ResponseMessage<object>
    {
    }
}

namespace Blacksmith.ServiceClient.Models.Extensions
{
    public static class ResponseMessageExtensions
    {
        /// <summary>
        /// Converts data with the shared web options (camel-case names, case-insensitive matching).
        /// A missing or null data gives default(T), while a value of the wrong shape makes
        /// Deserialize throw.
        /// </summary>
        public static T? DeserializeDataProperty<T>(this ResponseMessage responseMessage) =>
            responseMessage.Data is JsonElement data ? data.Deserialize<T>(JsonSerializerTool.Options) : default;

        /// <summary>
        /// Never returns null: {"data": ["a","b"]} gives ["a","b"], and a missing or null data
        /// gives an empty array.
        /// </summary>
        public static string[] DataAsStringArray(this ResponseMessage responseMessage) =>
            responseMessage.DeserializeDataProperty<string[]>() ?? Array.Empty<string>();

        /// <summary>The service's message with the status, such as "Pipeline 'x' not found (404 NotFound)".</summary>
        public static string CreateResponseMessage<T>(this ResponseMessage<T> responseMessage, HttpStatusCode statusCode) =>
            $"{responseMessage.Message} ({(int)statusCode} {statusCode})";
    }
}

namespace Blacksmith.ServiceClient.Abstractions
{
    /// <summary>
    /// Groups the three areas of the service API; each property returns a sub-client whose methods
    /// map one-to-one onto service routes.
    /// </summary>
    public interface IBlacksmithServiceClient
    {
        PipelineServiceClient Pipeline { get; }
        RunletServiceClient Runlet { get; }
        DatasourceServiceClient Datasource { get; }
    }
}

namespace Blacksmith.ServiceClient
{
    /// <summary>
    /// HTTP client of the platform service at BLACKSMITH_SERVICE_URL (default http://localhost:5080).
    /// Every call returns the status code and the body.
    /// </summary>
    public class BlacksmithServiceClient : Abstractions.IBlacksmithServiceClient
    {
        /// <summary>
        /// Sub-clients are created with the instance and hold no state, so separate
        /// BlacksmithServiceClient instances still send through the same static HttpClient.
        /// </summary>
        public PipelineServiceClient Pipeline { get; } = new();
        public RunletServiceClient Runlet { get; } = new();
        public DatasourceServiceClient Datasource { get; } = new();
    }

    internal static class ServiceRequest
    {
        /// <summary>
        /// One HttpClient for the whole process, shared by every request; per-request headers and
        /// content go on each HttpRequestMessage instead.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        /// <summary>Sends the security context as headers; a string body is sent as it is.</summary>
        internal static async Task<(HttpStatusCode, string)> SendAsync(HttpMethod method, SecurityContext securityContext,
            string path, object? body = null)
        {
            // Read on every call, so a changed environment variable applies from the next request
            // on.
            var serviceUrl = Environment.GetEnvironmentVariable("BLACKSMITH_SERVICE_URL") ?? "http://localhost:5080";
            using var request = new HttpRequestMessage(method, $"{serviceUrl.TrimEnd('/')}/{path}");
            request.Headers.Add("X-Tenant-Id", securityContext.TenantId);
            request.Headers.Add("X-Api-Key", securityContext.ApiKey);
            // X-User-Id is sent only when the context is the SecurityContextUserId subtype; any
            // other context sends just the tenant and key headers.
            if (securityContext is SecurityContextUserId userContext) request.Headers.Add("X-User-Id", userContext.UserId);

            // A string is taken to be JSON text already and is sent unchanged as UTF-8
            // application/json. Any other object, a JsonObject included, is serialized with its
            // runtime type, so a derived type's extra properties are kept; the shared camel-case,
            // indented options apply. A null body sends no content.
            request.Content = body switch
            {
                null => null,
                string text => new StringContent(text, Encoding.UTF8, "application/json"),
                _ => JsonContent.Create(body, body.GetType(), options: JsonSerializerTool.Options)
            };

            // HttpClient does not throw for error statuses, so a 404 or 500 comes back as an
            // ordinary tuple for the caller to check; only transport failures throw. The body is
            // read before the response is disposed at the end of the method.
            using var response = await HttpClient.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Escapes an id into a single path segment, so "a/b" becomes "a%2Fb" and stays one segment
        /// instead of reaching another route.
        /// </summary>
        internal static string Id(string id) => Uri.EscapeDataString(id);
    }

    public class PipelineServiceClient
    {
        public Task<(HttpStatusCode, string)> GetPipelinesAsync(SecurityContext securityContext) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext, "pipelines");

        public Task<(HttpStatusCode, string)> CreatePipelineAsync(SecurityContext securityContext, PipelineInfoDto pipelineInfo) =>
            ServiceRequest.SendAsync(HttpMethod.Post, securityContext, "pipelines", pipelineInfo);

        public Task<(HttpStatusCode, string)> GetPipelineDetailAsync(SecurityContext securityContext, string pipelineId) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext, $"pipelines/{ServiceRequest.Id(pipelineId)}");

        /// <summary>
        /// Sends exactly the same GET as GetPipelineDetailAsync, so both calls return the same
        /// body.
        /// </summary>
        public Task<(HttpStatusCode, string)> GetPipelineBasicInfoAsync(SecurityContext securityContext, string pipelineId) =>
            GetPipelineDetailAsync(securityContext, pipelineId);

        public Task<(HttpStatusCode, string)> UpdatePipelineAsync(SecurityContext securityContext, string pipelineId, PipelineInfoDto pipelineInfo) =>
            ServiceRequest.SendAsync(HttpMethod.Put, securityContext, $"pipelines/{ServiceRequest.Id(pipelineId)}", pipelineInfo);

        public Task<(HttpStatusCode, string)> DeletePipelineAsync(SecurityContext securityContext, string pipelineId) =>
            ServiceRequest.SendAsync(HttpMethod.Delete, securityContext, $"pipelines/{ServiceRequest.Id(pipelineId)}");

        /// <summary>
        /// Start and stop are POSTs with no body to a sub-route of the escaped pipeline id.
        /// </summary>
        public Task<(HttpStatusCode, string)> StartPipelineAsync(SecurityContext securityContext, string pipelineId) =>
            ServiceRequest.SendAsync(HttpMethod.Post, securityContext, $"pipelines/{ServiceRequest.Id(pipelineId)}/start");

        public Task<(HttpStatusCode, string)> StopPipelineAsync(SecurityContext securityContext, string pipelineId) =>
            ServiceRequest.SendAsync(HttpMethod.Post, securityContext, $"pipelines/{ServiceRequest.Id(pipelineId)}/stop");
    }

    /// <summary>
    /// Runlet calls split into deployed runlets (Deployment) and the catalog of runlet kinds
    /// (Metadata).
    /// </summary>
    public class RunletServiceClient
    {
        public RunletDeploymentServiceClient Deployment { get; } = new();
        public RunletMetadataServiceClient Metadata { get; } = new();
    }

    public class RunletDeploymentServiceClient
    {
        /// <summary>Deploys the payload (runletName, pipelineId, displayName, parameters) as it is.</summary>
        public Task<(HttpStatusCode, string)> DeployRunletAsync(SecurityContext securityContext, string payload) =>
            ServiceRequest.SendAsync(HttpMethod.Post, securityContext, "runlets", payload);

        /// <summary>
        /// Looks a deployed runlet up by its id alone, with no pipeline in the path, unlike delete
        /// and state changes, which go through RunletPath.
        /// </summary>
        public Task<(HttpStatusCode, string)> GetRunletInfoAsync(SecurityContext securityContext, string runletId) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext, $"runlets/{ServiceRequest.Id(runletId)}");

        public Task<(HttpStatusCode, string)> DeleteSingleAsync(SecurityContext securityContext, string pipelineId, string runletId) =>
            ServiceRequest.SendAsync(HttpMethod.Delete, securityContext, RunletPath(pipelineId, runletId));

        /// <summary>Asks for a change of state: "start", "stop" or "restart".</summary>
        public Task<(HttpStatusCode, string)> ChangeStateAsync(SecurityContext securityContext, string pipelineId, string runletId, string action) =>
            ServiceRequest.SendAsync(HttpMethod.Post, securityContext, $"{RunletPath(pipelineId, runletId)}/{action}");

        /// <summary>
        /// Both ids are escaped, so ("p1", "r 2") gives "pipelines/p1/runlets/r%202".
        /// </summary>
        private static string RunletPath(string pipelineId, string runletId) =>
            $"pipelines/{ServiceRequest.Id(pipelineId)}/runlets/{ServiceRequest.Id(runletId)}";
    }

    public class RunletMetadataServiceClient
    {
        public Task<(HttpStatusCode, string)> GetRunletMetadataListAsync(SecurityContext securityContext) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext, "catalog/runlets");

        /// <summary>
        /// Catalog entries are addressed by runlet name, not by a deployed runlet's id.
        /// </summary>
        public Task<(HttpStatusCode, string)> GetRunletMetadataDetailAsync(SecurityContext securityContext, string runletName) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext, $"catalog/runlets/{ServiceRequest.Id(runletName)}");
    }

    /// <summary>
    /// Datasource calls split into the tenant's own datasources (Tenant) and the catalog of types
    /// and options (Metadata).
    /// </summary>
    public class DatasourceServiceClient
    {
        public DatasourceTenantServiceClient Tenant { get; } = new();
        public DatasourceMetadataServiceClient Metadata { get; } = new();
    }

    public class DatasourceTenantServiceClient
    {
        /// <summary>
        /// Type and option become two escaped segments, e.g. ("sql", "read") gives
        /// "datasources/sql/read"; the parameters object becomes the JSON body.
        /// </summary>
        public Task<(HttpStatusCode, string)> CreateDatasourceAsync(SecurityContext securityContext, string datasourceType,
            string datasourceOption, JsonObject parameters) =>
            ServiceRequest.SendAsync(HttpMethod.Post, securityContext,
                $"datasources/{ServiceRequest.Id(datasourceType)}/{ServiceRequest.Id(datasourceOption)}", parameters);

        public Task<(HttpStatusCode, string)> ListDatasourcesAsync(SecurityContext securityContext) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext, "datasources");

        public Task<(HttpStatusCode, string)> GetDatasourceDetailAsync(SecurityContext securityContext, string datasourceId) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext, $"datasources/{ServiceRequest.Id(datasourceId)}");

        /// <summary>
        /// The PUT sends only the given parameters; how they combine with the stored datasource is
        /// decided by the service.
        /// </summary>
        public Task<(HttpStatusCode, string)> UpdateDatasourceAsync(SecurityContext securityContext, string datasourceId, JsonObject parameters) =>
            ServiceRequest.SendAsync(HttpMethod.Put, securityContext, $"datasources/{ServiceRequest.Id(datasourceId)}", parameters);

        public Task<(HttpStatusCode, string)> DeleteDatasourceAsync(SecurityContext securityContext, string datasourceId) =>
            ServiceRequest.SendAsync(HttpMethod.Delete, securityContext, $"datasources/{ServiceRequest.Id(datasourceId)}");
    }

    public class DatasourceMetadataServiceClient
    {
        public Task<(HttpStatusCode, string)> GetDatasourceMetadataTypeListAsync(SecurityContext securityContext) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext, "catalog/datasources");

        /// <summary>
        /// Lists the options of one datasource type; GetDatasourceMetadataDetailAsync then reads a
        /// single option of that type.
        /// </summary>
        public Task<(HttpStatusCode, string)> GetDatasourceMetadataOptionsListAsync(SecurityContext securityContext, string datasourceType) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext, $"catalog/datasources/{ServiceRequest.Id(datasourceType)}");

        public Task<(HttpStatusCode, string)> GetDatasourceMetadataDetailAsync(SecurityContext securityContext, string datasourceType,
            string datasourceOption) =>
            ServiceRequest.SendAsync(HttpMethod.Get, securityContext,
                $"catalog/datasources/{ServiceRequest.Id(datasourceType)}/{ServiceRequest.Id(datasourceOption)}");
    }
}
