/*
 * Defines the create, info, update and delete subcommands under the datasource command. Each
 * handler receives an IServiceProvider from the DI binder plus its bound argument and option
 * values, and hands the work to a dedicated handler class inside ShieldExecutor.Execute. Update
 * checks the identifier, looks up the datasource's catalog type and option, and validates the
 * key=value pairs against that metadata before sending them. Create fetches the catalog metadata
 * first, then either prompts for every parameter or passes a JSON file through to the create
 * handler.
 */
using System.CommandLine;
using System.IO;
using Blacksmith.Cli.Commands.Datasource.Handlers;
using Blacksmith.Cli.Common.Handlers;
using Blacksmith.Cli.Common.Handlers.Validators;
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using Colorful;
using Spectre.Console;
using Console = Colorful.Console;
using Environment = System.Environment;

namespace Blacksmith.Cli.Commands.Datasource;

internal static class DatasourceManagementCommands
{
    /// <summary>
    /// The order of these calls only sets the order in which the subcommands are added to
    /// parentCommand.
    /// </summary>
    internal static void Build(Command parentCommand)
    {
        CreateDatasourceCommand(parentCommand);
        GetDatasourceInfoCommand(parentCommand);
        UpdateDatasourceCommand(parentCommand);
        DeleteDatasourceCommand(parentCommand);
    }

    private static void DeleteDatasourceCommand(Command parentCommand)
    {
            //Command arguments
            var datasourceIdArgument = ArgumentGenerator.CreateArgument<string>("datasourceId", "The datasource identifier for deletion");
            var deleteDatasource = CommandGenerator.Common.Delete("Delete a datasource");

            parentCommand.AddCommand(deleteDatasource);
            deleteDatasource.AddArgument(datasourceIdArgument);

            // With System.CommandLine's SetHandler, the symbols after the binder must appear in
            // the same order as the lambda parameters after the service provider: here
            // datasourceIdArgument feeds datasourceId.
            deleteDatasource.SetHandler(
                async (serviceProvider, datasourceId) =>
                {
                    // Ask confirmation before deleting datasource
                    AnsiConsoleHelper.Confirm($"Confirm delete this datasource '{datasourceId}'", false);
                    // The confirmation prompt runs before ShieldExecutor.Execute, so it is outside
                    // whatever ShieldExecutor wraps around the delete handler.
                    AnsiConsole.WriteLine();

                    await ShieldExecutor.Execute(async () =>
                    {
                        var deleteDatasourceHandler = new DeleteTenantDatasourceHandler(serviceProvider, datasourceId);
                        await deleteDatasourceHandler.ExecuteAsync();
                    });

                },
                CliBinderBaseSingleton.Instance.DIBinder,
                datasourceIdArgument
            );
        }

    /// <summary>
    /// The info command takes the datasource id as an argument, a JSON display flag and an optional
    /// output file, and passes all three unchanged to GetDatasourceInfoHandler.
    /// </summary>
    private static void GetDatasourceInfoCommand(Command parentCommand)
    {
        var datasourceInfoCommand = CommandGenerator.Common.Info("Show datasource information");
        var datasourceIdArgument = ArgumentGenerator.CreateArgument<string>("datasourceId", "The datasource identifier");
        var showPayloadOption = OptionGenerator.Common.Json("Set this flag to get the tenant datasource in json format");
        // "-o" is an alias for --output here, while the create command uses "-o" for its catalog
        // option; the two commands are separate, so the aliases do not clash.
        var saveToFileOption = OptionGenerator.CreateOption<FileInfo>("--output", "Save the datasource to json file", "-o");

        // Add argument & options
        datasourceInfoCommand.AddArgument(datasourceIdArgument);
        datasourceInfoCommand.AddOption(showPayloadOption);
        datasourceInfoCommand.AddOption(saveToFileOption);

        // Set main command handler
        datasourceInfoCommand.SetHandler(
            async (serviceProvider, datasourceId, showJson, outputToFile) =>
            {
                // The handler arguments follow the binder order: datasourceIdArgument,
                // showPayloadOption, then saveToFileOption.
                await ShieldExecutor.Execute(async () =>
                {
                    var getDatasourceInfo = new GetDatasourceInfoHandler(serviceProvider, datasourceId, showJson, outputToFile);
                    await getDatasourceInfo.ExecuteAsync();
                });

            },
            CliBinderBaseSingleton.Instance.DIBinder,
            datasourceIdArgument,
            showPayloadOption,
            saveToFileOption
        );

        // Add command to parent
        parentCommand.Add(datasourceInfoCommand);
    }

