/*
 * Shows the metadata for one datasource type and option, given as a single "type:option" argument.
 * It checks for an active profile, then splits and validates the argument. It requests the
 * metadata with the active tenant's profile context and stops on any non-OK status. The first
 * returned entry is handed, together with the type and option names, to the table printer, which
 * also handles JSON output when asked.
 */
using System.Net;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;

namespace Blacksmith.Cli.Commands.Datasource.Handlers;

public class GetDatasourceMetadataOptionDetailHandler: ICommandHandler
{
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _detail;
    private readonly bool _showJson;

    public GetDatasourceMetadataOptionDetailHandler(IServiceProvider serviceProvider, string detail, bool showJson)
    {
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _detail = detail;
        _showJson = showJson;
    }

    public async Task ExecuteAsync()
    {
        var hasActiveProfile =  await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (hasActiveProfile == false)
        {
            BlacksmithCliException.ThrowNoActiveProfile();
        }

        // Splits on every colon. "sql:postgres" gives two parts and passes, while "sql" or
        // "sql:pg:x" gives one or three parts and is rejected. A value such as "sql:" also passes,
        // with an empty option name.
        var typeOption = _detail.Split(":");
        if (typeOption.Count() != 2)
        {
            throw new BlacksmithCliException("Detail argument must take in the form of type:option format",
              "red");
        }

        var typeName = typeOption[0];
        var optionName = typeOption[1];

        var ctx = await _localStorageService.ReadTenantSecurityContextFile();
        var (_, tenantSecurityContext) = ctx.GetActive();
        
        var securityCtx = tenantSecurityContext.GetProfileContext();
        
        var (statusCode, responseString) = await _serviceClient
          .Datasource.Metadata.GetDatasourceMetadataDetailAsync(securityCtx, typeName, optionName);

        if (statusCode != HttpStatusCode.OK)
        {
            BlacksmithCliException.ThrowUnableToGetDataRequested(statusCode);
        }

        var result = JsonSerializerTool.Deserialize<ResponseMessage>(responseString);
        // The response data maps names to metadata; only its first entry is used below.
        var dictResult = result.DeserializeDataProperty<Dictionary<string, DatasourceMetadataDto>>();
        var metadata = dictResult.FirstOrDefault();

        // The whole key/value pair is passed, so for an empty result the printer receives a pair
        // with a null key and value.
        UITables.PrettyPrintDatasourceMetadata(typeName, optionName, metadata, _showJson);
    }
}
