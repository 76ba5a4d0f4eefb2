/*
 * Fetches a single tenant datasource by id and prints it as a table, or as JSON when requested,
 * and can also write it to a file. FetchTenantDatasourceAsync throws a BlacksmithCliException
 * carrying the server's message for any status other than 200 OK, so ExecuteAsync only ever
 * handles a successful body. The data property is read as a dictionary of JsonObject values, and
 * only its first entry is used.
 */
using System.Net;
using System.Text.Json.Nodes;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.Extensions;
using Spectre.Console;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;

namespace Blacksmith.Cli.Commands.Datasource.Handlers;

public class GetDatasourceInfoHandler: ICommandHandler
{
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _datasourceId;
    private readonly bool _showJson;
    private readonly FileInfo? _outputToFile;

    public GetDatasourceInfoHandler(IServiceProvider serviceProvider, string datasourceId, bool showJson, FileInfo? outputToFile)
    {
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _datasourceId = datasourceId;
        _showJson = showJson;
        _outputToFile = outputToFile;
    }

    public async Task ExecuteAsync()
    {
        var hasActiveProfile =  await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (hasActiveProfile == false)
        {
            BlacksmithCliException.ThrowNoActiveProfile();    
        }

        var datasourceDict = await FetchTenantDatasourceAsync();
        // If the dictionary is empty, FirstOrDefault yields a pair whose key and value are null,
        // and that pair is both displayed and written to the file.
        var singleDatasource = datasourceDict.FirstOrDefault();

        UITables.PrettyDatasource(singleDatasource, _showJson);
           
        AnsiConsole.WriteLine();

        // The file is written after the console display, so the details are already shown even if
        // writing fails.
        if (_outputToFile is not null)
        {
            // Only the value of the pair is written; the key is not included in the file.
            FileReaderWriterTool.WriteJson(singleDatasource.Value, _outputToFile.FullName);
            AnsiConsole.WriteLine();
            $"Datasource file created at {_outputToFile.FullName}".BeautifyLineEscapeMarkup("green", "");
        }
    }

    private async Task<Dictionary<string, JsonObject>> FetchTenantDatasourceAsync()
    {
        var ctx = await _localStorageService.ReadTenantSecurityContextFile();
        var (_, tenantSecurityContext) = ctx.GetActive();
        var securityCtx = tenantSecurityContext.GetProfileContext();
            
        var (statusCode, responseString) = await _serviceClient.Datasource
                                               .Tenant.GetDatasourceDetailAsync(securityCtx, _datasourceId);

        ResponseMessage? responseMessage = null;
            
        // Any code other than 200 counts as a failure, including other 2xx codes such as 201. The
        // error body is parsed into the same ResponseMessage shape to build the exception text.
        if (statusCode.Equals(HttpStatusCode.OK) == false)
        {
            responseMessage = JsonSerializerTool.Deserialize<ResponseMessage>(responseString);
            var message = responseMessage.CreateResponseMessage(statusCode);
            throw new BlacksmithCliException(message, "red");
        }

        // On success, the body is parsed again into ResponseMessage so its data property can be
        // read as the datasource dictionary.
        responseMessage = JsonSerializerTool.Deserialize<ResponseMessage>(responseString);
        return responseMessage.DeserializeDataProperty<Dictionary<string, JsonObject>>();
    }
}
