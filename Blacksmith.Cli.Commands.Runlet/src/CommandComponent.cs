/*
 * Builds the CLI's runlet command tree and attaches a handler to each leaf command.
 * CommandComponent.Register is the plugin entry point. It calls BuildCommands, which creates the
 * 'runlet' command under the root, puts a 'catalog' command beneath it, and then hangs each
 * remaining subcommand on one of the two. Each leaf declares its arguments and options and binds
 * them, together with the shared DI binder from CliBinderBaseSingleton, so its lambda receives an
 * IServiceProvider first and the parsed values after it. Every lambda creates a handler from the
 * Handlers namespace inside ShieldExecutor.Execute and awaits its ExecuteAsync.
 */
using Blacksmith.Cli.Commands.Runlet.Handlers;
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.UI.SpectreConsole;
using Spectre.Console;
using System.CommandLine;
using System.IO;

namespace Blacksmith.Cli.Commands.Runlet;

/// <summary>
/// Assembles the runlet commands; only BuildCommands is reachable from outside, and each private
/// builder adds its command to the parent it is given.
/// </summary>
internal static class BuildRunletCommandExtension
{
    internal static void BuildCommands(this RootCommand rootCommand)
    {
        // The runlet and catalog commands must exist before the leaf builders run, because each
        // leaf adds itself to the parent passed in; list and detail go under catalog, and the rest
        // go directly under runlet.
        Command runletCommand = RunletCommand(rootCommand);
        Command runletCatalogCommand = CatalogCommand(runletCommand);

        CatalogListCommand(runletCatalogCommand);
        DetailCommand(runletCatalogCommand);
        DeployCommand(runletCommand);
        DeleteRunletDeploymentCommand(runletCommand);
        StartRunletCommand(runletCommand);
        StopRunletCommand(runletCommand);
        RestartRunletCommand(runletCommand);

        GetRunletInfoCommand(runletCommand);
    }

    /// <summary>
    /// Builds 'info', which takes only a running runlet id (no pipeline id), a json flag and an
    /// -o/--output file option; all three values reach GetRunningRunletInfoHandler as parsed, and
    /// outputToFile is null when -o is omitted.
    /// </summary>
    private static void GetRunletInfoCommand(Command parentCommand)
    {
        Command childCommand = CommandGenerator.CreateCommand("info", "Gets the running runlet information");
        parentCommand.Add(childCommand);

        Argument<string> runningRunletIdArgument = ArgumentGenerator.CreateArgument<string>("runningRunletId", "The running runlet Id");

        Option<bool> jsonOption = OptionGenerator.Common.Json("Set this flag to get runlet in json format");
        Option<FileInfo> outputOption = OptionGenerator
            .CreateOption<FileInfo>("--output", "Save the runlet to json file", "-o");

        childCommand.AddArgument(runningRunletIdArgument);
        childCommand.AddOption(jsonOption);
        childCommand.AddOption(outputOption);

        // SetHandler supplies the lambda parameters in the order the symbols follow it: the DI
        // binder yields serviceProvider, then come the id argument, the json flag and the output
        // file.
        childCommand.SetHandler(async (serviceProvider, runningRunletId, showJson, outputToFile) =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                GetRunningRunletInfoHandler delegateHandler = new(serviceProvider, runningRunletId, showJson, outputToFile);
                await delegateHandler.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder, runningRunletIdArgument, jsonOption, outputOption);
    }

    /// <summary>
    /// Creates the top-level 'runlet' command and returns it so the other builders can attach to
    /// it.
    /// </summary>
    private static Command RunletCommand(RootCommand rootCommand)
    {
        Command runletCommand = new("runlet", "The main command for runlet");
        rootCommand.Add(runletCommand);

        return runletCommand;
    }

    private static void RestartRunletCommand(Command parentCommand)
    {
        Command childCommand = CommandGenerator.Common.Restart("Restart a running runlet in a tenant pipeline");
        parentCommand.Add(childCommand);

        Argument<string> runningRunletIdArgument = ArgumentGenerator.CreateArgument<string>("runningRunletId", "The running runlet Id to restart");
        Argument<string> pipelineIdArgument = ArgumentGenerator.Common.PipelineId("The tenant pipeline");

        // Arguments are positional in the order they are added, so the command line takes the
        // pipeline id first and the running runlet id second, even though the id argument is
        // created first.
        childCommand.AddArgument(pipelineIdArgument);
        childCommand.AddArgument(runningRunletIdArgument);

        // The symbols after the lambda must follow the parameter order, pipelineIdArgument before
        // runningRunletIdArgument; otherwise the two strings would reach the handler swapped.
        childCommand.SetHandler(async (IServiceProvider serviceProvider, string pipelineId, string runningRunletId) =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                RestartRunletHandler delegateHandler = new(serviceProvider, pipelineId, runningRunletId);
                await delegateHandler.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder, pipelineIdArgument, runningRunletIdArgument);
    }

    private static void StartRunletCommand(Command parentCommand)
    {
        Command childCommand = CommandGenerator.Common.Start("Start a running runlet in a tenant pipeline");
        parentCommand.Add(childCommand);

        Argument<string> runningRunletIdArgument = ArgumentGenerator.CreateArgument<string>("runningRunletId", "The running runlet Id to start");
        Argument<string> pipelineIdArgument = ArgumentGenerator.Common.PipelineId("The tenant pipeline");

        // Same positional order as restart: pipeline id first, then running runlet id.
        childCommand.AddArgument(pipelineIdArgument);
        childCommand.AddArgument(runningRunletIdArgument);

        childCommand.SetHandler(async (serviceProvider, pipelineId, runningRunletId) =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                StartRunletHandler delegateHandler = new(serviceProvider, pipelineId, runningRunletId);
                await delegateHandler.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder, pipelineIdArgument, runningRunletIdArgument);
    }

