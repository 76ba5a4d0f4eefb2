// Plain stand-in for the Blacksmith platform service, which runs pipelines of runlets on other
// machines and is not rebuilt here. It keeps each tenant's pipelines, running runlets and
// datasources in memory, reads its catalog from catalog.json beside it, and answers the routes
// that the command line calls with {"message": ..., "data": ...}. Runlets only change state.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Blacksmith.Platform.StandIn;

public static class PlatformStandIn
{
    public const string DefaultUrl = "http://localhost:5080";

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>Builds the service; "--urls" picks another address than <see cref="DefaultUrl"/>.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls(DefaultUrl);

        var app = builder.Build();
        var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))!.AsObject();
        var runletCatalog = catalog["runlets"]!.AsObject();
        var datasourceCatalog = catalog["datasources"]!.AsObject();
        var tenants = new ConcurrentDictionary<string, Tenant>();

        // Every request names its tenant and API key.
        app.Use(async (context, next) =>
        {
            var headers = context.Request.Headers;
            if (string.IsNullOrWhiteSpace(headers["X-Tenant-Id"]) || string.IsNullOrWhiteSpace(headers["X-Api-Key"]))
            {
                await Reply(401, "Missing tenant id or API key").ExecuteAsync(context);
                return;
            }
            await next();
        });

        Tenant TenantOf(HttpContext context) => tenants.GetOrAdd(context.Request.Headers["X-Tenant-Id"].ToString(), _ => new Tenant());

        // Pipelines
        app.MapGet("/pipelines", (HttpContext context) => Locked(TenantOf(context), tenant =>
            Reply(200, $"Found {tenant.Pipelines.Count} pipeline(s)",
                tenant.Pipelines.ToDictionary(x => x.Key, x => new { x.Value.DisplayName, x.Value.Description }))));

        app.MapPost("/pipelines", (HttpContext context, PipelineBody body) => Locked(TenantOf(context), tenant =>
        {
            var id = NewId();
            tenant.Pipelines[id] = new Pipeline { DisplayName = body.DisplayName, Description = body.Description };
            return Reply(201, "Pipeline created", new Dictionary<string, Pipeline> { [id] = tenant.Pipelines[id] });
        }));

        app.MapGet("/pipelines/{id}", (HttpContext context, string id) => WithPipeline(TenantOf(context), id, (_, pipeline) =>
            Reply(200, "Pipeline found", new Dictionary<string, Pipeline> { [id] = pipeline })));

        app.MapPut("/pipelines/{id}", (HttpContext context, string id, PipelineBody body) => WithPipeline(TenantOf(context), id, (_, pipeline) =>
        {
            pipeline.DisplayName = body.DisplayName;
            pipeline.Description = body.Description;
            return Reply(200, $"Pipeline '{id}' updated");
        }));

        app.MapDelete("/pipelines/{id}", (HttpContext context, string id) => WithPipeline(TenantOf(context), id, (tenant, _) =>
        {
            tenant.Pipelines.Remove(id);
            return Reply(200, $"Pipeline '{id}' deleted");
        }));

        foreach (var (action, status) in new[] { ("start", "running"), ("stop", "stopped") })
        {
            app.MapPost($"/pipelines/{{id}}/{action}", (HttpContext context, string id) => WithPipeline(TenantOf(context), id, (_, pipeline) =>
            {
                foreach (var runlet in pipeline.Runlets.Values) runlet.Status = status;
                return Reply(200, $"Pipeline '{id}': {pipeline.Runlets.Count} runlet(s) {status}");
            }));
        }

        // Running runlets
        app.MapPost("/runlets", (HttpContext context, DeployBody body) => Locked(TenantOf(context), tenant =>
        {
            if (runletCatalog[body.RunletName ?? ""] is not JsonObject metadata)
                return Reply(404, $"Runlet '{body.RunletName}' is not in the catalog");
            if (!tenant.Pipelines.TryGetValue(body.PipelineId ?? "", out var pipeline))
                return Reply(404, $"Pipeline '{body.PipelineId}' not found");

            var parameters = body.Parameters ?? new JsonObject();
            parameters["displayName"] = body.DisplayName;
            parameters["runletName"] = body.RunletName;
            parameters["pipelineId"] = body.PipelineId;

            var id = NewId();
            var runlet = new Runlet
            {
                RunletName = body.RunletName!, DisplayName = body.DisplayName ?? body.RunletName!,
                Canal = metadata["canal"]!.ToString(), Status = "stopped", Parameters = parameters
            };
            pipeline.Runlets[id] = runlet;
            return Reply(201, "Runlet deployed", new { created = id, runlet });
        }));

        app.MapGet("/runlets/{id}", (HttpContext context, string id) => Locked(TenantOf(context), tenant =>
        {
            var runlet = tenant.Pipelines.Values.Select(x => x.Runlets.GetValueOrDefault(id)).FirstOrDefault(x => x != null);
            return runlet == null ? Reply(404, $"Running runlet '{id}' not found") : Reply(200, "Running runlet found", runlet);
        }));

        app.MapDelete("/pipelines/{id}/runlets/{runletId}", (HttpContext context, string id, string runletId) =>
            WithRunlet(TenantOf(context), id, runletId, (pipeline, _) =>
            {
                pipeline.Runlets.Remove(runletId);
                return Results.NoContent();
            }));

        foreach (var (action, status) in new[] { ("start", "running"), ("stop", "stopped"), ("restart", "running") })
        {
            app.MapPost($"/pipelines/{{id}}/runlets/{{runletId}}/{action}", (HttpContext context, string id, string runletId) =>
                WithRunlet(TenantOf(context), id, runletId, (_, runlet) =>
                {
                    runlet.Status = status;
                    return Reply(200, $"Running runlet '{runletId}' {status}");
                }));
        }

        // Catalog
        app.MapGet("/catalog/runlets", () => Reply(200, "Runlet catalog", runletCatalog.Select(x => x.Key)));

        app.MapGet("/catalog/runlets/{name}", (string name) => runletCatalog[name] is JsonObject metadata
            ? Reply(200, "Runlet found", new Dictionary<string, JsonObject> { [name] = metadata })
            : Reply(404, $"Runlet '{name}' is not in the catalog"));

        app.MapGet("/catalog/datasources", () => Reply(200, "Datasource types", datasourceCatalog.Select(x => x.Key)));

        app.MapGet("/catalog/datasources/{type}", (string type) => datasourceCatalog[type] is JsonObject options
            ? Reply(200, "Datasource options", options)
            : Reply(404, $"Datasource type '{type}' is not in the catalog"));

        app.MapGet("/catalog/datasources/{type}/{option}", (string type, string option) =>
            datasourceCatalog[type]?[option] is JsonObject metadata
                ? Reply(200, "Datasource option", new Dictionary<string, JsonObject> { [option] = metadata })
                : Reply(404, $"Datasource option '{type}:{option}' is not in the catalog"));

        // Datasources
        app.MapGet("/datasources", (HttpContext context) => Locked(TenantOf(context), tenant =>
            Reply(200, $"Found {tenant.Datasources.Count} datasource(s)", tenant.Datasources)));

        app.MapPost("/datasources/{type}/{option}", (HttpContext context, string type, string option, JsonObject parameters) =>
            Locked(TenantOf(context), tenant =>
            {
                if (datasourceCatalog[type]?[option] is not JsonObject)
                    return Reply(404, $"Datasource option '{type}:{option}' is not in the catalog");

                parameters["metadataType"] = type;
                parameters["metadataOption"] = option;
                var id = NewId();
                tenant.Datasources[id] = parameters;
                return Reply(201, "Datasource created", new Dictionary<string, JsonObject> { [id] = parameters });
            }));

        app.MapGet("/datasources/{id}", (HttpContext context, string id) => WithDatasource(TenantOf(context), id, (_, datasource) =>
            Reply(200, "Datasource found", new Dictionary<string, JsonObject> { [id] = datasource })));

        app.MapPut("/datasources/{id}", (HttpContext context, string id, JsonObject parameters) => WithDatasource(TenantOf(context), id, (_, datasource) =>
        {
            foreach (var (key, value) in parameters.ToList()) datasource[key] = value?.DeepClone();
            return Reply(200, $"Datasource '{id}' updated");
        }));

        app.MapDelete("/datasources/{id}", (HttpContext context, string id) => WithDatasource(TenantOf(context), id, (tenant, _) =>
        {
            tenant.Datasources.Remove(id);
            return Reply(200, $"Datasource '{id}' deleted");
        }));

        return app;
    }

    private static IResult Reply(int statusCode, string message, object? data = null) =>
        Results.Json(new { message, data }, statusCode: statusCode);

    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    private static IResult Locked(Tenant tenant, Func<Tenant, IResult> answer)
    {
        lock (tenant) return answer(tenant);
    }

    private static IResult WithPipeline(Tenant tenant, string id, Func<Tenant, Pipeline, IResult> answer) => Locked(tenant, _ =>
        tenant.Pipelines.TryGetValue(id, out var pipeline) ? answer(tenant, pipeline) : Reply(404, $"Pipeline '{id}' not found"));

    private static IResult WithRunlet(Tenant tenant, string id, string runletId, Func<Pipeline, Runlet, IResult> answer) =>
        WithPipeline(tenant, id, (_, pipeline) => pipeline.Runlets.TryGetValue(runletId, out var runlet)
            ? answer(pipeline, runlet)
            : Reply(404, $"Running runlet '{runletId}' not found in pipeline '{id}'"));

    private static IResult WithDatasource(Tenant tenant, string id, Func<Tenant, JsonObject, IResult> answer) => Locked(tenant, _ =>
        tenant.Datasources.TryGetValue(id, out var datasource) ? answer(tenant, datasource) : Reply(404, $"Datasource '{id}' not found"));

    private sealed class Tenant
    {
        public Dictionary<string, Pipeline> Pipelines { get; } = new();
        public Dictionary<string, JsonObject> Datasources { get; } = new();
    }

    private sealed class Pipeline
    {
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public Dictionary<string, Runlet> Runlets { get; } = new();
    }

    private sealed class Runlet
    {
        public string RunletName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Canal { get; set; } = "";
        public string Status { get; set; } = "";
        public JsonObject Parameters { get; set; } = new();
    }

    private sealed record PipelineBody(string? DisplayName, string? Description);

    private sealed record DeployBody(string? RunletName, string? PipelineId, string? DisplayName, JsonObject? Parameters);
}
