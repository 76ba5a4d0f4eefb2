/*
 * Lists the option names available for one datasource type. After the active-profile check, it
 * requests the options list with the active tenant's profile context and stops on any non-OK
 * status. It reads the data property as a dictionary whose keys are the option names. The names
 * are printed one per row in a single-column table, followed by a count line.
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
using Spectre.Console;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;

namespace Blacksmith.Cli.Commands.Datasource.Handlers;

public class GetDatasourceMetadataOptionListHandler: ICommandHandler
{
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _metadataTypeName;

    public GetDatasourceMetadataOptionListHandler(IServiceProvider serviceProvider, string metadataTypeName)
    {
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();

        _metadataTypeName = metadataTypeName;
    }

    public async Task ExecuteAsync()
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
          .Datasource.Metadata.GetDatasourceMetadataOptionsListAsync(securityCtx, _metadataTypeName);
        
        if (statusCode != HttpStatusCode.OK)
        {
            BlacksmithCliException.ThrowUnableToGetDataRequested(statusCode);
        }

        var result = JsonSerializerTool.Deserialize<ResponseMessage>(responseString);
        // The metadata values are deserialized, but only the keys are used below.
        var datasourceOptions = result.DeserializeDataProperty<Dictionary<string,DatasourceMetadataDto>>();
        
        var table = new Table();
        table.ShowFooters = true;
        // The header shows the type name exactly as the user supplied it.
        table.AddColumn($"Available options for type '{_metadataTypeName}'".BeautifyReturn("deepskyblue1"));
        
        // No sorting is applied, so rows follow the dictionary's enumeration order.
        foreach (var keyvalue in datasourceOptions)
        {
            table.AddRow(keyvalue.Key.BeautifyReturn("green"));
        }
        
        AnsiConsole.Write(table);
        
        // Adds a blank line between the table and the count message. With zero options, the table
        // has only its header and the message reads "Found 0 option(s)".
        Colorful.Console.WriteLine();
        $"Found {datasourceOptions.Count()} option(s)".BeautifyLine("green");
    }
}
