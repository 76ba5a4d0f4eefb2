/*
 * Lists the tenant's datasources as a two-column table of id and display name. ExecuteAsync checks
 * for an active profile and then calls FetchDatasourcesAsync, which reads the active profile's
 * security context and requests the list. On a non-OK status, FetchDatasourcesAsync writes the
 * extracted error response itself and returns null. On OK, it parses the body's data property into
 * a dictionary whose keys are the datasource ids and whose values are their JSON objects.
 * ShowInformation then renders one row per entry, followed by a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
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

namespace Blacksmith.Cli.Commands.Datasource.Handlers
{
    public class ListTenantDatasourceHandler : ICommandHandler
    {
        private readonly IBlacksmithServiceClient _serviceClient;
        private readonly ILocalStorageService _localStorageService;

        public ListTenantDatasourceHandler(IServiceProvider serviceProvider)
        {
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
            _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        }

        public async Task ExecuteAsync()
        {
            if (!await ProfileValidator.HasActiveProfileAsync(_localStorageService)) BlacksmithCliException.ThrowNoActiveProfile();

            Dictionary<string, JsonObject>? datasources = await FetchDatasourcesAsync();
            // A null result means the error was already written by FetchDatasourcesAsync, so
            // nothing more is printed.
            if (datasources != null) ShowInformation(datasources);
        }

        private void ShowInformation(Dictionary<string, JsonObject> datasources)
        {
            var table = new Table();

            table.AddColumn("Datasource Id".BeautifyReturn("deepskyblue1", "bold"));
            table.AddColumn("Display Name".BeautifyReturn("deepskyblue1", "bold"));

            foreach (var entry in datasources)
            {
                var idMarkup = new Markup($"[rosybrown]{entry.Key}[/]");
                // An empty cell is used when the object has no displayName, so every row still has
                // two cells.
                var displayNameMarkup = new Markup("");
                if (entry.Value.ContainsKey("displayName"))
                {
                    // Markup.Escape stops brackets in a name, such as "[prod]", from being read as
                    // Spectre style tags.
                    displayNameMarkup = new Markup($"[yellow2]{Markup.Escape(entry.Value["displayName"].ToString())}[/]");
                }

                table.AddRow(idMarkup, displayNameMarkup);
            }

            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
            $"Found {datasources.Count()} datasource(s)".BeautifyLine("yellow2");
        }

        private async Task<Dictionary<string, JsonObject>?> FetchDatasourcesAsync()
        {
            var blacksmithContext = await _localStorageService.ReadTenantSecurityContextFile();
            var (_, profileSecurity) = blacksmithContext.GetActive();

            var (statusCode, responseRawMessage) = await _serviceClient.Datasource.Tenant.ListDatasourcesAsync(profileSecurity.GetProfileContext());
            // The response is extracted before the status check so that the error path has a
            // message to write.
            var response = ResponseMessageTool.Extract(statusCode, responseRawMessage, TargetHandlerOperationType.List);
            if (!statusCode.Equals(System.Net.HttpStatusCode.OK))
            {
                response.WriteResponse(statusCode);
                return null;
            }
            // On the OK path, the extracted message is replaced by a fresh parse of the raw body
            // as a ResponseMessage.
            response = JsonSerializerTool.Deserialize<ResponseMessage>(responseRawMessage);

            return response.DeserializeDataProperty<Dictionary<string, JsonObject>>();
        }
    }
}
