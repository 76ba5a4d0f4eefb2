/*
 * Adds the datasource commands to the CLI root command. It creates a datasource command, fills it
 * with the catalog (metadata) and management subcommands, and also adds a separate "datasources"
 * command that lists a tenant's datasource identifiers. Every handler gets an IServiceProvider
 * through the DI binder and runs its handler class inside ShieldExecutor.Execute.
 */
using System.CommandLine;
using Blacksmith.Cli.Commands.Datasource.Handlers;
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Supports.Tools;
using Colorful;
using Spectre.Console;
using Environment = System.Environment;

namespace Blacksmith.Cli.Commands.Datasource;

internal static class BuildCommandExtension
{
    internal static void BuildCommands(this RootCommand rootCommand)
    {
        var datasourceCommand = CommandGenerator.Common.Datasource("The datasource command");
        rootCommand.Add(datasourceCommand);

        DatasourceMetadataCommands.Build(datasourceCommand);
        DatasourceManagementCommands.Build(datasourceCommand);
        // The listing command is added to the root, not to datasourceCommand, so it sits beside
        // the datasource command rather than under it.
        BuildDatasourcesCommand(rootCommand);
    }

    private static void BuildDatasourcesCommand(RootCommand rootCommand)
    {
        var datasourcesCommand =
            CommandGenerator.CreateCommand("datasources", "List all available datasource identifiers in a tenant");
        rootCommand.AddCommand(datasourcesCommand);


        // The DI binder is the only bound symbol here, so the lambda takes just the service
        // provider.
        datasourcesCommand.SetHandler(
            async (IServiceProvider serviceProvider) =>
            {
                await ShieldExecutor.Execute(async () =>
                {
                    var listTenantDatasources = new ListTenantDatasourceHandler(serviceProvider);
                    await listTenantDatasources.ExecuteAsync();
                });
            },
            CliBinderBaseSingleton.Instance.DIBinder
        );
    }
}
