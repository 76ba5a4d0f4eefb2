/*
 * Fetches one pipeline's basic information for the active profile's default tenant context and
 * prints its id, display name and description as a Spectre.Console table. ExecuteAsync checks the
 * profile and the id, reads the tenant context file, calls the service and validates the status.
 * It then passes the extracted message to ConvertToModel, whose id and DTO feed
 * PrettyPipelineBasicInfo. GetRunningRunlets, RunletTable and CreateRowFor build nested per-runlet
 * tables from a PipelineDetailModel, and CreateRowFor removes from the model's parameter
 * dictionary each entry it prints.
 */
using Blacksmith.Cli.Commands.Pipeline.Models;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Exceptions.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.Common.Extensions;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using Spectre.Console;
using System.Text.Json;

namespace Blacksmith.Cli.Commands.Pipeline.Handlers
{
    /// <summary>
    /// The attribute is marked as an error, so any code that references this class fails to
    /// compile; its message points to GetPipelineInfoHandler.
    /// </summary>
    [Obsolete("This handler is now retired. Use GetPipelineInfoHandler class instead", error: true)]
    public class GetPipelineBasicInfoHandler : ICommandHandler
    {
        private readonly IBlacksmithServiceClient _serviceClient;
        private readonly ILocalStorageService _localStorageService;
        private readonly string _pipelineId;

        public GetPipelineBasicInfoHandler(IServiceProvider serviceProvider, string pipelineId)
        {
            _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
            _pipelineId = pipelineId;
        }

        public async Task ExecuteAsync()
        {
            if (!(await ProfileValidator.HasActiveProfileAsync(_localStorageService)))
            {
                BlacksmithCliException.ThrowNoActiveProfile();
            }

            // Blank or whitespace-only ids are rejected here, before the context file is read or
            // the service is called.
            if (string.IsNullOrWhiteSpace(_pipelineId))
            {
                throw new BlacksmithCliException("Pipeline id was not set. Operation aborted", "red");
            }

            var blacksmithContext = await _localStorageService.ReadTenantSecurityContextFile();
            // Only the tenant context of the active entry is used; its default context is what the
            // service call receives.
            var (_, defaultTenantContext) = blacksmithContext.GetActive();
            var context = defaultTenantContext.GetDefaultContext();

            var (status, response) = await _serviceClient.Pipeline.GetPipelineBasicInfoAsync(context, _pipelineId);
            // The status is checked against 200 before the body is extracted and parsed.
            HttpResponseValidator.ValidateForStatusOK200(status, response);
            var responseMessage = ResponseMessageTool.Extract(status, response, TargetHandlerOperationType.ApiGetTenantPipeline);
            var (pipelineId, pipelineBasicInfo) = ConvertToModel<PipelineInfoDto>(responseMessage);

            PrettyPipelineBasicInfo(pipelineId, pipelineBasicInfo);
        }

        /// <summary>
        /// Expects Data to be a JSON object keyed by pipeline id, with the pipeline's fields as the
        /// value. For {"p1": {"displayName": "A"}} it returns ("p1", a TModel whose display name is
        /// "A").
        /// </summary>
        private static (string pipelineId, TModel raw) ConvertToModel<TModel>(ResponseMessage responseMessage) where TModel : class, new()
        {
            var dataElement = (JsonElement)responseMessage.Data;
            // With System.Text.Json, values deserialized as object come back as JsonElement, which
            // is why the value is cast to JsonElement below.
            var metadataList = JsonSerializer.Deserialize<Dictionary<string, object>>(dataElement.ToString());

            // Only the first entry is read. An empty object makes First throw
            // InvalidOperationException, and with several entries the others are ignored.
            var pipelineId = metadataList!.First().Key;
            var pipelineInfo = (JsonElement)metadataList!.First().Value;
            var pipelineBasicInfo = JsonSerializer.Deserialize<TModel>(pipelineInfo.ToString());

            return (pipelineId, pipelineBasicInfo!);
        }

        private void PrettyPipelineBasicInfo(string pipelineId, PipelineInfoDto pipelineBasicInfo)
        {
            var table = new Table();
            table.AddColumn("Pipeline Detail".BeautifyReturn("deepskyblue1", "bold"));
            table.AddEmptyRow();

            // Pipeline Info
            table.AddRow($"[bold deepskyblue1]Pipeline Id[/]       : {pipelineId.BeautifyReturn("green")}");
            table.AddEmptyRow();
            table.AddRow($"[bold deepskyblue1]Display Name[/]      : {pipelineBasicInfo.DisplayName.BeautifyReturn("green")}");
            table.AddRow($"[bold deepskyblue1]Description[/]       : {pipelineBasicInfo.Description.BeautifyReturn("green")}");
            table.AddEmptyRow();

            AnsiConsole.Write(table);

        }

