/*
 * Lists every pipeline in the active profile's default tenant context as a three-column
 * Spectre.Console table, then prints a count line. After the profile check, it reads the tenant
 * context file and requests the pipelines. The response body is then deserialized straight into a
 * ResponseMessage, and its Data property is deserialized into a dictionary from pipeline id to
 * PipelineInfoDto.
 */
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
using Blacksmith.ServiceClient.Abstractions;
using Blacksmith.ServiceClient.Models.Extensions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;
using Spectre.Console;

namespace Blacksmith.Cli.Commands.Pipeline.Handlers
{
    public class GetPipelineListHandler : ICommandHandler
    {
        private readonly ILocalStorageService _localStorageService;
        private readonly IBlacksmithServiceClient _serviceClient;

        public GetPipelineListHandler(IServiceProvider serviceProvider)
        {
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
            _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        }

        public async Task ExecuteAsync()
        {
            if (!(await ProfileValidator.HasActiveProfileAsync(_localStorageService)))
            {
                BlacksmithCliException.ThrowNoActiveProfile();
            }

            var blacksmithContext = await _localStorageService.ReadTenantSecurityContextFile();
            var (_, defaultTenantContext) = blacksmithContext.GetActive();
            var context = defaultTenantContext.GetDefaultContext();

            // The status is validated before the body is deserialized, so parsing only runs on a
            // 200 response.
            var (status, response) = await _serviceClient.Pipeline.GetPipelinesAsync(context);
            HttpResponseValidator.ValidateForStatusOK200(status, response);

            var responseMessage = JsonSerializerTool.Deserialize<ResponseMessage>(response);
            // The dictionary keys are the pipeline ids. Each key becomes the first column of its
            // row.
            var pipelineDetailDictionary = responseMessage.DeserializeDataProperty<Dictionary<string, PipelineInfoDto>>();

            // Create a table
            var table = new Table();

            // Add some columns
            table.AddColumn("Pipeline Id".BeautifyReturn("deepskyblue1"));
            table.AddColumn("Display Name".BeautifyReturn("deepskyblue1"));
            table.AddColumn("Description".BeautifyReturn("deepskyblue1"));

            // Add some rows
            foreach (var item in pipelineDetailDictionary)
            {
                // Every cell is escaped so that brackets in ids or text are not taken as markup.
                // Null names and descriptions are shown as empty cells.
                table.AddRow($"[green]{Markup.Escape(item.Key)}[/]", Markup.Escape(item.Value.DisplayName ?? ""), Markup.Escape(item.Value.Description ?? ""));
            }

            // Render the table to the console
            AnsiConsole.Write(table);

            // The blank line separates the table from the count. With no pipelines, only the
            // header row is drawn and the line reads "Found 0 pipeline(s)".
            AnsiConsole.WriteLine();
            ($"Found {pipelineDetailDictionary.Count()} pipeline(s)").BeautifyLine("green", "");
        }
    }
}
