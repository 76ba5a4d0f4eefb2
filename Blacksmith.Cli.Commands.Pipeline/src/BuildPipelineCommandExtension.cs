/*
 * Registers the pipeline commands on the CLI's root command. It adds a "pipeline" command with
 * create, delete, update, info, status, start and stop below it, and a separate top-level
 * "pipelines" list command. Each command gets its arguments and options from the shared
 * generators. A handler is attached whose lambda receives a service provider from the DI binder
 * followed by the parsed values, and then builds the matching handler class. Most handlers run the
 * handler's ExecuteAsync inside ShieldExecutor.Execute. Delete and update first show a
 * confirmation prompt through AnsiConsoleHelper.Confirm, outside that call.
 */
using Blacksmith.Cli.Commands.Pipeline.Handlers;
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.Cli.UI.SpectreConsole;
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;

namespace Blacksmith.Cli.Commands.Pipeline;

/// <summary>
/// The only entry point is BuildCommands; every other member is a private builder that either
/// attaches a command to the root or to the "pipeline" command it is given.
/// </summary>
internal static class BuildPipelineCommandExtension
{
    /// <summary>
    /// Creates the "pipeline" command first, because the create, delete, update, info, status,
    /// start and stop builders all need the instance it returns.
    /// </summary>
    internal static void BuildCommands(
        this RootCommand rootCommand)
    {
        var pipelineRootCommand =
            PipelineRootCommand(rootCommand);

        // The list command goes on the root command, not under "pipeline", so users run it as
        // "pipelines" rather than as a pipeline subcommand.
        PipelineListCommand(rootCommand);

        PipelineCreateCommand(pipelineRootCommand);

        PipelineDeleteCommand(pipelineRootCommand);

        PipelineUpdateCommand(pipelineRootCommand);

        PipelineInfoCommand(pipelineRootCommand);

        PipelineRunletsStatusCommand(pipelineRootCommand);

        StartPipelineCommand(pipelineRootCommand);

        StopPipelineCommand(pipelineRootCommand);
    }

    /// <summary>
    /// Adds "pipeline status &lt;pipelineId&gt;", which passes the id to GetPipelineStatusHandler.
    /// </summary>
    private static void PipelineRunletsStatusCommand(
        Command pipelineCommand)
    {
        var statusCommand =
            CommandGenerator.CreateCommand(
                name: "status",
                description: "Gets status of all runlets in a pipeline");

        pipelineCommand.AddCommand(statusCommand);

        var pipelineIdArgument =
            ArgumentGenerator
                .Common
                .PipelineId(
                    description: "The pipeline id");

        statusCommand.AddArgument(pipelineIdArgument);

        // System.CommandLine fills the lambda's parameters in the order the value descriptors
        // follow the delegate: DIBinder supplies serviceProvider and pipelineIdArgument supplies
        // pipelineId.
        statusCommand
            .SetHandler(
                handle: async (
                    serviceProvider, pipelineId) =>
                    await ShieldExecutor.Execute(
                        async () =>
                        {
                            var getPipelineRunletStatusHandler =
                                new GetPipelineStatusHandler(
                                    serviceProvider,
                                    pipelineId);

                            await getPipelineRunletStatusHandler
                                .ExecuteAsync();
                        }),
                CliBinderBaseSingleton
                    .Instance
                    .DIBinder,
                pipelineIdArgument);
    }

    /// <summary>
    /// Adds "pipeline info &lt;pipelineId&gt;" with a boolean runlets option, both forwarded to
    /// GetPipelineInfoHandler.
    /// </summary>
    private static void PipelineInfoCommand(
        Command pipelineCommand)
    {
        var pipelineInfoCommand =
            CommandGenerator.CreateCommand(
                name: "info",
                description: "Gets information for a particular pipeline");

        pipelineCommand.AddCommand(
            pipelineInfoCommand);

        var pipelineIdArgument =
            ArgumentGenerator
                .Common
                .PipelineId(
                    description: "The pipeline id");

        var showRunletsOption =
            OptionGenerator
                .CreateOption<bool>(
                    alias: "--runlets",
                    description: "Display the all runlets information in the pipeline",
                    optionNameFilter: "-r");

        pipelineInfoCommand.AddArgument(pipelineIdArgument);

        pipelineInfoCommand.AddOption(showRunletsOption);

        // The lambda's parameter order (serviceProvider, pipelineId, showRunlets) must match the
        // descriptor order below (DIBinder, pipelineIdArgument, showRunletsOption). Swapping
        // either list would bind the wrong values or fail to compile on the types.
        pipelineInfoCommand
            .SetHandler(
                handle: async (
                    serviceProvider, pipelineId, showRunlets) =>
                    await ShieldExecutor.Execute(
                        async () =>
                        {
                            var getPipelineInfoHandler =
                                new GetPipelineInfoHandler(
                                    serviceProvider,
                                    pipelineId,
                                    showRunlets);

                            await getPipelineInfoHandler
                                .ExecuteAsync();
                        }),
                CliBinderBaseSingleton
                    .Instance
                    .DIBinder,
                pipelineIdArgument,
                showRunletsOption);
    }

