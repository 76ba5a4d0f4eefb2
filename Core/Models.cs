using System.Text.Json;
using Blacksmith.Cli.Commands.Pipeline.Models;
using Blacksmith.ServiceClient.Models.Extensions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;

namespace Blacksmith.Cli.Constants
{
    public static class CliConstants
    {
        /// <summary>The folder that holds the profiles: ~/.blacksmith, from HOME.</summary>
        public static string BlacksmithRootDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".blacksmith");
    }
}

namespace Blacksmith.Cli.Models
{
    /// <summary>Every stored profile, keyed by profile name.</summary>
    public class BlacksmithContext
    {
        public Dictionary<string, TenantSecurityContext> Security { get; set; } = new();

        public (string key, TenantSecurityContext profile) GetActive()
        {
            var active = Security.FirstOrDefault(x => x.Value.Active);
            return (active.Key, active.Value);
        }
    }

    public class TenantSecurityContext
    {
        public string TenantId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public string OtherInfo { get; set; } = "";
        public bool Active { get; set; }

        /// <summary>The context that also names the user, for requests made on the user's behalf.</summary>
        public SecurityContextUserId GetProfileContext() => new() { TenantId = TenantId, ApiKey = ApiKey, UserId = UserId };

        /// <summary>The tenant's context alone.</summary>
        public SecurityContext GetDefaultContext() => new() { TenantId = TenantId, ApiKey = ApiKey };
    }

    /// <summary>The credentials a request carries as headers.</summary>
    public class SecurityContext
    {
        public string TenantId { get; set; } = "";
        public string ApiKey { get; set; } = "";
    }

    public class SecurityContextUserId : SecurityContext
    {
        public string UserId { get; set; } = "";
    }
}

namespace Blacksmith.Cli.Models.Dto
{
    public class PipelineInfoDto
    {
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>One catalog option of a datasource type: parameter names with their descriptions.</summary>
    public class DatasourceMetadataDto
    {
        public string? Description { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new();
    }
}

namespace Blacksmith.Cli.Models.Extensions
{
    public static class PipelineModelExtensions
    {
        /// <summary>Reads data keyed by pipeline id; the first entry is the pipeline.</summary>
        public static (string pipelineId, PipelineDetailModel pipelineDetailModel) ConvertToPipelineDetailModel(this ResponseMessage responseMessage)
        {
            var pipeline = responseMessage.DeserializeDataProperty<Dictionary<string, PipelineDetailModel>>()!.First();
            return (pipeline.Key, pipeline.Value);
        }
    }
}

namespace Blacksmith.Cli.Commands.Pipeline.Models
{
    public class PipelineDetailModel
    {
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public Dictionary<string, RunningRunletModel> Runlets { get; set; } = new();
    }

    /// <summary>A runlet deployed in a pipeline, with the service's lower-case member names.</summary>
    public class RunningRunletModel
    {
        public string runletName { get; set; } = "";
        public string displayName { get; set; } = "";
        public string canal { get; set; } = "";
        public string status { get; set; } = "";
        public Dictionary<string, object> parameters { get; set; } = new();
    }
}

namespace Blacksmith.Common.Extensions
{
    public static class JsonElementExtensions
    {
        /// <summary>A JSON string as its text, null as empty; any other JSON value as its raw JSON.</summary>
        public static string JsonElementToString(this object? value) =>
            value is JsonElement { ValueKind: JsonValueKind.String } element ? element.GetString()! : value?.ToString() ?? "";
    }
}
