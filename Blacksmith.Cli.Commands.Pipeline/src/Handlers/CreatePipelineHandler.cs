/*
 * Creates a pipeline for the active profile and prints the result. It checks for an active
 * profile, reads the tenant security context file, and sends the PipelineInfoDto to the pipeline
 * service. It then renders the returned pipelines as a table and prints a confirmation line naming
 * the pipeline id.
 */
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.Cli.Models.Extensions;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.Extensions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using Spectre.Console;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Blacksmith.Cli.Commands.Pipeline.Handlers;

public class CreatePipelineHandler
    : ICommandHandler
{
    private readonly ILocalStorageService _localStorageService;
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly PipelineInfoDto _pipelineInfo;

    public CreatePipelineHandler(
        IServiceProvider serviceProvider,
        PipelineInfoDto pipelineInfo)
    {
        _localStorageService =
                serviceProvider
                    .CustomGetService<ILocalStorageService>();

        _serviceClient =
            serviceProvider
                .CustomGetService<IBlacksmithServiceClient>();

        _pipelineInfo = pipelineInfo;
    }

    /// <summary>
    /// The steps must run in this order, because the security context comes from the active
    /// profile, which exists only after the profile check.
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

        // GetActive returns a pair; only the second element, the active profile, is used here.
        var (_, activeProfile) =
            blacksmithContext.GetActive();

        // Get the active profile context
        var securityContext =
            activeProfile.GetProfileContext();

        // Create pipeline
        var (statusCode,
            responseMessage) =
                    await _serviceClient
                        .Pipeline
                        .CreatePipelineAsync(
                            securityContext: securityContext,
                            pipelineInfo: _pipelineInfo);

        // Only 201 Created counts as success. Any other status, including other 2xx codes, is
        // reported through BlacksmithCliException.Throw with that status.
        if (statusCode != HttpStatusCode.Created)
        {
            BlacksmithCliException
                .Throw(
                    message: "Unable to create pipeline",
                    statusCode: statusCode);
        }

        var response =
            responseMessage
                .Deserialize<ResponseMessage>();

        // The response's data property is read as a dictionary that maps pipeline id to
        // PipelineInfoDto.
        var pipelineInfo =
            response.DeserializeDataProperty
                <System.Collections.Generic.Dictionary<string, PipelineInfoDto>>();

        var table = new Table();
        table.AddColumn("Pipeline Id".BeautifyReturn("deepskyblue1"));
        table.AddColumn("Display Name".BeautifyReturn("deepskyblue1"));
        table.AddColumn("Description".BeautifyReturn("deepskyblue1"));

        var id = string.Empty;

        // Each entry becomes a table row. Markup.Escape keeps brackets in ids or text from being
        // parsed as Spectre markup, and a null name or description shows as blank. id keeps the
        // last key enumerated, so with several entries the closing message names the last one.
        foreach (var p in pipelineInfo)
        {
            table.AddRow(
                "[green]" + Markup.Escape(p.Key) + "[/]",
                Markup.Escape(p.Value.DisplayName ?? ""),
                    Markup.Escape(p.Value.Description ?? "")
                        );

            id = p.Key;
        }

        AnsiConsole.Write(table);

        Colorful.Console.WriteLine();

        $"Pipeline Id {id} created".BeautifyLine("green");
    }
}
