/*
 * Sends a start, stop or restart request for one running runlet of a pipeline under the active
 * profile and prints the service's answer. RunletStateHandler holds the whole sequence, and each
 * subclass only fixes the action word sent to the service and the message shown on success. Adding
 * another state needs only a subclass that passes its own action and message to the base
 * constructor.
 */
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.ServiceClient.Abstractions;

namespace Blacksmith.Cli.Commands.Runlet.Handlers;

/// <summary>
/// Asks the service to change the state of one running runlet in a pipeline and prints the outcome.
/// </summary>
public abstract class RunletStateHandler : ICommandHandler
{
    #region Attributes
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _pipelineId;
    private readonly string _runningRunletId;
    /// <summary>
    /// Sent unchanged to ChangeStateAsync; the subclasses pass "start", "stop" or "restart".
    /// </summary>
    private readonly string _action;
    private readonly string _succeedMessage;
    #endregion

    #region Constructors
    protected RunletStateHandler(IServiceProvider serviceProvider, string pipelineId, string runningRunletId, string action, string succeedMessage)
    {
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _pipelineId = pipelineId;
        _runningRunletId = runningRunletId;
        _action = action;
        _succeedMessage = succeedMessage;
    }
    #endregion

    public async Task ExecuteAsync()
    {
        bool hasProfile = await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (!hasProfile)
        {
            BlacksmithCliException.ThrowNoActiveProfile();
        }

        var context = await _localStorageService.ReadTenantSecurityContextFile();
        var (_, profile) = context.GetActive();

        var (httpStatusCode, serviceResponse) = await _serviceClient.Runlet.Deployment.ChangeStateAsync(profile.GetProfileContext(), _pipelineId, _runningRunletId, _action);

        // Unlike the read handlers, this one does not pass the status through
        // HttpResponseValidator. The status and body go to ResponseMessageTool.Extract together
        // with the success message, and WriteResponse prints the outcome for that status.
        ResponseMessageTool.Extract(httpStatusCode, serviceResponse, succeedMessage: _succeedMessage).WriteResponse(httpStatusCode);
    }
}

public class StartRunletHandler : RunletStateHandler
{
    /// <summary>
    /// Each subclass takes only the pipeline id and the running runlet id from its command.
    /// </summary>
    public StartRunletHandler(IServiceProvider serviceProvider, string pipelineId, string runningRunletId)
        : base(serviceProvider, pipelineId, runningRunletId, "start", "Runlet started successfully") { }
}

public class StopRunletHandler : RunletStateHandler
{
    public StopRunletHandler(IServiceProvider serviceProvider, string pipelineId, string runningRunletId)
        : base(serviceProvider, pipelineId, runningRunletId, "stop", "Runlet stopped successfully") { }
}

public class RestartRunletHandler : RunletStateHandler
{
    public RestartRunletHandler(IServiceProvider serviceProvider, string pipelineId, string runningRunletId)
        : base(serviceProvider, pipelineId, runningRunletId, "restart", "Runlet restarted successfully") { }
}
