/*
 * Datasource steps that several commands share, each run under the active profile's context.
 * DatasourceCommonHandler resolves the service client and local storage and builds the request
 * context. Its subclasses differ in how they treat the status: the id validator turns it into a
 * flag, while the two readers throw on anything other than 200 and return the first entry of the
 * data. DatasourceParametersValidator checks user parameters against metadata such as
 * GetDatasourceMetadataHandler returns.
 */
using System.Net;
using System.Text.Json.Nodes;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.Extensions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;

namespace Blacksmith.Cli.Common.Handlers
{
    /// <summary>The steps that datasource commands share, each under the active profile.</summary>
    public abstract class DatasourceCommonHandler
    {
        /// <summary>
        /// Protected so that subclasses call the service directly; the storage stays private and is
        /// reached only through GetProfileContextAsync.
        /// </summary>
        protected readonly IBlacksmithServiceClient ServiceClient;
        private readonly ILocalStorageService _localStorageService;

        protected DatasourceCommonHandler(IServiceProvider serviceProvider)
        {
            ServiceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        }

        /// <summary>
        /// Throws when no profile is active; otherwise returns the active profile's tenant id, API
        /// key and user id as the request context.
        /// </summary>
        protected async Task<SecurityContextUserId> GetProfileContextAsync()
        {
            if (!await ProfileValidator.HasActiveProfileAsync(_localStorageService))
            {
                BlacksmithCliException.ThrowNoActiveProfile();
            }

            var (_, profile) = (await _localStorageService.ReadTenantSecurityContextFile()).GetActive();
            return profile.GetProfileContext();
        }
    }

    /// <summary>Tells whether the id names a datasource of the tenant, with the service's answer.</summary>
    public class DatasourceIdValidatorHandler : DatasourceCommonHandler
    {
        public DatasourceIdValidatorHandler(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        public async Task<(bool isValid, ResponseMessage message)> ExecuteAsync(string datasourceId)
        {
            var (statusCode, response) = await ServiceClient.Datasource.Tenant.GetDatasourceDetailAsync(await GetProfileContextAsync(), datasourceId);
            // Does not throw: any status other than 200 gives false, and the extracted message is
            // returned in either case for the caller to show.
            return (statusCode == HttpStatusCode.OK, ResponseMessageTool.Extract(statusCode, response));
        }
    }

    /// <summary>The tenant's datasource, keyed by its id.</summary>
    public class GetTenantDatasourceHandler : DatasourceCommonHandler
    {
        public GetTenantDatasourceHandler(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        public async Task<KeyValuePair<string, JsonObject>> ExecuteAsync(string datasourceId)
        {
            var (statusCode, response) = await ServiceClient.Datasource.Tenant.GetDatasourceDetailAsync(await GetProfileContextAsync(), datasourceId);
            HttpResponseValidator.ValidateForStatusOK200(statusCode, response);
            // The data is keyed by datasource id, so the first entry gives both the id and the
            // body; an empty data object makes First throw.
            return response.Deserialize<ResponseMessage>().DeserializeDataProperty<Dictionary<string, JsonObject>>()!.First();
        }
    }

    /// <summary>The catalog option of a datasource type.</summary>
    public class GetDatasourceMetadataHandler : DatasourceCommonHandler
    {
        public GetDatasourceMetadataHandler(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        public async Task<DatasourceMetadataDto> ExecuteAsync(string datasourceType, string datasourceOption)
        {
            var (statusCode, response) = await ServiceClient.Datasource.Metadata
                .GetDatasourceMetadataDetailAsync(await GetProfileContextAsync(), datasourceType, datasourceOption);
            HttpResponseValidator.ValidateForStatusOK200(statusCode, response);
            // Only the value is returned; the key is dropped.
            return response.Deserialize<ResponseMessage>().DeserializeDataProperty<Dictionary<string, DatasourceMetadataDto>>()!.First().Value;
        }
    }
}

namespace Blacksmith.Cli.Common.Handlers.Validators
{
    public static class DatasourceParametersValidator
    {
        /// <summary>Every key must be one of the option's parameters; each other key is one error.</summary>
        public static bool TryValidate(DatasourceMetadataDto datasourceMetadata, Dictionary<string, object> parameters,
            out List<string> validationErrors)
        {
            // Keys are matched with the Parameters dictionary's own comparer. Missing parameters
            // aren't reported, and empty input is valid. For example, metadata {host, port} and
            // input {host, prt} give one error, "'prt' is not a parameter of this datasource", and
            // false.
            validationErrors = parameters.Keys
                .Where(key => !datasourceMetadata.Parameters.ContainsKey(key))
                .Select(key => $"'{key}' is not a parameter of this datasource")
                .ToList();
            return validationErrors.Count == 0;
        }
    }
}
