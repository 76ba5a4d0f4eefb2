/*
 * Deletes one tenant datasource by id. After confirming an active profile, it sends the delete
 * request with the active tenant's profile context. It then prints the server's response through
 * ResponseMessageTool using the Delete operation type. No confirmation prompt is shown, and the
 * status code is not checked here; it is passed on to the response output.
 */
using System.Net;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.ServiceClient.Abstractions;
using Spectre.Console;
using Blacksmith.Cli.Core.Supports.Tools;

namespace Blacksmith.Cli.Commands.Datasource.Handlers;

public class DeleteTenantDatasourceHandler: ICommandHandler
{
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _datasourceId;

    public DeleteTenantDatasourceHandler(IServiceProvider serviceProvider, string datasourceId)
    {
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _datasourceId = datasourceId;
    }

    public async Task ExecuteAsync()
    {
        var hasActiveProfile =  await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (hasActiveProfile == false)
        {
            BlacksmithCliException.ThrowNoActiveProfile();
        }

        // The request is sent only after the profile check above.
        var (statusCode, responseString) = await DeleteDatasourceAsync();
        var responseMessage  = ResponseMessageTool.Extract(statusCode, responseString, TargetHandlerOperationType.Delete);
        
        responseMessage.WriteResponse(statusCode,"");
        
        // Adds a blank line after the response output.
        AnsiConsole.WriteLine();
    }
    
    private async Task<(HttpStatusCode statusCode, string responseString)> DeleteDatasourceAsync()
    {
        var ctx = await _localStorageService.ReadTenantSecurityContextFile();
        // The name of the active profile is discarded; only its security context is needed to
        // build the request credentials.
        var (_, tenantSecurityContext) = ctx.GetActive();

        
        var securityCtx = tenantSecurityContext.GetProfileContext();
        
        return await _serviceClient.Datasource
          .Tenant.DeleteDatasourceAsync(securityCtx, _datasourceId);
    }
}
