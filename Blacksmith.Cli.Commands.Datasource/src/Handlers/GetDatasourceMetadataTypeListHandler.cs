/*
 * Prints the datasource metadata types of the active profile's tenant as a one-column Spectre
 * table, followed by a count line. It first confirms an active profile exists, then reads the
 * stored tenant security context and passes the active profile's context to the service client. A
 * non-OK status is routed to ThrowUnableToGetDataRequested before the body is parsed, so the
 * parsing step is only reached on OK.
 */
using System;
using System.Linq;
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
using Console = Colorful.Console;

namespace Blacksmith.Cli.Commands.Datasource.Handlers
{
    public class GetDatasourceMetadataTypeListHandler : ICommandHandler
    {
        private readonly IBlacksmithServiceClient _serviceClient;
        private readonly ILocalStorageService _localStorageService;

        public GetDatasourceMetadataTypeListHandler(IServiceProvider serviceProvider)
        {
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
            _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        }

        public async Task ExecuteAsync()
        {
            if (!await ProfileValidator.HasActiveProfileAsync(_localStorageService)) BlacksmithCliException.ThrowNoActiveProfile();

            var blacksmithContext = await _localStorageService.ReadTenantSecurityContextFile();
            // GetActive yields a pair, and only its second item, the profile security, is needed
            // to build the request context.
            var (_, profileSecurity) = blacksmithContext.GetActive();

            var (statusCode, responseRawMessage) = await _serviceClient.Datasource.Metadata.GetDatasourceMetadataTypeListAsync(profileSecurity.GetProfileContext());

            if (statusCode != System.Net.HttpStatusCode.OK) BlacksmithCliException.ThrowUnableToGetDataRequested(statusCode);

            // The response body's data is read as a string array, and each string becomes one
            // table row.
            var typeList = JsonSerializerTool.Deserialize<ResponseMessage>(responseRawMessage).DataAsStringArray();

            var table = new Table();

            table.AddColumn("Datasource Types".BeautifyReturn("deepskyblue1"));

            foreach (var type in typeList) table.AddRow($"[green]{type}[/]");

            AnsiConsole.Write(table);
            // Console here resolves to Colorful.Console through the alias, not System.Console.
            Console.WriteLine();
            $"Found {typeList.Count()} type(s)".BeautifyLine("green");
        }
    }
}
