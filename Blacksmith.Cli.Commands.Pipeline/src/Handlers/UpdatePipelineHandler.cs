/*
 * Changes a pipeline's display name and description on the service for the active profile. The
 * constructor stores the id and both new values. ExecuteAsync checks for an active profile, reads
 * the stored tenant security context and takes the profile context from its active entry. It then
 * packs the two values into a PipelineInfoDto and sends the update. The response is extracted with
 * a fixed success text and written out with its status code.
 */
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.ServiceClient.Abstractions;

namespace Blacksmith.Cli.Commands.Pipeline.Handlers;

public class UpdatePipelineHandler : ICommandHandler
{
    private readonly ILocalStorageService _localStorageService;
    private readonly IBlacksmithServiceClient _serviceClient;

    private readonly string _pipelineId;
    /// <summary>
    /// Both values go into the request exactly as passed, null included; nothing in this handler
    /// checks or trims them.
    /// </summary>
    private readonly string _displayName;
    private readonly string _description;

    public UpdatePipelineHandler(IServiceProvider serviceProvider, string pipelineId, string displayName, string description)
    {
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();

        _pipelineId = pipelineId;
        _displayName = displayName;
        _description = description;
    }

    public async Task ExecuteAsync()
    {
        //Check has active profile
        var hasActiveProfile = await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (!hasActiveProfile) BlacksmithCliException.ThrowNoActiveProfile();

        //Read context file
        var blacksmithContext = await _localStorageService.ReadTenantSecurityContextFile();

        var (_, activeSecurityContext) = blacksmithContext.GetActive();
        var securityContextUser = activeSecurityContext.GetProfileContext(); //Top level control role

        //Get update info
        var pipelineInfoDto = new PipelineInfoDto
        {
            DisplayName = _displayName,
            Description = _description
        };

        //Update pipeline
        var (statusCode, responseStr) = await _serviceClient.Pipeline.UpdatePipelineAsync(securityContextUser, _pipelineId, pipelineInfoDto);

        //Extract data
        var responseMessageData = ResponseMessageTool.Extract(statusCode, responseStr, succeedMessage: "Pipeline updated");
        // Output goes through WriteResponse with the status code, the same way as in the start and
        // stop handlers.
        responseMessageData.WriteResponse(statusCode);
    }
}
