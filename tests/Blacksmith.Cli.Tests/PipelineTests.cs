/*
 * Tests for the pipeline commands: list, create, update, info, status, start/stop and delete.
 * Pipelines and runlets are set up through the platform's HTTP routes with NewPipeline and Deploy.
 * Each test checks the printed tables or key-value lines, then usually confirms the change by
 * fetching the pipeline back.
 */
using Blacksmith.Cli.Commands.Pipeline.Handlers;
using Xunit;

namespace Blacksmith.Cli.Tests;

public class PipelineTests : CliTest
{
    public PipelineTests(PlatformFixture platform) : base(platform)
    {
    }

    [Fact]
    public async Task Pipelines_lists_the_tenants_pipelines()
    {
        await UseProfile();
        var pipelineId = await NewPipeline();
        var lineId = await NewPipeline("Line [EU]");

        var output = await Run("pipelines");

        Assert.Matches($@"│ {pipelineId}\s+│ Orders\s+│ Order intake", output);
        // Only '[' needs escaping here, because a lone ']' is literal in .NET regex.
        Assert.Matches($@"│ {lineId}\s+│ Line \[EU]\s+│ Order intake", output);
        Assert.Contains("Found 2 pipeline(s)", output);
    }

    [Fact]
    public async Task Create_prints_the_new_pipeline_id()
    {
        await UseProfile();

        // The escaped quotes keep each multi-word value with brackets as a single argument.
        var output = await Run("pipeline create --display-name \"Orders [EU]\" --description \"Order intake [v2]\"");

        var pipelineId = Assert.Single((await Service(HttpMethod.Get, "pipelines"))!.AsObject()).Key;
        Assert.Matches($@"│ {pipelineId}\s+│ Orders \[EU]\s+│ Order intake \[v2]", output);
        Assert.Contains($"Pipeline Id {pipelineId} created", output);
    }

    [Fact]
    public async Task Update_changes_the_confirmed_pipeline()
    {
        await UseProfile();
        var pipelineId = await NewPipeline();

        // Update asks for confirmation, which "y\n" answers.
        Assert.Contains("Pipeline updated", await Run($"pipeline update {pipelineId} --display-name Billing --description Invoices", keys: "y\n"));

        var pipeline = await Pipeline(pipelineId);
        Assert.Equal(("Billing", "Invoices"), (pipeline["displayName"]!.ToString(), pipeline["description"]!.ToString()));
    }

    [Fact]
    public async Task Info_with_runlets_groups_them_by_canal()
    {
        await UseProfile();
        var pipelineId = await NewPipeline("Orders [EU]");
        // The http-forwarder runlet is deployed first, but the check below expects the ingress
        // tcp-listener to print before it. That shows the output is grouped by canal rather than
        // in deploy order.
        var egressId = await Deploy(pipelineId, "http-forwarder");
        var ingressId = await Deploy(pipelineId, "tcp-listener");

        var output = await Run($"pipeline info {pipelineId} -r");

        Assert.Contains($"Pipeline Id       : {pipelineId}", output);
        Assert.Contains("Display Name      : Orders [EU]", output);
        Assert.True(output.IndexOf($"tcp-listener ({ingressId})") < output.IndexOf($"http-forwarder ({egressId})"), output);
        // Without -r, info leaves the runlets out.
        Assert.DoesNotContain("tcp-listener", await Run($"pipeline info {pipelineId}"));
    }

    [Fact]
    public async Task Info_of_a_pipeline_without_runlets_says_so()
    {
        await UseProfile();

        Assert.Contains("No running runlets in the pipeline", await Run($"pipeline info {await NewPipeline()} --runlets"));
    }

    [Fact]
    public async Task Info_of_an_unknown_pipeline_shows_the_service_message()
    {
        await UseProfile();

        // The error message carries the service's text plus the HTTP status.
        Assert.Equal("Pipeline 'nope' not found (404 NotFound)",
            await Refused(() => new GetPipelineInfoHandler(Services, "nope", false).ExecuteAsync()));
    }

    [Fact]
    public async Task Status_start_and_stop_show_and_change_every_runlets_status()
    {
        await UseProfile();
        var pipelineId = await NewPipeline("Orders [EU]");
        var runletId = await Deploy(pipelineId, "tcp-listener");

        var status = await Run($"pipeline status {pipelineId}");
        Assert.Contains("Display Name  : Orders [EU]", status);
        // A freshly deployed runlet is stopped. Its row shows id, runlet name, display name, canal
        // and status.
        Assert.Matches($@"{runletId}\s+│ tcp-listener\s+│ My tcp-listener\s+│ ingress\s+│ stopped", status);

        Assert.Contains("Pipeline started successfully", await Run($"pipeline start {pipelineId}"));
        // '.' does not match a newline, so "running" has to appear on the runlet's own row.
        Assert.Matches($@"{runletId}.*│ running", await Run($"pipeline status {pipelineId}"));

        Assert.Contains("Pipeline stopped successfully", await Run($"pipeline stop {pipelineId}"));
        Assert.Matches($@"{runletId}.*│ stopped", await Run($"pipeline status {pipelineId}"));
    }

    [Fact]
    public async Task Delete_removes_a_pipeline_without_runlets()
    {
        await UseProfile();
        var pipelineId = await NewPipeline();

        Assert.Contains("Pipeline deleted successfully", await Run($"pipeline delete {pipelineId}", keys: "y\n"));
        Assert.Empty((await Service(HttpMethod.Get, "pipelines"))!.AsObject());
    }

    [Fact]
    public async Task Delete_refuses_a_pipeline_with_runlets_unless_forced()
    {
        await UseProfile();
        var pipelineId = await NewPipeline();
        await Deploy(pipelineId, "tcp-listener");

        // StartsWith is used because the refusal message continues past this sentence.
        Assert.StartsWith("Unable to delete the pipeline. There are active running runlets in it.",
            await Refused(() => new DeletePipelineHandler(Services, pipelineId, false).ExecuteAsync()));
        // After the refusal the runlet is still in place, so nothing was deleted.
        Assert.Single((await Pipeline(pipelineId))["runlets"]!.AsObject());

        // With -f the pipeline is deleted even though it holds a runlet.
        Assert.Contains("Pipeline deleted successfully", await Run($"pipeline delete {pipelineId} -f", keys: "y\n"));
        Assert.Empty((await Service(HttpMethod.Get, "pipelines"))!.AsObject());
    }

    [Fact]
    public async Task Delete_of_an_unknown_pipeline_shows_the_service_message()
    {
        await UseProfile();

        // This goes through Run, which requires exit code 0, so the not-found message is printed
        // while the command still exits successfully.
        Assert.Contains("Pipeline 'nope' not found (404 NotFound)", await Run("pipeline delete nope", keys: "y\n"));
    }
}