    /// <summary>
    /// Builds the stop subcommand from the shared Stop template and hands the pipeline id to
    /// StopPipelineHandler.
    /// </summary>
    private static void StopPipelineCommand(
        Command pipelineCommand)
    {
        var stopPipelineCommand =
            CommandGenerator
                .Common
                .Stop("Stop the pipeline, by stopping all runlets in the pipeline");

        pipelineCommand.AddCommand(stopPipelineCommand);

        var pipelineIdArgument =
            ArgumentGenerator
                .Common
                .PipelineId(
                    description: "The pipeline id");

        stopPipelineCommand.AddArgument(pipelineIdArgument);

        stopPipelineCommand
            .SetHandler(
                handle: async (
                    serviceProvider, pipelineId) =>
                    await ShieldExecutor.Execute(
                        async () =>
                        {
                            var stopPipelineHandler =
                                new StopPipelineHandler(
                                    serviceProvider,
                                    pipelineId);

                            await stopPipelineHandler
                                .ExecuteAsync();
                        }),
                CliBinderBaseSingleton
                    .Instance
                    .DIBinder,
                pipelineIdArgument);
    }

    /// <summary>
    /// Builds the start subcommand from the shared Start template and hands the pipeline id to
    /// StartPipelineHandler.
    /// </summary>
    private static void StartPipelineCommand(
        Command pipelineCommand)
    {
        var startPipelineCommand =
            CommandGenerator
                .Common
                .Start(
                    "Start the pipeline, by starting all runlets in the pipeline");

        pipelineCommand.AddCommand(
            startPipelineCommand);

        var pipelineIdArgument =
            ArgumentGenerator
                .Common
                .PipelineId(
                    description: "The pipeline id");

        startPipelineCommand.AddArgument(pipelineIdArgument);

        startPipelineCommand
            .SetHandler(
                handle: async (
                    serviceProvider, pipelineId) =>
                    await ShieldExecutor.Execute(
                        async () =>
                        {
                            var startPipelineHandler =
                                new StartPipelineHandler(
                                    serviceProvider,
                                    pipelineId);

                            await startPipelineHandler
                                .ExecuteAsync();
                        }),
                CliBinderBaseSingleton
                    .Instance
                    .DIBinder,
                pipelineIdArgument);
    }

    /// <summary>
    /// Creates the "pipeline" parent command, adds it to the root, and returns it so that
    /// subcommands can be attached to it.
    /// </summary>
    private static Command PipelineRootCommand(
        RootCommand rootCommand)
    {
        var pipelineCommand =
            new Command(
                "pipeline",
                "The pipeline command");

        rootCommand
            .Add(pipelineCommand);

        return pipelineCommand;
    }

    /// <summary>
    /// Adds the top-level "pipelines" command, which takes no arguments and lists pipelines through
    /// GetPipelineListHandler.
    /// </summary>
    private static void PipelineListCommand(
        RootCommand rootCommand)
    {
        var listCommand =
            CommandGenerator
                .CreateCommand(
                    name: "pipelines",
                    description: "Gets the pipelines available in a tenant");

        rootCommand
            .Add(listCommand);

        // Only the DI binder is passed as a descriptor, so the lambda has the single
        // serviceProvider parameter.
        listCommand
            .SetHandler(
                handle: async (
                    serviceProvider) =>
                    await ShieldExecutor.Execute(
                        async () =>
                        {
                            var getPipelineListHandler =
                                new GetPipelineListHandler(
                                    serviceProvider);

                            await getPipelineListHandler
                                .ExecuteAsync();
                        }),
                CliBinderBaseSingleton
                    .Instance.DIBinder);
    }

    /// <summary>
    /// Adds the create subcommand with display-name and description options, both created with
    /// required set to true.
    /// </summary>
    private static void PipelineCreateCommand(
        Command pipelineCommand)
    {
        var createCommand =
            CommandGenerator
                .Common
                .Create(
                    "Create a new pipeline");

        pipelineCommand.Add(createCommand);

        var displayNameOption =
                OptionGenerator
                    .Common
                    .DisplayNameOption(
                        "The pipeline display name",
                        required: true);

        var descriptionOption =
            OptionGenerator
                .Common
                .DescriptionOption(
                    "The pipeline description",
                    required: true);

        createCommand
            .AddOption(displayNameOption);

        createCommand
            .AddOption(descriptionOption);

        createCommand
            .SetHandler(
                handle: async (
                    serviceProvider, displayName, description) =>
                    await ShieldExecutor
                        .Execute(
                            async () =>
                            {
                                // Packs the two option values into a PipelineInfoDto, which is
                                // what CreatePipelineHandler sends to the service.
                                var pipeline =
                                    new PipelineInfoDto
                                    {
                                        DisplayName = displayName,
                                        Description = description
                                    };

                                var createPipelineHandler =
                                    new CreatePipelineHandler(
                                        serviceProvider,
                                        pipeline);

                                await createPipelineHandler
                                    .ExecuteAsync();
                            }),
                CliBinderBaseSingleton.Instance.DIBinder,
                displayNameOption,
                descriptionOption);
    }

