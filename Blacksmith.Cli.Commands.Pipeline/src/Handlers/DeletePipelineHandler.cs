/*
 * Deletes a pipeline for the active profile. It first fetches the pipeline's details to find its
 * runlets; with none found, it deletes the pipeline at once. When runlets exist, it refuses unless
 * force delete was requested. In that case it deletes each runlet through the runlet deployment
 * client, and deletes the pipeline only if every runlet delete returned No Content. Both paths
 * print the final service response with WriteResponse.
 */
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models;
using Blacksmith.Cli.Models.Extensions;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Blacksmith.Cli.Commands.Pipeline.Handlers;

public class DeletePipelineHandler
    : ICommandHandler
{
    private readonly string _pipelineId;
    /// <summary>
    /// Set from the delete command's force switch; it is consulted only when the pipeline still has
    /// runlets.
    /// </summary>
    private readonly bool _forceDelete;
    private readonly ILocalStorageService _localStorageService;
    private readonly IBlacksmithServiceClient _serviceClient;

    public DeletePipelineHandler(
        IServiceProvider serviceProvider,
        string pipelineId,
        bool forceDelete)
    {
        _localStorageService =
                    serviceProvider
                        .CustomGetService<ILocalStorageService>();

        _serviceClient =
            serviceProvider
                .CustomGetService<IBlacksmithServiceClient>();

        _pipelineId = pipelineId;
        _forceDelete = forceDelete;
    }

    /// <summary>
    /// Needs an active profile, because every service call below uses the security context built
    /// from it.
    /// </summary>
    public async Task ExecuteAsync()
    {
        var profileNotSet =
            !await ProfileValidator
                .HasActiveProfileAsync(_localStorageService);

        if (profileNotSet)
        {
            BlacksmithCliException.ThrowNoActiveProfile();
        }

        var blacksmithContext =
            await _localStorageService
                .ReadTenantSecurityContextFile();

        var (_, activeProfile) =
            blacksmithContext.GetActive();

        var securityContext =
            activeProfile.GetProfileContext();

        // Check if there are runlets running
        var pipelineModel =
            await GetPipelineRunningRunletsAsync(securityContext);

        // A null model also counts as "not running". GetPipelineRunningRunletsAsync returns null
        // for any non-OK detail response, so a failed detail lookup leads straight to the pipeline
        // delete.
        var runletsNotRunning =
            pipelineModel?.Runlets == null ||
            pipelineModel.Runlets.Count == 0;

        if (runletsNotRunning)
        {
            // Go ahead and delete pipeline
            var (deleteStatusCode,
                serviceResponseMessage) =
                    await DeletePipelineAsync(
                        securityContext);

            serviceResponseMessage
                .WriteResponse(
                    statusCode: deleteStatusCode,
                    "");

            return;
        }

        // Runlets exist but force was not requested, so the pipeline is left untouched and the
        // message points the user to --force.
        if (!_forceDelete)
        {
            throw new BlacksmithCliException(
                            "Unable to delete the pipeline. " +
                            "There are active running runlets in it.\n" +
                            "Consider using the --force switch to force delete all runlets first " +
                            "before deleting the pipeline");
        }

        // Delete status of each running runlet
        var deleteStatus = new Dictionary<string, bool>();

        // Delete running runlets
        foreach (var runningRunlet in pipelineModel.Runlets)
        {
            // Runlets are deleted one at a time in enumeration order, keyed by the runlet id in
            // each entry.
            var (runletStatusCode,
                runletResponseMessage) =
                    await _serviceClient
                        .Runlet
                        .Deployment
                        .DeleteSingleAsync(
                            securityContext: securityContext,
                            pipelineId: _pipelineId,
                            runletId: runningRunlet.Key);

            // Only 204 No Content marks a runlet as deleted; any other status records false. A
            // later failure does not undo runlets already deleted.
            deleteStatus[runningRunlet.Key] =
                runletStatusCode == HttpStatusCode.NoContent;
        }

        // Check if any runlet was not deleted
        var canDeletePipeline =
            deleteStatus.Where(x => x.Value is false).Count() <= 0;

        // For example, runlets a and b returning 204 and 500 give {a: true, b: false}, so one
        // false entry blocks the pipeline delete and reports the failure.
        if (canDeletePipeline is false)
        {
            BlacksmithCliException.Throw(
                "Some runlets are not able to be deleted. Force delete pipeline failed");
        }

        // Go ahead and delete pipeline
        var (statusCode,
                responseMessage) =
                    await DeletePipelineAsync(
                        securityContext);

        responseMessage
                .WriteResponse(
                    statusCode: statusCode,
                    "");
    }

    /// <summary>
    /// Fetches the pipeline detail and converts the extracted response into a PipelineDetailModel.
    /// It returns null when the status is not 200 OK.
    /// </summary>
    private async Task<PipelineDetailModel?> GetPipelineRunningRunletsAsync(
        SecurityContextUserId securityContext)
    {
        var (statusCode,
            responseMessage) =
                await _serviceClient
                    .Pipeline
                    .GetPipelineDetailAsync(
                        securityContext: securityContext,
                        pipelineId: _pipelineId);

        var serviceResponseMessage =
            ResponseMessageTool
                .Extract(
                    statusCode,
                    responseMessage,
                    operationType:
                        TargetHandlerOperationType.GetPipelineStatus);

        if (statusCode != HttpStatusCode.OK)
        {
            return null;
        }

        var (_, pipelineDetailModel) =
            serviceResponseMessage
                .ConvertToPipelineDetailModel();

        return pipelineDetailModel;
    }

    /// <summary>
    /// Makes the same detail request as GetPipelineRunningRunletsAsync. It returns false for any
    /// non-OK status, otherwise whether the runlet count is above zero.
    /// </summary>
    private async Task<bool> PipelineHasRunletsAsync(
        SecurityContextUserId securityContext)
    {
        var (statusCode,
            responseMessage) =
                await _serviceClient
                    .Pipeline
                    .GetPipelineDetailAsync(
                        securityContext: securityContext,
                        pipelineId: _pipelineId);

        var serviceResponseMessage =
             ResponseMessageTool
                .Extract(
                    statusCode,
                    responseMessage,
                    operationType:
                        TargetHandlerOperationType.GetPipelineStatus);

        if (statusCode != HttpStatusCode.OK)
        {
            return false;
        }

        var (_, pipelineDetailModel) =
            serviceResponseMessage
                    .ConvertToPipelineDetailModel();

        return pipelineDetailModel.Runlets.Count > 0;
    }

    /// <summary>
    /// Calls the pipeline delete endpoint and passes the result through ResponseMessageTool.Extract
    /// with a success message. It returns the raw status code with that message so the caller can
    /// print both.
    /// </summary>
    private async Task<(HttpStatusCode, ResponseMessage?)> DeletePipelineAsync(
        SecurityContextUserId securityContext)
    {
        var (statusCode,
            responseMessage) =
                await _serviceClient
                        .Pipeline
                        .DeletePipelineAsync(
                            securityContext: securityContext,
                            pipelineId: _pipelineId);

        var serviceResponseMessage =
            ResponseMessageTool
                    .Extract(
                        statusCode,
                        responseMessage,
                        succeedMessage: "Pipeline deleted successfully",
                        operationType:
                            TargetHandlerOperationType.Delete);

        return (statusCode, serviceResponseMessage);
    }
}
