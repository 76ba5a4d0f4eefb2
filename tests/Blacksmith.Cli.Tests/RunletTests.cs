/*
 * Tests for the runlet commands: catalog list and detail, deploy from a JSON file, info,
 * start/stop/restart and delete. Deployed runlets are read back from their pipeline record, and
 * the Status helper pulls one runlet's status from there.
 */
using System.Text.Json.Nodes;
using Blacksmith.Cli.Commands.Runlet.Handlers;
using Xunit;

namespace Blacksmith.Cli.Tests;

public class RunletTests : CliTest
{
    public RunletTests(PlatformFixture platform) : base(platform)
    {
    }

    /// <summary>
    /// The pipeline's "runlets" object is keyed by runlet id, and each entry carries a "status"
    /// value.
    /// </summary>
    private async Task<string> Status(string pipelineId, string runletId) =>
        (await Pipeline(pipelineId))["runlets"]![runletId]!["status"]!.ToString();

    [Fact]
    public async Task Catalog_list_shows_the_runlet_names()
    {
        await UseProfile();

        // [\s\S]* crosses rows, so the pattern also fixes the order tcp-listener, json-filter,
        // http-forwarder.
        Assert.Matches(@"│ tcp-listener\s+│[\s\S]*│ json-filter\s+│[\s\S]*│ http-forwarder\s+│", await Run("runlet catalog list"));
    }

    [Fact]
    public async Task Catalog_detail_shows_a_runlets_metadata()
    {
        await UseProfile();

        Assert.Matches(@"Canal\s+: processor[\s\S]*│ expression\s+│", await Run("runlet catalog detail json-filter"));
        Assert.Contains("\"canal\": \"processor\"", await Run("runlet catalog detail json-filter --json"));
    }

    [Fact]
    public async Task Deploy_puts_the_runlet_in_its_pipeline()
    {
        await UseProfile();
        var pipelineId = await NewPipeline();
        var file = Path.Combine(Home, "deploy.json");
        // In a $$ raw string, single braces stay literal JSON and {{pipelineId}} interpolates the
        // id.
        File.WriteAllText(file, $$"""{"runletName": "tcp-listener", "pipelineId": "{{pipelineId}}", "displayName": "Intake [EU]", "parameters": {"port": "9000"} }""");

        var output = await Run($"runlet deploy -f {file}");

        var (runletId, runlet) = Assert.Single((await Pipeline(pipelineId))["runlets"]!.AsObject());
        Assert.Contains($"Running Runlet Id   : {runletId}", output);
        Assert.Contains("Runlet Name         : Intake [EU]", output);
        // The parameter table lists pipelineId next to the runlet's own port parameter.
        Assert.Matches(@"Canal\s+: ingress[\s\S]*│ pipelineId\s+│ " + pipelineId + @"[\s\S]*│ port\s+│ 9000", output);
        Assert.Equal("Intake [EU]", runlet!["displayName"]!.ToString());
    }

    [Fact]
    public async Task Deploy_refuses_a_missing_file_and_an_unknown_runlet()
    {
        await UseProfile();
        var file = new FileInfo(Path.Combine(Home, "deploy.json"));

        // The file has not been written yet, so this first call fails on the missing file.
        Assert.Equal("Runlet deployment file does not exists in the provided path",
            await Refused(() => new DeployRunletHandler(Services, file).ExecuteAsync()));

        // The file now exists and names a real pipeline, but the runlet name is not in the
        // catalog.
        File.WriteAllText(file.FullName, $$"""{"runletName": "nope", "pipelineId": "{{await NewPipeline()}}"}""");
        Assert.Equal("Runlet 'nope' is not in the catalog (404 NotFound)",
            await Refused(() => new DeployRunletHandler(Services, new FileInfo(file.FullName)).ExecuteAsync()));
    }

    [Fact]
    public async Task Info_shows_a_running_runlet_and_saves_its_json()
    {
        await UseProfile();
        var runletId = await Deploy(await NewPipeline(), "tcp-listener");
        var file = Path.Combine(Home, "out.json");

        // A newly deployed runlet reports the status stopped.
        Assert.Matches($@"tcp-listener \({runletId}\)[\s\S]*Status\s+: stopped", await Run($"runlet info {runletId}"));
        await Run($"runlet info {runletId} --json -o {file}");

        var saved = JsonNode.Parse(File.ReadAllText(file))!;
        Assert.Equal(("tcp-listener", "ingress", "9000"), (saved["runletName"]!.ToString(), saved["canal"]!.ToString(), saved["parameters"]!["port"]!.ToString()));
    }

    [Fact]
    public async Task Start_stop_and_restart_change_the_runlets_status()
    {
        await UseProfile();
        var pipelineId = await NewPipeline();
        var runletId = await Deploy(pipelineId, "tcp-listener");

        Assert.Contains("Runlet started successfully", await Run($"runlet start {pipelineId} {runletId}"));
        Assert.Equal("running", await Status(pipelineId, runletId));

        // Only stop passes keys, because it asks for confirmation. If start or restart prompted,
        // ReadKey would throw on the empty queue.
        Assert.Contains("Runlet stopped successfully", await Run($"runlet stop {pipelineId} {runletId}", keys: "y\n"));
        Assert.Equal("stopped", await Status(pipelineId, runletId));

        Assert.Contains("Runlet restarted successfully", await Run($"runlet restart {pipelineId} {runletId}"));
        Assert.Equal("running", await Status(pipelineId, runletId));
    }

    [Fact]
    public async Task Delete_removes_the_confirmed_runlet()
    {
        await UseProfile();
        var pipelineId = await NewPipeline();
        var runletId = await Deploy(pipelineId, "tcp-listener");

        Assert.Contains("Deleted successfully", await Run($"runlet delete {pipelineId} {runletId}", keys: "y\n"));
        Assert.Empty((await Pipeline(pipelineId))["runlets"]!.AsObject());
    }

    [Fact]
    public async Task Delete_of_an_unknown_runlet_shows_the_service_message_and_status()
    {
        await UseProfile();
        var pipelineId = await NewPipeline();

        // This message ends in a period and gives only the status name in parentheses, unlike the
        // pipeline messages.
        Assert.Equal($"Running runlet 'nope' not found in pipeline '{pipelineId}'. (NotFound)",
            await Refused(() => new DeleteRunletDeploymentHandler(Services, pipelineId, "nope").ExecuteAsync()));
    }
}
