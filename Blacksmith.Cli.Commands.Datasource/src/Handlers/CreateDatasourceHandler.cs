/*
 * Creates a tenant datasource of a given type and option from key/value parameters. The parameters
 * come from the command-line dictionary or, when the given JSON file exists, from that file after
 * its keys are checked against the datasource metadata. ExecuteAsync first requires an active
 * profile. It then turns the parameters into a flat JsonObject of strings, sends it with the
 * active tenant's profile security context, prints the response message and shows the returned
 * datasource as a table. The metadata passed in is used only for the key check on file input.
 */
using System.Net;
using System.Text.Json.Nodes;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.Extensions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using Blacksmith.Cli.Core.Supports.Tools;

namespace Blacksmith.Cli.Commands.Datasource.Handlers;

public class CreateDatasourceHandler: ICommandHandler
{
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _dsType;
    private readonly string _dsOption;
    private readonly DatasourceMetadataDto _datasourceMetadata;
    private readonly FileInfo? _jsonFileInfo;

    /// <summary>
    /// Not readonly because ExecuteAsync replaces it with the file's contents when a JSON file is
    /// given.
    /// </summary>
    private Dictionary<string, object> _userDatasourceParameters;
    
    public CreateDatasourceHandler(IServiceProvider serviceProvider, string dsType, string dsOption, Dictionary<string,object> userDatasourceParameters, DatasourceMetadataDto datasourceMetadata, FileInfo? jsonFileInfo)
    {
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();

        _dsType = dsType;
        _dsOption = dsOption;
        _userDatasourceParameters = userDatasourceParameters;
        _datasourceMetadata = datasourceMetadata;
        _jsonFileInfo = jsonFileInfo;
    }

    public async Task ExecuteAsync()
    {
        var hasActiveProfile =  await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (hasActiveProfile == false)
        {
            BlacksmithCliException.ThrowNoActiveProfile();
        }

        // A file path that does not exist is skipped without an error, and the parameters passed
        // to the constructor are used instead.
        if (_jsonFileInfo is not null && _jsonFileInfo.Exists)
        {
            _userDatasourceParameters = await FileReaderWriterTool.ReadAsync<Dictionary<string, object>>(_jsonFileInfo.FullName);

            // Only parameters read from a file are checked; parameters from the command line are
            // sent without any comparison to the metadata.
            var result = ValidateJsonFileAgainstDatasourceMetadata();

            if (result.Length != 0)
            {
                var  message = $"Found unmatched parameters: {string.Join(", ", result)}. Check your datasource json file.";
                throw new BlacksmithCliException(message, "red");
            }
        }

        var datasourceJsonObject = CreateDatasourceJsonObject();

        var (statusCode, responseString) = await CreateDatasourceAsync(datasourceJsonObject);
        var responseMessage = ResponseMessageTool.Extract(statusCode, responseString, TargetHandlerOperationType.Create);
        
        responseMessage.WriteResponse(statusCode,"");
        
        ShowInformation(statusCode, responseMessage);
    }

    private string[] ValidateJsonFileAgainstDatasourceMetadata()
    {
        var userDefinedKeyList = _userDatasourceParameters.Select(x => x.Key).ToList();
        var metadataKeyList = _datasourceMetadata.Parameters.Select(x => x.Key).ToList();
        // Returns the metadata keys missing from the user's parameters; extra user keys are not
        // reported. The comparison is exact and case-sensitive. For example, metadata keys host
        // and port with user keys host and db give ["port"].
        return metadataKeyList.Where(metadata => userDefinedKeyList.All(ud => ud != metadata)).ToArray();
    }

    private void ShowInformation(HttpStatusCode statusCode, ResponseMessage responseMessage)
    {
        var datasourceDict= responseMessage.DeserializeDataProperty<Dictionary<string, JsonObject>>();
        // Only the first entry of the returned data dictionary is shown. An empty dictionary
        // yields a default pair whose key and value are null.
        var singleDatasource = datasourceDict!.FirstOrDefault();

        UITables.PrettyDatasource(singleDatasource, false);
    }

    private JsonObject CreateDatasourceJsonObject()
    {
        var parameterObj = new JsonObject();
        foreach (var (key, value) in _userDatasourceParameters)
        {
            // Each value is stored as its ToString() text, so a number such as 5432 is sent as the
            // string "5432".
            parameterObj[key] = value.ToString();
        }

        return parameterObj;
    }

    private async Task<(HttpStatusCode statusCode, string responseString)> CreateDatasourceAsync(JsonObject datasourceJsonObject)
    {
        // The active entry of the tenant security context file supplies the credentials for the
        // request; its name is discarded.
        var ctx = await _localStorageService.ReadTenantSecurityContextFile();
        var (_, tenantSecurityContext) = ctx.GetActive();

        var securityCtx = tenantSecurityContext.GetProfileContext();
            
        return await _serviceClient.Datasource.Tenant.CreateDatasourceAsync(securityCtx, _dsType, _dsOption, datasourceJsonObject);
    }
}
