/*
 * Shared scaffolding for the CLI tests. A collection fixture starts one in-process platform web
 * app on a loopback port and publishes its address in BLACKSMITH_SERVICE_URL. Each test instance
 * gets its own temporary HOME, a random tenant id and a freshly built service provider. Tests
 * drive the program through Run, which swaps Console and Spectre's AnsiConsole for in-memory ones,
 * or call handlers directly and catch BlacksmithCliException through Refused. Service,
 * NewPipeline, Deploy and Pipeline call the platform's HTTP routes as the same tenant, so tests
 * can arrange data and check results without the CLI.
 */
using System.CommandLine;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Models;
using Blacksmith.Platform.StandIn;
using Microsoft.AspNetCore.Builder;
using Spectre.Console;
using Spectre.Console.Rendering;
using Xunit;

namespace Blacksmith.Cli.Tests;

/// <summary>
/// Parallel runs are disabled because Run replaces process-wide state: Console.In and Console.Out,
/// AnsiConsole.Console, HOME and the binder singleton's provider. Two tests running at once would
/// read each other's input and write into each other's output.
/// </summary>
[CollectionDefinition("cli", DisableParallelization = true)]
public class CliCollection : ICollectionFixture<PlatformFixture>
{
}

/// <summary>The platform stand-in on a free loopback port, named by BLACKSMITH_SERVICE_URL.</summary>
public sealed class PlatformFixture : IAsyncLifetime
{
    /// <summary>
    /// The null! suppression holds because xunit calls InitializeAsync before any test reads the
    /// fixture.
    /// </summary>
    private WebApplication _platform = null!;

    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, so the real address can only be read from Urls
        // after StartAsync. Logging at Warning keeps per-request log lines out of the test output.
        _platform = PlatformStandIn.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        await _platform.StartAsync();
        // This is set once for the whole collection, and Http below uses the same first URL, so
        // CLI calls and direct calls reach one server.
        Environment.SetEnvironmentVariable("BLACKSMITH_SERVICE_URL", _platform.Urls.First());
        Http = new HttpClient { BaseAddress = new Uri(_platform.Urls.First()) };
    }

    public async Task DisposeAsync() => await _platform.DisposeAsync();
}

/// <summary>
/// Runs command lines through the program's own root command and service provider, with HOME in a
/// new folder and a tenant of its own on the stand-in.
/// </summary>
[Collection("cli")]
public abstract class CliTest : IDisposable
{
    protected readonly PlatformFixture Platform;
    /// <summary>
    /// xunit builds a new instance for every test method, so these initializers give each test its
    /// own folder, tenant and provider.
    /// </summary>
    protected readonly string Home = Directory.CreateTempSubdirectory("blacksmith-").FullName;
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, and [..8] keeps the first eight,
    /// producing an id such as "tenant-3f9a1c07".
    /// </summary>
    protected readonly string TenantId = "tenant-" + Guid.NewGuid().ToString("N")[..8];
    protected readonly IServiceProvider Services = Program.BuildServiceProvider();

    protected CliTest(PlatformFixture platform)
    {
        Platform = platform;
        // HOME is set before anything touches profile storage, so profile files land under
        // Home/.blacksmith, the folder the profile path test expects.
        Environment.SetEnvironmentVariable("HOME", Home);
        // The binders resolve services through this singleton, so it is pointed at this test's
        // provider rather than one left over from an earlier test.
        CliBinderBaseSingleton.Instance.ServiceProvider = Services;
    }

    /// <summary>
    /// The recursive delete also removes the profiles file and any JSON files the test wrote into
    /// Home.
    /// </summary>
    public void Dispose() => Directory.Delete(Home, true);

    protected ILocalStorageService Storage => Services.CustomGetService<ILocalStorageService>();

    /// <summary>
    /// Runs one command line to its end and returns what it printed. <paramref name="input"/> answers
    /// the plain prompts; <paramref name="keys"/> the Spectre prompts ('\n' is Enter, '↓' Down).
    /// </summary>
    protected async Task<string> Run(string commandLine, string input = "", string keys = "")
    {
        // All plain Console writes and Spectre renders go into one StringWriter, so assertions see
        // them in the order they were printed.
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        AnsiConsole.Console = new TestConsole(output, keys);

        // InvokeAsync splits the string into tokens the way a shell would, so an escaped quoted
        // value such as "Orders [EU]" stays a single argument.
        var exitCode = await Program.BuildRootCommand().InvokeAsync(commandLine);

        // This strips ANSI CSI sequences (ESC, '[', digits/';'/'?', one letter); for example
        // "\x1b[1mId\x1b[0m" becomes "Id". TestConsole forces ANSI on, so without this step style
        // and cursor codes would break up the text the regexes look for.
        var printed = Regex.Replace(output.ToString(), @"\x1b\[[0-9;?]*[A-Za-z]", "");
        // A nonzero exit code fails the test, and the printed text becomes the failure message.
        Assert.True(exitCode == 0, printed);
        return printed;
    }

