/*
 * Fetches the catalog metadata of one runlet by name under the active profile and prints it either
 * as JSON or as a Spectre.Console table. ExecuteAsync runs the steps in order: check for an active
 * profile, build the request context from it, call the service, and reject any status other than
 * 200 before deserializing. The constructor only resolves services and stores its arguments, so
 * nothing is read or sent until ExecuteAsync runs.
 */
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
using System.Text.Json.Nodes;

namespace Blacksmith.Cli.Commands.Runlet.Handlers;

/// <summary>
/// Shows one catalog runlet's metadata (canal, description, parameters), or its raw JSON.
/// </summary>
public class GetRunletMetadataDetailHandler : ICommandHandler
{
    #region Attributes
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _runletName;
    private readonly bool _showJson;
    #endregion

    #region Constructors
    public GetRunletMetadataDetailHandler(IServiceProvider serviceProvider, string runletName, bool showJson)
    {
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _runletName = runletName;
        _showJson = showJson;
    }
    #endregion

    public async Task ExecuteAsync()
    {
        // ThrowNoActiveProfile never returns, so the lines below run only when some stored profile
        // is active, and GetActive then finds that profile rather than an empty pair.
        bool hasProfile = await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (!hasProfile)
        {
            BlacksmithCliException.ThrowNoActiveProfile();
        }

        var context = await _localStorageService.ReadTenantSecurityContextFile();
        var (_, profile) = context.GetActive();

        var (httpStatusCode, serviceResponse) = await _serviceClient.Runlet.Metadata.GetRunletMetadataDetailAsync(profile.GetProfileContext(), _runletName);
        // Any status other than 200 throws a ServiceResponseException carrying the service's
        // message, so only a successful body reaches deserialization.
        HttpResponseValidator.ValidateForStatusOK200(httpStatusCode, serviceResponse);

        // The data is keyed by runlet name; its one entry is the runlet's metadata.
        var metadata = serviceResponse.Deserialize<ResponseMessage>().DeserializeDataProperty<Dictionary<string, JsonObject>>()!.First();

        if (_showJson)
        {
            AnsiConsole.WriteLine(metadata.Value.ToJsonString(JsonSerializerTool.Options));
            return;
        }

        Table table = new();
        // Markup.Escape keeps square brackets in the runlet name from being parsed as Spectre
        // markup.
        table.AddColumn("Runlet Name".BeautifyReturn("deepskyblue1", "bold") + " " + Markup.Escape(metadata.Key).BeautifyReturn("yellow2"));
        // A missing "canal" or "description" key yields null from the indexer, which is shown as
        // an empty value instead of failing.
        table.AddRow(new Markup("[bold deepskyblue1]Canal       :[/] " + Markup.Escape(metadata.Value["canal"]?.ToString() ?? "").BeautifyReturn("green")));
        table.AddRow(new Markup("[bold deepskyblue1]Description :[/] " + Markup.Escape(metadata.Value["description"]?.ToString() ?? "").BeautifyReturn("green")));

        var parametersTable = new Table()
            .AddColumn("Parameter".BeautifyReturn("green", "bold"))
            .AddColumn("Description".BeautifyReturn("green", "bold"));
        // A runlet without "parameters" loops over an empty JsonObject, so the nested table keeps
        // only its headers. Otherwise each parameter becomes one row holding its name and
        // description.
        foreach (var (key, value) in metadata.Value["parameters"]?.AsObject() ?? new JsonObject())
        {
            parametersTable.AddRow(new Text(key, new Style(Color.RosyBrown)), new Text(value?.ToString() ?? "", new Style(Color.Yellow2)));
        }

        // The parameters table is nested as the last row of the outer table.
        table.AddRow(parametersTable);
        AnsiConsole.Write(table);
    }
}