    /// <summary>
    /// Adds the delete subcommand, which takes a pipeline id and a force switch, prompts for
    /// confirmation, and then runs DeletePipelineHandler.
    /// </summary>
    private static void PipelineDeleteCommand(
        Command pipelineCommand)
    {
        var deleteCommand =
            CommandGenerator
                .Common
                .Delete(
                    "Delete a pipeline");

        pipelineCommand.Add(deleteCommand);

        var pipelineIdArgument =
            ArgumentGenerator
                .Common
                .PipelineId(
                    description: "The pipeline Id");

        // The force flag is forwarded to DeletePipelineHandler. There it decides whether running
        // runlets are deleted before the pipeline, or whether the command fails.
        var forceDeleteOption =
            OptionGenerator
                .Common
                .Force(
                    description: "Force delete the pipeline with all the runlets running in it",
                    switchOption: "-f");

        deleteCommand
            .AddArgument(pipelineIdArgument);

        deleteCommand
            .AddOption(forceDeleteOption);

        // Unlike most handlers here, this lambda builds and shows the confirmation prompt before
        // entering ShieldExecutor.Execute, so only the delete work itself runs inside that call.
        deleteCommand
            .SetHandler(
                handle: async (
                    serviceProvider,
                    pipelineId,
                    forceDelete) =>
                {
                    // The red "WARNING!!!" prefix is prepended to both messages, and the whole
                    // message is then styled yellow2 when passed to Confirm.
                    var warning = "WARNING!!!".BeautifyReturn("red");

                    // forceDelete picks the text: with it set, the message also warns that every
                    // runlet in the pipeline will be force deleted.
                    var confirmationMessage =
                        forceDelete
                            ? warning + $" You are about to delete pipeline '{pipelineId}' and force delete all runlets in the pipeline. This command cannot be undone"
                            : warning + $" You are about to delete pipeline '{pipelineId}'. This command cannot be undone";

                    AnsiConsoleHelper
                        .Confirm(
                            confirmationMessage.BeautifyReturn("yellow2"));

                    // Writes a blank line between the prompt and the handler's output.
                    Spectre.Console.AnsiConsole.WriteLine();

                    await ShieldExecutor
                        .Execute(
                            async () =>
                            {
                                var deletePipelineHandler =
                                    new DeletePipelineHandler(
                                        serviceProvider,
                                        pipelineId,
                                        forceDelete);

                                await deletePipelineHandler
                                    .ExecuteAsync();
                            });
                },
                CliBinderBaseSingleton.Instance.DIBinder,
                pipelineIdArgument,
                forceDeleteOption);
    }

    /// <summary>
    /// Adds the update subcommand, taking a pipeline id argument plus required display-name and
    /// description options that are passed to UpdatePipelineHandler.
    /// </summary>
    private static void PipelineUpdateCommand(
        Command pipelineCommand)
    {
        var updateCommand =
            CommandGenerator
                .Common
                .Update("Update pipeline information");

        pipelineCommand.Add(updateCommand);

        var pipelineIdArgument =
            ArgumentGenerator
                .Common
                .PipelineId(
                    description: "The pipeline Id option");

        var displayNameOption =
            OptionGenerator
                .Common
                .DisplayNameOption(
                    "The pipeline display name to update",
                    required: true);

        var descriptionOption =
            OptionGenerator
                .Common
                .DescriptionOption(
                    "The pipeline description to update",
                    required: true);

        updateCommand
            .AddArgument(pipelineIdArgument);

        updateCommand
            .AddOption(displayNameOption);

        updateCommand
            .AddOption(descriptionOption);

        // Asks for confirmation with a plain, unstyled message, then runs UpdatePipelineHandler
        // inside ShieldExecutor.Execute with the id and both new values.
        updateCommand
            .SetHandler(
                handle: async (
                    serviceProvider, pipelineId, displayName, description) =>
                {
                    AnsiConsoleHelper
                        .Confirm(
                            $"Confirm update pipeline '{pipelineId}'?");

                    await ShieldExecutor
                        .Execute(
                            async () =>
                            {
                                var editPipelineHandler =
                                    new UpdatePipelineHandler(
                                        serviceProvider,
                                        pipelineId,
                                        displayName,
                                        description);

                                await editPipelineHandler
                                    .ExecuteAsync();
                            });
                },
                CliBinderBaseSingleton.Instance.DIBinder,
                pipelineIdArgument,
                displayNameOption,
                descriptionOption);
    }
}