    /// <summary>
    /// Update runs in a fixed order. The id is validated, the server copy of the datasource is read
    /// to learn its catalog type and option, that catalog metadata is fetched, and only then are
    /// the user pairs checked against it and sent.
    /// </summary>
    private static void UpdateDatasourceCommand(Command parentCommand)
    {
        var datasourceParametersInString = "The specific datasource parameter(s) to update. Each parameters are separated by a space\nExamples:\n\t-p displayName=\"Datasource Display Name\" description=\"My datasource description\" tcpServer=1.2.3.4\n\t--parameters displayName=\"Datasource Display Name\" description=\"My datasource description\" tcpServer=1.2.3.4\n";
        var updateCommand = CommandGenerator.CreateCommand("update", "Update one or several parameters for a given datasource type and option");

        var datasourceIdArgument = ArgumentGenerator.CreateArgument<string>("datasourceId", "The datasourceId");
        // The option is declared as string[], so each space-separated token after -p or
        // --parameters becomes one "key=value" element.
        var datasourceParametersOption = OptionGenerator.CreateOption<string[]>("--parameters", datasourceParametersInString, "-p", true, true);
        updateCommand.AddArgument(datasourceIdArgument);
        updateCommand.AddOption(datasourceParametersOption);

        updateCommand.SetHandler(async (serviceProvider, datasourceId, updatingDatasourceParameters) =>
        {
            await ShieldExecutor.Execute(async () =>
            {
                // An invalid id stops the command here, before any metadata lookup, by throwing a
                // BlacksmithCliException built from the validator's message.
                var (isValid, message) = await new DatasourceIdValidatorHandler(serviceProvider).ExecuteAsync(datasourceId);

                if (!isValid)
                {
                    throw new BlacksmithCliException(message.Message, "red");
                }

                var serverSideDatasourceDetail = await new GetTenantDatasourceHandler(serviceProvider).ExecuteAsync(datasourceId);
                // The metadataType and metadataOption entries of the server-side detail pick the
                // catalog entry that the new values must satisfy.
                var datasourceMetadata = await new GetDatasourceMetadataHandler(serviceProvider).ExecuteAsync(serverSideDatasourceDetail.Value["metadataType"].ToString(), serverSideDatasourceDetail.Value["metadataOption"].ToString());

                var parameterDictionary = new Dictionary<string, object>();

                // A repeated key keeps its last value. A token without "=" throws on index 1.
                Array.ForEach(updatingDatasourceParameters, sourceString =>
                {
                    var keyValuePair = sourceString.Split("=", 2);
                    parameterDictionary[keyValuePair[0]] = keyValuePair[1];
                });

                // On failure, every validation error is joined with commas into one exception
                // message, and the update request is never sent.
                var validateDatasourceParams = DatasourceParametersValidator.TryValidate(datasourceMetadata, parameterDictionary, out var validationErrors);
                if (!validateDatasourceParams)
                {
                    throw new BlacksmithCliException($"Fail to validate user parameters ({string.Join(",", validationErrors)})", "red");
                }

                // All values are sent as the strings parsed above, keyed by parameter name.
                var updateDatasourceParams = new UpdateDatasourceParametersHandler(serviceProvider, datasourceId, parameterDictionary);
                await updateDatasourceParams.ExecuteAsync();
            });
        }, CliBinderBaseSingleton.Instance.DIBinder, datasourceIdArgument, datasourceParametersOption);

        parentCommand.AddCommand(updateCommand);
    }