        /// <summary>
        /// Keeps the runlets whose lowercased canal equals the given canal and appends their tables
        /// to runletsTable, followed by an empty row. The argument must be lowercase to match
        /// anything.
        /// </summary>
        private static void GetRunningRunlets(PipelineDetailModel pipelineDetailModel, Table runletsTable, string canal, Color color)
        {
            try
            {
                // A runlet whose canal is null throws inside this filter, and the empty catch then
                // drops the whole group, including the trailing empty row.
                var runningRunlets = pipelineDetailModel.Runlets
                    .Where(x => x.Value.canal.ToLower().Equals(canal))
                    .ToDictionary(x => x.Key, x => x.Value);

                RunletTable(runletsTable, runningRunlets, color);

                runletsTable.AddEmptyRow();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one 70-wide bordered table per runlet, each with a name and key header, its display
        /// name and canal, and a nested parameter table, all drawn in the given colour.
        /// </summary>
        private static void RunletTable(Table runletsTable, Dictionary<string, RunningRunletModel> runningRunlets, Color color)
        {
            foreach (var runletInfo in runningRunlets)
            {
                var runletInfoTable = new Table();
                runletInfoTable.BorderColor(color);
                runletInfoTable.Width = 70;
                runletInfoTable.AddColumn($"{$"{runletInfo.Value.runletName} ({runletInfo.Key})".BeautifyReturn(color.ToMarkup(), "bold")}");
                runletInfoTable.AddEmptyRow();
                runletInfoTable.AddRow($"Display Name   : [{color.ToMarkup()}]{runletInfo.Value.displayName}[/]");
                runletInfoTable.AddRow($"Canal          : [{color.ToMarkup()}]{runletInfo.Value.canal}[/]");
                runletInfoTable.AddEmptyRow();

                var parametersTable = new Table();
                parametersTable.BorderColor(color);
                parametersTable.AddColumn("Parameter");
                parametersTable.AddColumn("Value");
                // These four calls must run before the loop below: each removes the entry it
                // prints, so those keys appear first and in this order, and are not printed again
                // by the loop. Removing entries inside the loop would break the enumeration.
                CreateRowFor("runletName", runletInfo, parametersTable, color);
                CreateRowFor("displayName", runletInfo, parametersTable, color);
                CreateRowFor("pipelineId", runletInfo, parametersTable, color);
                CreateRowFor("sourceRunningRunletiId", runletInfo, parametersTable, color);
                // Any parameter left here, including one of the four keys whose value was not a
                // JsonElement, is printed with ToString.
                foreach (var parameter in runletInfo.Value.parameters)
                {
                    var paramNameMarkup = new Markup($"[{color.ToMarkup()}]{parameter.Key}[/]");
                    var paramValueMarkup = new Markup($"[{color.ToMarkup()}]{parameter.Value.ToString()}[/]");
                    parametersTable.AddRow(paramNameMarkup, paramValueMarkup);
                }
                runletInfoTable.AddRow(parametersTable);

                runletsTable.AddRow(runletInfoTable);
            }
        }

        /// <summary>
        /// Prints the key and its value only when the key exists and holds a JsonElement. Otherwise
        /// it adds nothing and leaves the entry in place.
        /// </summary>
        private static void CreateRowFor(string key, KeyValuePair<string, RunningRunletModel> runningRunletInfo, Table runletInfoTable, Color color)
        {
            object keyValue = null;
            var foundKey = runningRunletInfo.Value.parameters.TryGetValue(key, out keyValue);
            if(foundKey && keyValue is JsonElement)
            {
                var keyValueAsString = keyValue.JsonElementToString();

                var keyMarkup = new Markup($"[{color.ToMarkup()}]{key}[/]");
                var keyStringValueMarkup = new Markup($"[{color.ToMarkup()}]{keyValueAsString}[/]");
                runletInfoTable.AddRow(keyMarkup, keyStringValueMarkup);

                // The removal changes the runlet model's own parameters dictionary, so a second
                // pass over the same model would no longer find this key.
                runningRunletInfo.Value.parameters.Remove(key);
            }
        }
    }
}
