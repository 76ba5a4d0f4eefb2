/*
 * Deletes one running runlet deployment from a pipeline using the active profile's security
 * context, then reports the outcome on the console. The constructor resolves the service client
 * and local storage from the service provider. ExecuteAsync checks for an active profile, reads
 * the tenant security context file and calls the delete endpoint. It treats only 204 No Content as
 * success and turns any other status into a BlacksmithCliException.
 */
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using System.Net;

namespace Blacksmith.Cli.Commands.Runlet.Handlers;

public class DeleteRunletDeploymentHandler : ICommandHandler
{
    #region Attributes
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _pipelineId;
    private readonly string _runningRunletId;
    #endregion

    #region Constructors
    public DeleteRunletDeploymentHandler(IServiceProvider serviceProvider, string pipelineId, string runningRunletId)
    {
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _pipelineId = pipelineId;
        _runningRunletId = runningRunletId;
    }
    #endregion

    public async Task ExecuteAsync()
    {
        // Checked first so the security context file is read only when a profile is active;
        // otherwise ThrowNoActiveProfile is called.
        bool hasProfile = await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (!hasProfile)
        {
            BlacksmithCliException.ThrowNoActiveProfile();
        }

        // Execute runlet deployment deletion
        var context = await _localStorageService.ReadTenantSecurityContextFile();
        var (_, profile) = context.GetActive();
        var securityContext = profile.GetProfileContext();

        var (httpStatusCode, serviceResponse) = await _serviceClient.Runlet.Deployment.DeleteSingleAsync(securityContext, _pipelineId, _runningRunletId);

        // A non-204 status with an empty or whitespace body leaves nothing to extract, so a
        // generic error is raised; for example, a 404 with no body gives 'Something went wrong.
        // [NotFound]'.
        if (httpStatusCode != HttpStatusCode.NoContent && string.IsNullOrWhiteSpace(serviceResponse))
        {
            throw new BlacksmithCliException($"Something went wrong. [{httpStatusCode}]", "red");
        }

        var message = ResponseMessageTool.Extract(httpStatusCode, serviceResponse);

        // Any non-204 status that does carry a body becomes '<extracted message>. (status)', for
        // example '... (NotFound)'.
        if (httpStatusCode != HttpStatusCode.NoContent)
        {
            throw new BlacksmithCliException($"{message.Message}. ({httpStatusCode})", "red");
        }

        "Deleted successfully".BeautifyLine("green");
    }
}
