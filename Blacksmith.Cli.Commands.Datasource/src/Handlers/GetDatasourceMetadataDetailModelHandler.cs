/*
 * Loads the metadata description for one datasource type and option and returns it to the caller
 * instead of printing it. The returned DatasourceMetadataDto is the same type
 * CreateDatasourceHandler takes for its parameter key check. The handler requires an active
 * profile, uses the active tenant's profile context for the request, and reports a non-OK status
 * through ThrowUnableToGetDataRequested.
 */
using System.Net;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.Extensions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using Blacksmith.Cli.Core.Supports.Tools;

namespace Blacksmith.Cli.Commands.Datasource.Handlers;

public class GetDatasourceMetadataDetailModelHandler: ICommandHandlerResult<DatasourceMetadataDto>
{
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _datasourceType;
    private readonly string _datasourceOption;

    public GetDatasourceMetadataDetailModelHandler(IServiceProvider serviceProvider, string datasourceType, string datasourceOption)
    {
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();

        _datasourceType = datasourceType;
        _datasourceOption = datasourceOption;
    }

    public async Task<DatasourceMetadataDto> ExecuteAsync()
    {
        var hasActiveProfile =  await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (hasActiveProfile == false)
        {
            BlacksmithCliException.ThrowNoActiveProfile();
        }

        var ctx = await _localStorageService.ReadTenantSecurityContextFile();
        var (_, tenantSecurityContext) = ctx.GetActive();
        
        var securityCtx = tenantSecurityContext.GetProfileContext();
        
        var (statusCode, responseString) = await _serviceClient
          .Datasource.Metadata.GetDatasourceMetadataDetailAsync(securityCtx, _datasourceType, _datasourceOption);

        // A non-200 status is handled here, before the response body is parsed.
        if (statusCode != HttpStatusCode.OK)
        {
            BlacksmithCliException.ThrowUnableToGetDataRequested(statusCode);
        }

        var result = JsonSerializerTool.Deserialize<ResponseMessage>(responseString);
        // The data property maps names to metadata objects; only the first entry is returned.
        var dictResult = result.DeserializeDataProperty<Dictionary<string, DatasourceMetadataDto>>();
        var metadata = dictResult.FirstOrDefault();

        // For an empty dictionary, the default pair's Value is null, so callers can receive null
        // despite the non-nullable return type.
        return metadata.Value;
    }
}
