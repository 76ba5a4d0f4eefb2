/*
 * Fetches a pipeline's details for the active profile's default tenant context and prints them as
 * a Spectre.Console table. When showRunlets is set, it also prints nested tables of the pipeline's
 * runlets. ExecuteAsync validates the profile and id, reads the tenant context file, calls the
 * service, checks for status 200 and converts the extracted message into a pipeline id and
 * PipelineDetailModel. PrettyPipelineDetail then builds the table and calls GetRunningRunlets once
 * per canal. GetRunningRunlets filters the runlets and delegates rendering to the RunletTables
 * extension.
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
using Blacksmith.Cli.Models.Extensions;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using Spectre.Console;
using System.Text.Json;

namespace Blacksmith.Cli.Commands.Pipeline.Handlers
{
    public class GetPipelineInfoHandler : ICommandHandler
    {
        private readonly IBlacksmithServiceClient _serviceClient;
        private readonly ILocalStorageService _localStorageService;
        private readonly string _pipelineId;
        private readonly bool _showRunlets;

        /// <summary>
        /// showRunlets only decides whether the runlet section is built. The same detail request is
        /// sent either way.
        /// </summary>
        public GetPipelineInfoHandler(IServiceProvider serviceProvider, string pipelineId, bool showRunlets)
        {
            _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
            _pipelineId = pipelineId;
            _showRunlets = showRunlets;
        }

        public async Task ExecuteAsync()
        {
            if (!(await ProfileValidator.HasActiveProfileAsync(_localStorageService)))
            {
                BlacksmithCliException.ThrowNoActiveProfile();
            }

            // The id is checked before any file or network access, so a blank id never reaches the
            // service.
            if (string.IsNullOrWhiteSpace(_pipelineId))
            {
                throw new BlacksmithCliException("Pipeline id was not set. Operation aborted", "red");
            }

            var blacksmithContext = await _localStorageService.ReadTenantSecurityContextFile();
            var (_, defaultTenantContext) = blacksmithContext.GetActive();
            var context = defaultTenantContext.GetDefaultContext();
            
            var (status, response) = await _serviceClient.Pipeline.GetPipelineDetailAsync(context, _pipelineId);
            HttpResponseValidator.ValidateForStatusOK200(status, response);
            var responseMessage = ResponseMessageTool.Extract(status, response, TargetHandlerOperationType.ApiGetTenantPipeline);
            var (pipelineId, pipelineDetailModel) = responseMessage.ConvertToPipelineDetailModel();

            PrettyPipelineDetail(pipelineId, pipelineDetailModel);
        }

        private void PrettyPipelineDetail(string pipelineId, PipelineDetailModel pipelineDetailModel)
        {
            var table = new Table();
            table.AddColumn("Pipeline Detail".BeautifyReturn("deepskyblue1", "bold"));
            table.AddEmptyRow();

            // Pipeline Info
            table.AddRow($"[bold deepskyblue1]Pipeline Id[/]       : {pipelineId.BeautifyReturn("green")}");
            table.AddEmptyRow();
            // Escaping stops square brackets in user text from being read as Spectre markup. A
            // null value is replaced by an empty string first, because Markup.Escape is given a
            // string.
            table.AddRow($"[bold deepskyblue1]Display Name[/]      : {Markup.Escape(pipelineDetailModel.DisplayName ?? "").BeautifyReturn("green")}");
            table.AddRow($"[bold deepskyblue1]Description[/]       : {Markup.Escape(pipelineDetailModel.Description ?? "").BeautifyReturn("green")}");
            table.AddEmptyRow();

            if(_showRunlets)
            {
                // Runlets
                var runletsTable = new Table();
                runletsTable.AddColumn("Runlets".BeautifyReturn("deepskyblue1", "bold"));

                // A null or empty runlet collection gets a single notice row instead of the three
                // canal groups.
                if(pipelineDetailModel.Runlets == null || pipelineDetailModel.Runlets.Count == 0)
                {
                    runletsTable.AddRow($"[yellow2]No running runlets in the pipeline[/]");
                    table.AddRow(runletsTable);
                }
                else
                {
                    // Groups are rendered in this fixed order: ingress, processor, egress. Runlets
                    // whose canal is none of these three values are not shown at all.
                    GetRunningRunlets(pipelineDetailModel, runletsTable, "ingress");
                    GetRunningRunlets(pipelineDetailModel, runletsTable, "processor");
                    GetRunningRunlets(pipelineDetailModel, runletsTable, "egress");
                    // The runlets table is nested as one row of the outer table, so the whole
                    // output is written by the single AnsiConsole.Write call.
                    table.AddRow(runletsTable);
                }
            }

            AnsiConsole.Write(table);
        }

        /// <summary>
        /// The comparison lowercases the runlet's canal but not the argument, so the argument has
        /// to be lowercase. A runlet without a canal matches no group. Any exception is swallowed
        /// and that group is omitted.
        /// </summary>
        private static void GetRunningRunlets(PipelineDetailModel pipelineDetailModel, Table runletsTable, string canal)
        {
            try
            {
                var runningRunlets = pipelineDetailModel.Runlets
                    .Where(x => x.Value.canal?.ToLower().Equals(canal) == true)
                    .ToDictionary(x => x.Key, x => x.Value);

                // An empty filter result still reaches RunletTables and still adds the empty row,
                // so each group adds a blank row even when it has no runlets.
                runletsTable.RunletTables(runningRunlets);
                runletsTable.AddEmptyRow();
            }
            catch
            {
            }
        }
    }
}
