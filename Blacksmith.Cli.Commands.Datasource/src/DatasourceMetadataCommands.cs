/*
 * Builds a catalog command under the datasource command, with three subcommands for browsing
 * datasource catalog metadata: list all types, list the options of one type, and show the detail
 * of one type:option pair. Each handler takes an IServiceProvider from the DI binder plus any
 * bound argument or option, and runs its handler class inside ShieldExecutor.Execute.
 */
using System.CommandLine;
using Blacksmith.Cli.Commands.Datasource.Handlers;
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Supports.Tools;

namespace Blacksmith.Cli.Commands.Datasource;

internal static class DatasourceMetadataCommands
{
    internal static void Build(Command parentCommand)
    {
        // The catalog command must exist before the three builders below, because each of them
        // attaches its subcommand to it.
        var catalogCommand = DatasourceCatalogCommand(parentCommand);

        CatalogGetTypeListCommand(catalogCommand);
        CatalogGetTypeCommand(catalogCommand);
        CatalogDetailCommand(catalogCommand);
    }
    /// <summary>
    /// Returns the new catalog command so that Build can pass it on as the parent of the metadata
    /// subcommands.
    /// </summary>
    private static Command DatasourceCatalogCommand(Command datasourceCommand)
    {
        var catalogCommand = CommandGenerator.Common.Catalog("The datasource catalog");
        datasourceCommand.Add(catalogCommand);

        return catalogCommand;
    }

    private static void CatalogGetTypeListCommand(Command datasourceMetadataCommand)
    {
        var listDatasourceMetadataTypeCommand = CommandGenerator.Common.Types("List all datasource catalog types");
        datasourceMetadataCommand.Add(listDatasourceMetadataTypeCommand);

        // This command binds no arguments, so the handler only receives the service provider.
        listDatasourceMetadataTypeCommand.SetHandler(async (serviceProvider) =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                var getDatasourceMetadataTypeList = new GetDatasourceMetadataTypeListHandler(serviceProvider);
                await getDatasourceMetadataTypeList.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder);
    }

    private static void CatalogGetTypeCommand(Command datasourceMetadataCommand)
    {
        var getCatalogTypeArgument = ArgumentGenerator.Common.Type("The datasource catalog type to target");
        var getCatalogTypeCommand = CommandGenerator.Common.Type("Gets available options in a given catalog type");

        getCatalogTypeCommand.AddArgument(getCatalogTypeArgument);

        // typeName is bound from getCatalogTypeArgument and handed unchanged to the option-list
        // handler.
        getCatalogTypeCommand.SetHandler(async (serviceProvider, typeName) =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                var getDatasourceMetadataOptionList = new GetDatasourceMetadataOptionListHandler(serviceProvider, typeName);

                await getDatasourceMetadataOptionList.ExecuteAsync();
            });

        }, CliBinderBaseSingleton.Instance.DIBinder, getCatalogTypeArgument);

        datasourceMetadataCommand.Add(getCatalogTypeCommand);
    }

    private static void CatalogDetailCommand(Command datasourceMetadataCommand)
    {
        // The argument is a single "type:option" string; it is passed whole to
        // GetDatasourceMetadataOptionDetailHandler.
        var detailArgument = ArgumentGenerator.Common.Detail("The detail datasource catalog. Takes in the form of <type:option>");
        var showJsonOption = OptionGenerator.Common.Json("Set this flag to get the deployed runlet parameters/payload in json format");
        var detailCommand = CommandGenerator.Common.Detail("The datasource detail information");

        detailCommand.AddOption(showJsonOption);
        detailCommand.AddArgument(detailArgument);

        // The lambda parameters follow the binder order, detailArgument then showJsonOption, even
        // though the option was added to the command first.
        detailCommand.SetHandler(async (serviceProvider, detail, showJson) =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                var datasourceDetailHandler = new GetDatasourceMetadataOptionDetailHandler(serviceProvider, detail, showJson);

                await datasourceDetailHandler.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder, detailArgument, showJsonOption);

        datasourceMetadataCommand.Add(detailCommand);
    }
}
