/*
 * Tests for the datasource commands: catalog browsing, create, list, info, update and delete.
 * Results are checked in the printed tables and by reading records back from the platform over
 * HTTP. NewDatasource and Datasource create and fetch a sql/postgres record directly through the
 * service. Refusals are tested by calling handlers such as CreateDatasourceHandler directly, so
 * their exception messages can be compared exactly.
 */
using System.Text.Json.Nodes;
using Blacksmith.Cli.Commands.Datasource.Handlers;
using Blacksmith.Cli.Common.Handlers;
using Blacksmith.Cli.Common.Handlers.Validators;
using Xunit;

namespace Blacksmith.Cli.Tests;

public class DatasourceTests : CliTest
{
    public DatasourceTests(PlatformFixture platform) : base(platform)
    {
    }

    /// <summary>
    /// The create route returns an object keyed by the new id. The three parameters are the ones
    /// the postgres option requires, as the missing-parameter test shows.
    /// </summary>
    private async Task<string> NewDatasource(string displayName = "Main db") =>
        (await Service(HttpMethod.Post, "datasources/sql/postgres",
            new { displayName, host = "db.local", port = "5432", database = "orders" }))!.AsObject().First().Key;

    /// <summary>
    /// The null-conditional chain returns null once the record is gone, which the delete test
    /// relies on.
    /// </summary>
    private async Task<JsonObject?> Datasource(string datasourceId) =>
        (await Service(HttpMethod.Get, $"datasources/{datasourceId}"))?[datasourceId]?.AsObject();

    [Fact]
    public async Task Catalog_types_lists_the_datasource_types()
    {
        await UseProfile();

        var output = await Run("datasource catalog types");

        // Table cells are bounded by the box character │, and \s+ absorbs the padding up to the
        // column width.
        Assert.Matches(@"│ sql\s+│", output);
        Assert.Contains("Found 2 type(s)", output);
    }

    [Fact]
    public async Task Catalog_type_lists_the_options_of_a_type()
    {
        await UseProfile();

        var output = await Run("datasource catalog type sql");

        // [\s\S]* crosses line breaks, so the pattern also requires postgres to be listed before
        // mysql.
        Assert.Matches(@"│ postgres\s+│[\s\S]*│ mysql\s+│", output);
        Assert.Contains("Found 2 option(s)", output);
    }

    [Fact]
    public async Task Catalog_detail_shows_an_options_description_and_parameters()
    {
        await UseProfile();

        Assert.Matches(@"A PostgreSQL database[\s\S]*│ host\s+│ The server host", await Run("datasource catalog detail sql:postgres"));
        // The --json form prints indented JSON, with a space after each colon.
        Assert.Contains("\"description\": \"A PostgreSQL database\"", await Run("datasource catalog detail sql:postgres --json"));
    }

    [Fact]
    public async Task Catalog_detail_refuses_a_value_without_exactly_one_colon()
    {
        await UseProfile();

        // "sql" has no colon and "sql:postgres:x" has two, and both get the same refusal.
        foreach (var detail in new[] { "sql", "sql:postgres:x" })
        {
            Assert.Equal("Detail argument must take in the form of type:option format",
                await Refused(() => new GetDatasourceMetadataOptionDetailHandler(Services, detail, false).ExecuteAsync()));
        }
    }

    [Fact]
    public async Task Create_prompts_for_the_display_name_and_each_parameter()
    {
        await UseProfile();

        // The input lines answer the prompts in order: the display name, then the broker option's
        // tcpServer and topic.
        var output = await Run("datasource create -t mqtt -o broker", "Sensors\nmqtt.local:1883\nsensors/#\n");

        // A fresh tenant has no other datasources, so Single yields the one just created.
        var (datasourceId, datasource) = Assert.Single((await Service(HttpMethod.Get, "datasources"))!.AsObject());
        Assert.Contains($"│ Datasource Id  │ {datasourceId}", output);
        // The stored record lists the entered values first and then metadataType and
        // metadataOption taken from -t and -o. The whole string is compared, so property order
        // matters.
        Assert.Equal("""{"displayName":"Sensors","tcpServer":"mqtt.local:1883","topic":"sensors/#","metadataType":"mqtt","metadataOption":"broker"}""",
            datasource!.ToJsonString());
    }

    [Fact]
    public async Task Create_from_a_file_reads_the_parameters_there()
    {
        await UseProfile();
        var file = Path.Combine(Home, "ds.json");
        // Here port is a JSON number, while the prompts and the service helper supply it as text.
        File.WriteAllText(file, """{"displayName": "Main db", "host": "db.local", "port": 5432, "database": "orders"}""");

        await Run($"datasource create -t sql -o postgres -f {file}");

        var datasource = Assert.Single((await Service(HttpMethod.Get, "datasources"))!.AsObject()).Value!;
        Assert.Equal(("Main db", "5432", "postgres"), (datasource["displayName"]!.ToString(), datasource["port"]!.ToString(), datasource["metadataOption"]!.ToString()));
    }

