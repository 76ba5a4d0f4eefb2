/*
 * Lists every runlet name in the catalog for the active profile, one per row of a single-column
 * table. It follows the same sequence as the other handlers: require an active profile, build the
 * request context from it, reject any status other than 200, then read the response data as an
 * array of strings.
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

namespace Blacksmith.Cli.Commands.Runlet.Handlers;

/// <summary>
/// Lists the runlet names in the platform catalog as a one-column table.
/// </summary>
public class GetRunletMetadataListHandler : ICommandHandler
{
    #region Attributes
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    #endregion

    #region Constructors
    public GetRunletMetadataListHandler(IServiceProvider serviceProvider)
    {
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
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

        var (httpStatusCode, serviceResponse) = await _serviceClient.Runlet.Metadata.GetRunletMetadataListAsync(profile.GetProfileContext());
        HttpResponseValidator.ValidateForStatusOK200(httpStatusCode, serviceResponse);

        // An empty array prints only the header row.
        var runletNames = serviceResponse.Deserialize<ResponseMessage>().DataAsStringArray();

        Table table = new();
        table.AddColumn("Runlet Name".BeautifyReturn("deepskyblue1", "bold"));
        // Names are escaped so that brackets in them print literally instead of being read as
        // markup.
        foreach (var runletName in runletNames) table.AddRow(Markup.Escape(runletName).BeautifyReturn("green"));

        AnsiConsole.Write(table);
    }
}
