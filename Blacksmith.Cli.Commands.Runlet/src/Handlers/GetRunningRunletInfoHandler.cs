/*
 * Fetches one deployed runlet by its id under the active profile and prints it as JSON or as a
 * table, then optionally writes the same JSON to a file. After the profile check and the 200
 * status check, the data property is read as a JsonObject, and that one object feeds both the
 * console output and the file. The file write happens whether or not the JSON flag is set.
 */
using Blacksmith.Cli.Commands.Pipeline.Models;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.Extensions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using Spectre.Console;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Blacksmith.Cli.Commands.Runlet.Handlers;

/// <summary>
/// Shows one running runlet, or its raw JSON; with an output file also saves the JSON there.
/// </summary>
public class GetRunningRunletInfoHandler : ICommandHandler
{
    #region Attributes
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _runningRunletId;
    private readonly bool _showJson;
    /// <summary>
    /// Null when no output file was given, in which case nothing is written.
    /// </summary>
    private readonly FileInfo? _outputToFile;
    #endregion

    #region Constructors
    public GetRunningRunletInfoHandler(IServiceProvider serviceProvider, string runningRunletId, bool showJson, FileInfo? outputToFile)
    {
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _runningRunletId = runningRunletId;
        _showJson = showJson;
        _outputToFile = outputToFile;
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

        var (httpStatusCode, serviceResponse) = await _serviceClient.Runlet.Deployment.GetRunletInfoAsync(profile.GetProfileContext(), _runningRunletId);
        HttpResponseValidator.ValidateForStatusOK200(httpStatusCode, serviceResponse);

        // Kept as a raw JsonObject so that the JSON view and the file hold every field of the
        // data, not only the members of RunningRunletModel.
        var runlet = serviceResponse.Deserialize<ResponseMessage>().DeserializeDataProperty<JsonObject>()!;

        if (_showJson)
        {
            AnsiConsole.WriteLine(runlet.ToJsonString(JsonSerializerTool.Options));
        }
        else
        {
            Table table = new();
            table.AddColumn("Running Runlet".BeautifyReturn("deepskyblue1", "bold"));
            // RunletTables takes a dictionary of the same type as PipelineDetailModel.Runlets, so
            // this single runlet is wrapped under its id. Deserializing works because the model's
            // lower-case member names match the keys in the data.
            table.RunletTables(new Dictionary<string, RunningRunletModel>
            {
                [_runningRunletId] = runlet.Deserialize<RunningRunletModel>(JsonSerializerTool.Options)!
            });
            AnsiConsole.Write(table);
        }

        // Written after the runlet is shown, as the datasource info command does.
        if (_outputToFile is not null)
        {
            // FullName gives the absolute path, which is used both for the write and for the
            // message.
            FileReaderWriterTool.WriteJson(runlet, _outputToFile.FullName);
            AnsiConsole.WriteLine();
            $"Runlet file created at {_outputToFile.FullName}".BeautifyLineEscapeMarkup("green");
        }
    }
}