    [Fact]
    public async Task Create_refuses_a_file_that_lacks_a_parameter_and_creates_nothing()
    {
        await UseProfile();
        var file = new FileInfo(Path.Combine(Home, "ds.json"));
        File.WriteAllText(file.FullName, """{"displayName": "Main db", "host": "db.local"}""");
        // The option's metadata is fetched first because the create handler checks the file
        // against it.
        var metadata = await new GetDatasourceMetadataDetailModelHandler(Services, "sql", "postgres").ExecuteAsync();

        // The missing names are reported in the order port, database, and the check fails before
        // anything is sent to the service.
        Assert.Equal("Found unmatched parameters: port, database. Check your datasource json file.",
            await Refused(() => new CreateDatasourceHandler(Services, "sql", "postgres", new(), metadata, file).ExecuteAsync()));
        Assert.Empty((await Service(HttpMethod.Get, "datasources"))!.AsObject());
    }

    [Fact]
    public async Task Create_stops_at_an_option_the_catalog_lacks()
    {
        await UseProfile();

        Assert.Equal("Unable to get the data requested (404 NotFound)",
            await Refused(() => new GetDatasourceMetadataDetailModelHandler(Services, "sql", "nope").ExecuteAsync()));
    }

    [Fact]
    public async Task Datasources_lists_the_tenants_datasources()
    {
        await UseProfile();
        var datasourceId = await NewDatasource();
        // Spectre markup uses square brackets, so this name checks that "[EU]" is printed
        // literally instead of being read as a style tag.
        var bracketedId = await NewDatasource("Line [EU]");

        var output = await Run("datasources");

        Assert.Matches($@"│ {datasourceId}\s+│ Main db", output);
        Assert.Matches($@"│ {bracketedId}\s+│ Line \[EU\]", output);
        Assert.Contains("Found 2 datasource(s)", output);
    }

    [Fact]
    public async Task Info_shows_a_datasource_and_saves_its_json()
    {
        await UseProfile();
        var datasourceId = await NewDatasource();
        var file = Path.Combine(Home, "out.json");

        Assert.Matches(@"│ host\s+│ db.local", await Run($"datasource info {datasourceId}"));
        // With --json and -o, the record goes to the file and the command prints where it was
        // saved.
        Assert.Contains($"Datasource file created at {file}", await Run($"datasource info {datasourceId} --json -o {file}"));

        // Both sides are reparsed before comparing, so indentation in the saved file does not
        // matter.
        Assert.Equal((await Datasource(datasourceId))!.ToJsonString(), JsonNode.Parse(File.ReadAllText(file))!.ToJsonString());
    }

    [Fact]
    public async Task Update_changes_the_given_parameters_and_keeps_a_value_holding_an_equals_sign_whole()
    {
        await UseProfile();
        var datasourceId = await NewDatasource();

        // The pair "database=orders?sslmode=require" is split at the first '=' only, so the value
        // keeps its own '='. Port is not given and stays "5432".
        Assert.Contains($"Datasource '{datasourceId}' updated", await Run($"datasource update {datasourceId} -p host=db2.local database=orders?sslmode=require"));

        var datasource = (await Datasource(datasourceId))!;
        Assert.Equal(("db2.local", "5432", "orders?sslmode=require"), (datasource["host"]!.ToString(), datasource["port"]!.ToString(), datasource["database"]!.ToString()));
    }

    [Fact]
    public async Task Update_checks_the_id_and_every_key_against_the_datasources_option()
    {
        await UseProfile();
        var datasourceId = await NewDatasource();

        // This validator reports failure through its returned tuple rather than throwing.
        var (isValid, message) = await new DatasourceIdValidatorHandler(Services).ExecuteAsync("nope");
        Assert.False(isValid);
        Assert.Equal("Datasource 'nope' not found", message.Message);

        var datasource = await new GetTenantDatasourceHandler(Services).ExecuteAsync(datasourceId);
        // The metadata comes from the record's own type and option, so keys are checked against
        // postgres. "host" passes, "bogus" fails, and so does "topic", which belongs to the mqtt
        // option.
        var metadata = await new GetDatasourceMetadataHandler(Services)
            .ExecuteAsync(datasource.Value["metadataType"]!.ToString(), datasource.Value["metadataOption"]!.ToString());
        var valid = DatasourceParametersValidator.TryValidate(metadata,
            new Dictionary<string, object> { ["host"] = "x", ["bogus"] = "1", ["topic"] = "t" }, out var errors);

        Assert.False(valid);
        Assert.Equal(new[] { "'bogus' is not a parameter of this datasource", "'topic' is not a parameter of this datasource" }, errors);
    }

    [Fact]
    public async Task Delete_removes_the_confirmed_datasource()
    {
        await UseProfile();
        var datasourceId = await NewDatasource();

        // "y\n" answers the confirmation prompt with y and Enter.
        Assert.Contains($"Datasource '{datasourceId}' deleted", await Run($"datasource delete {datasourceId}", keys: "y\n"));
        Assert.Null(await Datasource(datasourceId));
    }
}