    private static void StopRunletCommand(Command parentCommand)
    {
        Command childCommand = CommandGenerator.Common.Stop("Stop a running runlet in a tenant pipeline");
        parentCommand.Add(childCommand);

        Argument<string> runningRunletIdArgument = ArgumentGenerator.CreateArgument<string>("runningRunletId", "The running runlet Id to stop");
        Argument<string> pipelineIdArgument = ArgumentGenerator.Common.PipelineId("The tenant pipeline");

        // Same positional order as restart: pipeline id first, then running runlet id.
        childCommand.AddArgument(pipelineIdArgument);
        childCommand.AddArgument(runningRunletIdArgument);

        childCommand.SetHandler(async (serviceProvider, pipelineId, runningRunletId) =>
        {
            // The prompt is shown before ShieldExecutor.Execute and names both ids, so the user
            // sees exactly which runlet and pipeline the stop targets.
            AnsiConsoleHelper.Confirm($"Confirm stop runlet '{runningRunletId}' in pipeline '{pipelineId}'?");
            AnsiConsole.WriteLine();

            await ShieldExecutor.Execute(async () =>
            {
                StopRunletHandler delegateHandler = new(serviceProvider, pipelineId, runningRunletId);
                await delegateHandler.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder, pipelineIdArgument, runningRunletIdArgument);
    }

    /// <summary>
    /// Creates the 'catalog' grouping command, which has no handler of its own; list and detail are
    /// added beneath it.
    /// </summary>
    private static Command CatalogCommand(Command parentCommand)
    {
        Command childCommand = new("catalog", "Runlet catalog command");
        parentCommand.Add(childCommand);

        return childCommand;
    }

    /// <summary>
    /// Deploy takes no positional arguments; its only input is the -f payload file option, and
    /// DeployRunletHandler checks that file exists before reading it.
    /// </summary>
    private static Command DeployCommand(Command parentCommand)
    {
        Command childCommand = CommandGenerator.Common.Deploy("Deploy runlet to a tenant pipeline given by the runlet payload file");
        parentCommand.Add(childCommand);

        var fileInfoOption = OptionGenerator.Common.File("Runlet payload file to deploy to a tenant", "-f", true);

        childCommand.AddOption(fileInfoOption);

        childCommand.SetHandler(async (serviceProvider, file) =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                DeployRunletHandler delegateHandler = new(serviceProvider, file);
                await delegateHandler.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder, fileInfoOption);

        return childCommand;
    }

    /// <summary>
    /// Only the DI binder is bound here, so the lambda receives just the IServiceProvider.
    /// </summary>
    private static Command CatalogListCommand(Command runletCatalogCommand)
    {
        Command childCommand = CommandGenerator.Common.List("List all available runlet names in the Blacksmith Platform catalog");
        runletCatalogCommand.Add(childCommand);

        childCommand.SetHandler(async serviceProvider =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                GetRunletMetadataListHandler delegateHandler = new(serviceProvider);
                await delegateHandler.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder);

        return childCommand;
    }

    /// <summary>
    /// Detail takes a catalog runlet name rather than a running runlet id, plus a json flag passed
    /// to GetRunletMetadataDetailHandler as showJson.
    /// </summary>
    private static void DetailCommand(Command runletCatalogCommand)
    {
        Command childCommand = CommandGenerator.Common.Detail("The runlet metadata detail");
        runletCatalogCommand.Add(childCommand);

        Argument<string> runletNameArgument = ArgumentGenerator.Common.RunletName("The name of the runlet");
        Option<bool> jsonOption = OptionGenerator.Common.Json("Set this flag to get the deployed runlet parameters/payload in json format");

        childCommand.AddArgument(runletNameArgument);
        childCommand.AddOption(jsonOption);

        childCommand.SetHandler(async (serviceProvider, runletName, showJson) =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                GetRunletMetadataDetailHandler delegateHandler = new(serviceProvider, runletName, showJson);
                await delegateHandler.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder, runletNameArgument, jsonOption);
    }

    private static void DeleteRunletDeploymentCommand(Command parentCommand)
    {
        Command childCommand = CommandGenerator.Common.Delete("Delete a runlet from a tenant's pipeline");
        parentCommand.Add(childCommand);

        // Delete uses the same positional order as start and stop: pipeline id first, then running
        // runlet id.
        Argument<string> pipelineIdArgument = ArgumentGenerator.Common.PipelineId("The pipeline id where the running runlet exists");
        Argument<string> runningRunletIdArgument = ArgumentGenerator.CreateArgument<string>("runningRunletId", "The running runlet id to target for deletion");

        childCommand.AddArgument(pipelineIdArgument);
        childCommand.AddArgument(runningRunletIdArgument);

        childCommand.SetHandler(async (serviceProvider, pipelineId, runningRunletId) =>
        {
            // Unlike the stop prompt, this prompt names only the running runlet id and not the
            // pipeline.
            AnsiConsoleHelper.Confirm($"Confirm delete running runlet id '{runningRunletId}'?");
            AnsiConsole.WriteLine();

            await ShieldExecutor.Execute(async () =>
            {
                DeleteRunletDeploymentHandler delegateHandler = new(serviceProvider, pipelineId, runningRunletId);
                await delegateHandler.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder, pipelineIdArgument, runningRunletIdArgument);
    }
}

/// <summary>
/// Plugin entry point for the runlet commands: Register adds the whole runlet tree to the given
/// root command in one call.
/// </summary>
public class CommandComponent : ICommandComponent
{
    public void Register(RootCommand rootCommand) => rootCommand.BuildCommands();
}
