/*
 * Deploys a runlet from a local payload file and prints what the service created as a table.
 * ExecuteAsync checks for an active profile and that the file exists. It then reads the file text
 * and passes it as the request payload, along with the active profile's security context. The
 * response must be 201 Created before it is extracted as a JsonNode. The WriteResponse callback
 * reads the new running runlet id from Data["created"] and the display name, canal and parameters
 * from Data["runlet"], and ExtractParameterMarkups turns each parameter into a key/value markup
 * pair.
 */
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using Spectre.Console;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Blacksmith.Cli.Commands.Runlet.Handlers;

public class DeployRunletHandler : ICommandHandler
{
    #region Attributes
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly FileInfo _fileInfo;
    #endregion

    #region Constructors

    public DeployRunletHandler(IServiceProvider serviceProvider, FileInfo fileInfo)
    {
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _fileInfo = fileInfo;
    }

    #endregion

    public async Task ExecuteAsync()
    {
        bool hasProfile = await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (!hasProfile)
        {
            BlacksmithCliException.ThrowNoActiveProfile();
        }

        // Checked before any service call, so a wrong path fails locally with its own message.
        if (!_fileInfo.Exists)
        {
            throw new BlacksmithCliException("Runlet deployment file does not exists in the provided path", "red");
        }

        var context = await _localStorageService.ReadTenantSecurityContextFile();
        var (_, profile) = context.GetActive();
        SecurityContextUserId securityContext = profile.GetProfileContext();
        var requestPayload = await FileReaderWriterTool.ReadAsync(_fileInfo.FullName);

        var (httpStatusCode, serviceResponse) = await _serviceClient.Runlet.Deployment.DeployRunletAsync(securityContext, requestPayload);

        // Validation runs before extraction, so the rendering below relies on a 201 body that
        // carries both the created id and the runlet object.
        HttpResponseValidator.ValidateForStatusCreated201(httpStatusCode, serviceResponse);
        var data = ResponseMessageTool.Extract<JsonNode>(httpStatusCode, serviceResponse);

        data.WriteResponse(httpStatusCode, (obj) =>
        {
            string runningRunletId = obj.Data["created"].ToString() ?? "";

            Table table = new();
            // The outer table is fixed at 80 columns; the nested parameters table is later placed
            // inside it as a single row.
            table.Width(80);
            // The running runlet id is shown twice: once in this header column and again as the
            // first data row.
            table.AddColumn("Running Runlet Id".BeautifyReturn("deepskyblue1", "bold") + " " + runningRunletId.BeautifyReturn("yellow2"));
            table.AddEmptyRow();
            table.AddRow(new Markup("[bold deepskyblue1]Running Runlet Id   :[/] " + obj.Data["created"].ToString().BeautifyReturn("green")));

            var runletJsonObj = obj.Data["runlet"];

            // Markup.Escape lets square brackets in the display name print literally instead of
            // being parsed as Spectre markup.
            table.AddRow(new Markup("[bold deepskyblue1]Runlet Name         :[/] " + Markup.Escape(runletJsonObj["displayName"].ToString()).BeautifyReturn("green")));
            table.AddRow(new Markup("[bold deepskyblue1]Canal               :[/] " + runletJsonObj["canal"].ToString().BeautifyReturn("green")));

            table.AddEmptyRow();

            var parameters = runletJsonObj["parameters"].AsObject();

            table.AddRow("User Defined Parameters".BeautifyReturn("deepskyblue1", "bold"));

            var parametersTable = new Table()
                .AddColumn("Key".BeautifyReturn("green", "bold"))
                .AddColumn("Value".BeautifyReturn("green", "bold"));

            // These three keys are shown first in a fixed order; a missing or null value shows
            // as empty.
            ExtractParameterMarkups("displayName", parameters, out Markup parameterKeyMarkup, out Markup parameterValueMarkup);
            parametersTable.AddRow(parameterKeyMarkup, parameterValueMarkup);

            ExtractParameterMarkups("runletName", parameters, out parameterKeyMarkup, out parameterValueMarkup);
            parametersTable.AddRow(parameterKeyMarkup, parameterValueMarkup);

            ExtractParameterMarkups("pipelineId", parameters, out parameterKeyMarkup, out parameterValueMarkup);
            parametersTable.AddRow(parameterKeyMarkup, parameterValueMarkup);

            // Removing the three keys already shown keeps the loop from printing them twice;
            // AsObject returns the same node, so this also removes them from obj.Data itself.
            parameters.Remove("displayName");
            parameters.Remove("runletName");
            parameters.Remove("pipelineId");
            // The remaining keys print in the object's own order; for example, parameters
            // {displayName, runletName, pipelineId, retries} give four rows, with retries last.
            foreach (var item in parameters)
            {
                ExtractParameterMarkups(item.Key, parameters, out parameterKeyMarkup, out parameterValueMarkup);
                parametersTable.AddRow(parameterKeyMarkup, parameterValueMarkup);
            }

            table.AddRow(parametersTable);
            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
        });
    }

    /// <summary>
    /// Builds the cell pair for one parameter. The value is escaped so brackets print literally,
    /// and a missing key or a JSON null becomes an empty value cell through ?. and ?? "".
    /// </summary>
    private static void ExtractParameterMarkups(string key, JsonObject runletParameterJsonObj, out Markup parameterKeyMarkup, out Markup parameterValueMarkup)
    {
        parameterKeyMarkup = new Markup(key.BeautifyReturn("rosybrown"));
        parameterValueMarkup = new Markup(Markup.Escape(runletParameterJsonObj[key]?.ToString() ?? "").BeautifyReturn("yellow2"));
    }
}
