/*
 * Shows the status of one pipeline and its runlets for the active profile. ExecuteAsync first
 * requires an active profile and a non-blank pipeline id. It then reads the stored tenant security
 * context and takes two contexts from the active entry: the default context for the pipeline
 * detail request and the profile context for each runlet request. Each runlet entry in the
 * pipeline detail is overwritten with the info fetched for it. Only after that loop does
 * PrettyRunletsSimpleInfo render the pipeline header and the runlet table to the console.
 */
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Core.Validation;
using Blacksmith.Cli.Models.Extensions;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Abstractions;
using Spectre.Console;

namespace Blacksmith.Cli.Commands.Pipeline.Handlers;

/// <summary>
/// A handler instance serves one command call; the constructor sets all three fields and only
/// ExecuteAsync reads them.
/// </summary>
public class GetPipelineStatusHandler : ICommandHandler
{
    private readonly IBlacksmithServiceClient _serviceClient;
    private readonly ILocalStorageService _localStorageService;
    private readonly string _pipelineId;

    public GetPipelineStatusHandler(IServiceProvider serviceProvider, string pipelineId)
    {
        _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
        _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        _pipelineId = pipelineId;
    }

    public async Task ExecuteAsync()
    {
        //Check has active profile
        var hasActiveProfile = await ProfileValidator.HasActiveProfileAsync(_localStorageService);
        if (!hasActiveProfile) Core.Exceptions.BlacksmithCliException.ThrowNoActiveProfile();

        //Check blacksmith pipeline id parameter
        if (string.IsNullOrWhiteSpace(_pipelineId)) throw new Core.Exceptions.BlacksmithCliException("Pipeline id was not set. Operation aborted", "red");

        //Read context file
        var blacksmithContext = await _localStorageService.ReadTenantSecurityContextFile();

        // Only the security context half of the active entry is used; the first element of the
        // tuple is discarded.
        var (_, activeSecurityContext) = blacksmithContext.GetActive();

        // The pipeline detail request below uses this default context, while each runlet request
        // uses the profile context, so the two lookups go out under different contexts.
        var defaultContext = activeSecurityContext.GetDefaultContext();
        var securityContextUser = activeSecurityContext.GetProfileContext(); //Top level control role

        //Get pipeline info
        var (statusCode, responseStr) = await _serviceClient.Pipeline.GetPipelineDetailAsync(defaultContext, _pipelineId);
        //Validate HttpResponseMessage
        HttpResponseValidator.ValidateForStatusOK200(statusCode, responseStr);

        //Extract data
        var responseMessageData = ResponseMessageTool.Extract(statusCode, responseStr);
        // The pipeline id printed later is the one taken from the response, not the _pipelineId
        // argument.
        var (pipelineId, pipelineDetailModel) = responseMessageData.ConvertToPipelineDetailModel();

        //Get running runlets
        foreach (var runletKvp in pipelineDetailModel.Runlets)
        {
            // The runlet requests run one per key and are awaited in turn, so a pipeline with 3
            // runlets makes 4 service calls in total, counting the detail request.
            var (runletInfoResponseMessageStatusCode, runletResponseStr) = await _serviceClient.Runlet.Deployment.GetRunletInfoAsync(securityContextUser, runletKvp.Key);
            var runletInfoResponseMessageData = ResponseMessageTool.Extract<Models.RunningRunletModel>(runletInfoResponseMessageStatusCode, runletResponseStr);

            // The key keeps its place in the dictionary but its value becomes the fetched runlet
            // data, so the rendered table shows that data rather than what the pipeline detail
            // returned.
            pipelineDetailModel.Runlets[runletKvp.Key] = runletInfoResponseMessageData.Data;
        }

        //Pretty output
        PrettyRunletsSimpleInfo(pipelineId, pipelineDetailModel);
    }

    /// <summary>
    /// Uses a one-column table with headers and footers hidden as a layout frame. It holds a title,
    /// a blank row, three labelled lines, another blank row, and then the nested runlets table as
    /// the last row, and the whole frame is written once at the end.
    /// </summary>
    private static void PrettyRunletsSimpleInfo(string pipelineId, Models.PipelineDetailModel pipelineDetailModel)
    {
        var result = new Table();
        result.ShowFooters = false;
        result.ShowHeaders = false;
        result.AddColumn("");
        var markup = new Markup($"[bold deepskyblue1]Pipeline's Runlets Status[/]");
        result.AddRow(markup.LeftAligned());
        result.AddEmptyRow();
        var pipelineIdMarkup = new Markup($"[{Color.White.ToMarkup()}]PipelineId    : {pipelineId.BeautifyReturn()} [/]");
        result.AddRow(pipelineIdMarkup);
        // Display name and description are escaped because Spectre reads square brackets as
        // markup; a null becomes an empty string, so the label still prints.
        var pipelineDisplayNameMarkup = new Markup($"[{Color.White.ToMarkup()}]Display Name  : {Markup.Escape(pipelineDetailModel.DisplayName ?? "").BeautifyReturn()} [/]");
        result.AddRow(pipelineDisplayNameMarkup);
        var pipelineDescriptionMarkup = new Markup($"[{Color.White.ToMarkup()}]Description   : {Markup.Escape(pipelineDetailModel.Description ?? "").BeautifyReturn()} [/]");
        result.AddRow(pipelineDescriptionMarkup);
        result.AddEmptyRow();

        //Pretty format for Runlets
        var runletsTable = UITables.RunletsSimpleTable(pipelineDetailModel.Runlets);

        //Append to main table
        result.AddRow(runletsTable);

        //Write
        AnsiConsole.Write(result);
    }

    private static void GetRunningRunlets(Models.PipelineDetailModel pipelineDetailModel, Table runletsTable, string canal)
    {
        try
        {
            var addedRunlets = pipelineDetailModel.Runlets.Where(x => x.Value.canal.ToLower().Equals(canal)).ToDictionary(x => x.Key, x => x.Value);
            UITables.RunletTables(runletsTable, addedRunlets);
            runletsTable.AddEmptyRow();
        }
        catch
        {
            // ignored
        }
    }
}