    /// <summary>
    /// Create requires a catalog type (-t) and option (-o); the JSON file (-f) is optional and
    /// decides whether the user is prompted for values.
    /// </summary>
    private static void CreateDatasourceCommand(Command parentCommand)
    {
        // Sub command options & arguments
        var datasourceType = OptionGenerator.Common.Type("The datasource catalog type to target", "-t", true);
        var datasourceOption = OptionGenerator.Common.Option("The datasource catalog option that belongs to a particular type to target", "-o", true);
        var jsonFilePayload = OptionGenerator.Common.File("The json file to read from", "-f", false);

        var createCommand = CommandGenerator.Common.Create("Create a datasource command");

        parentCommand.AddCommand(createCommand);
        createCommand.AddOption(datasourceType);
        createCommand.AddOption(datasourceOption);
        createCommand.AddOption(jsonFilePayload);

        createCommand.SetHandler(
        async (serviceProvider, dsType, dsOption, jsonFile) =>
        {
            // A file path that does not exist ends the process with exit code 1 before any
            // metadata request is made; a missing -f skips this check.
            if (jsonFile != null && !jsonFile.Exists)
            {
                "Invalid json file path".BeautifyLine("red");

                AnsiConsole.WriteLine();
                Environment.Exit(1);
            }

            DatasourceMetadataDto? metadata = null;

            // Assigning metadata inside the lambda makes the fetched catalog entry available to
            // the display and prompt steps below.
            await ShieldExecutor.Execute(async () =>
            {
                var getMetadataDetail = new Blacksmith.Cli.Commands.Datasource.Handlers.GetDatasourceMetadataDetailModelHandler(serviceProvider, dsType, dsOption);
                metadata = await getMetadataDetail.ExecuteAsync();
            }, ProgressType.Share);


            "Datasource Metadata   : ".Beautify(darkFormatter: "darkgoldenrod");
            $"{dsType} : {dsOption}".BeautifyLine(darkFormatter: "deepskyblue1");

            "Description           : ".Beautify(darkFormatter: "darkgoldenrod");
            (metadata.Description ?? "").BeautifyLine(darkFormatter: "deepskyblue1");

            AnsiConsole.WriteLine();

            // This dictionary stays empty when a JSON file is given; in that case the file is
            // passed to the create handler instead.
            var assignedMetadataParams = new Dictionary<string, object>();

            if (jsonFile == null)
            {
                // The display name is asked for first, whatever its position among the other
                // parameters.
                if (metadata.Parameters.ContainsKey("displayName"))
                {
                    Console.Write($"Enter datasource display name : ");
                    var displayNameParameterValue = Console.ReadLine();
                    assignedMetadataParams["displayName"] = displayNameParameterValue;

                    // Removing displayName means the loop below does not prompt for it a second
                    // time.
                    metadata.Parameters.Remove("displayName");
                }

                // Each remaining catalog parameter is prompted in the metadata's enumeration
                // order, and the raw console input is stored as its value.
                foreach (var parameter in metadata.Parameters)
                {
                    Console.Write($"Enter {parameter.Key}: ");
                    var parameterValue = Console.ReadLine();
                    assignedMetadataParams[parameter.Key] = parameterValue;
                }
            }

            await ShieldExecutor.Execute(async () =>
            {
                // The create handler gets both the prompted values and the metadata, together with
                // the file, which may be null.
                var createDatasourceHandler = new CreateDatasourceHandler(serviceProvider, dsType, dsOption, assignedMetadataParams, metadata, jsonFile);
                await createDatasourceHandler.ExecuteAsync();
            }, ProgressType.Share);

        }, CliBinderBaseSingleton.Instance.DIBinder, datasourceType, datasourceOption, jsonFilePayload);
    }
}