    /// <summary>Runs a handler that must refuse, and returns its message.</summary>
    protected static async Task<string> Refused(Func<Task> handler) =>
        (await Assert.ThrowsAnyAsync<BlacksmithCliException>(handler)).Message;

    /// <summary>
    /// The profile uses this test's tenant and the api key "key", the same values Service sends as
    /// headers, so CLI calls and direct calls act as one tenant.
    /// </summary>
    protected Task UseProfile() => Storage.WriteTenantSecurityContextFileAsync(
        new TenantSecurityContext { TenantId = TenantId, UserId = "tester", ApiKey = "key", OtherInfo = "tests" });

    /// <summary>Calls the stand-in's own route as this test's tenant and returns the data.</summary>
    protected async Task<JsonNode?> Service(HttpMethod method, string path, object? body = null)
    {
        // When body is null no content is attached, as for GET requests.
        using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-Tenant-Id", TenantId);
        request.Headers.Add("X-Api-Key", "key");
        using var response = await Platform.Http.SendAsync(request);
        // The status code is not checked. Callers get whatever sits under "data" in the response
        // envelope, or null when that member is absent.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["data"];
    }

    /// <summary>
    /// The create route returns an object keyed by the new id, so its first key is the pipeline id.
    /// </summary>
    protected async Task<string> NewPipeline(string displayName = "Orders") =>
        (await Service(HttpMethod.Post, "pipelines", new { displayName, description = "Order intake" }))!.AsObject().First().Key;

    /// <summary>
    /// The new runlet id is read from "created". The "9000" port set here is what RunletTests read
    /// back.
    /// </summary>
    protected async Task<string> Deploy(string pipelineId, string runletName) =>
        (await Service(HttpMethod.Post, "runlets",
            new { runletName, pipelineId, displayName = $"My {runletName}", parameters = new { port = "9000" } }))!["created"]!.ToString();

    /// <summary>
    /// The GET route returns an object keyed by the pipeline id, so the record is taken from under
    /// that key.
    /// </summary>
    protected async Task<JsonObject> Pipeline(string pipelineId) =>
        (await Service(HttpMethod.Get, $"pipelines/{pipelineId}"))![pipelineId]!.AsObject();

    /// <summary>A Spectre console that writes to the test's output and reads keys from a string.</summary>
    private sealed class TestConsole : IAnsiConsole, IAnsiConsoleInput
    {
        private readonly IAnsiConsole _console;
        private readonly Queue<ConsoleKeyInfo> _keys;

        public TestConsole(TextWriter output, string keys)
        {
            // Ansi and Interactive are forced on so Spectre renders prompts and selection lists
            // even though the output is not a terminal. NoColors keeps colour codes out of the
            // output.
            _console = AnsiConsole.Create(new AnsiConsoleSettings
            {
                Ansi = AnsiSupport.Yes,
                ColorSystem = ColorSystemSupport.NoColors,
                Interactive = InteractionSupport.Yes,
                Out = new AnsiConsoleOutput(output)
            });
            // A width of 200 keeps table rows from wrapping; a wrapped row would split patterns
            // such as "│ host\s+│ db.local".
            _console.Profile.Width = 200;
            // '\n' becomes Enter and '↓' becomes DownArrow. Any other character keeps its char and
            // takes the ConsoleKey equal to its upper-case code: 'y' maps to ConsoleKey.Y (89).
            // This only lines up for letters and digits.
            _keys = new Queue<ConsoleKeyInfo>(keys.Select(key => key switch
            {
                '\n' => new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false),
                '↓' => new ConsoleKeyInfo('\0', ConsoleKey.DownArrow, false, false, false),
                _ => new ConsoleKeyInfo(key, (ConsoleKey)char.ToUpper(key), false, false, false)
            }));
        }

        public Profile Profile => _console.Profile;
        public IAnsiConsoleCursor Cursor => _console.Cursor;
        /// <summary>
        /// Returning this sends every Spectre prompt's key reads to the queue below.
        /// </summary>
        public IAnsiConsoleInput Input => this;
        public IExclusivityMode ExclusivityMode => _console.ExclusivityMode;
        public RenderPipeline Pipeline => _console.Pipeline;
        public void Clear(bool home) => _console.Clear(home);
        public void Write(IRenderable renderable) => _console.Write(renderable);

        public bool IsKeyAvailable() => _keys.Count > 0;

        /// <summary>
        /// Throwing when the queue is empty turns a prompt that wants more keys into a test failure
        /// instead of a hang.
        /// </summary>
        public ConsoleKeyInfo? ReadKey(bool intercept) =>
            _keys.TryDequeue(out var key) ? key : throw new InvalidOperationException("The prompt wants more keys");

        public Task<ConsoleKeyInfo?> ReadKeyAsync(bool intercept, CancellationToken cancellationToken) =>
            Task.FromResult(ReadKey(intercept));
    }
}
