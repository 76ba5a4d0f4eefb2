/*
 * Starts one pipeline on the service for the active profile and prints the outcome. ExecuteAsync
 * checks for an active profile, reads the stored tenant security context, takes the profile
 * context from its active entry and sends the start request with the pipeline id as given. The
 * response becomes a message with a fixed success text and is written out with its status code.
 */
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.ServiceClient.Abstractions;

namespace Blacksmith.Cli.Commands.Pipeline.Handlers;

public class StartPipelineHandler : ICommandHandler
{
    private readonly ILocalStorageService _localStorageService;
    private readonly IBlacksmithServiceClient _serviceClient;

    private readonly string _pipelineId;

    public StartPipelineHandler(IServiceProvider serviceProvider, string pipelineId)
    {
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();

        _pipelineId = pipelineId;
    }

    public async Task ExecuteAsync()
    {
        //Check has active profile
        var hasActiveProfile = await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (!hasActiveProfile) BlacksmithCliException.ThrowNoActiveProfile();

        //Read context file
        var blacksmithContext = await _localStorageService.ReadTenantSecurityContextFile();

        var (_, activeSecurityContext) = blacksmithContext.GetActive();
        // The start request is sent under the profile context, not the default context that the
        // status handler uses for its pipeline lookup.
        var securityContextUser = activeSecurityContext.GetProfileContext(); //Top level control role

        //Start pipeline
        var (statusCode, responseStr) = await _serviceClient.Pipeline.StartPipelineAsync(securityContextUser, _pipelineId);

        //Extract data
        var responseMessageData = ResponseMessageTool.Extract(statusCode, responseStr, succeedMessage: "Pipeline started successfully");
        // No separate 200 check runs here; the status code goes to WriteResponse together with the
        // extracted message.
        responseMessageData.WriteResponse(statusCode);
    }
}
