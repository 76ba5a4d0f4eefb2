using System.Net;
using System.Text.Json;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.UI.SpectreConsole;
using Blacksmith.ServiceClient.Models.Extensions;
using Blacksmith.ServiceClient.Models.HttpJsonResponse;

namespace Blacksmith.Cli.Core.Supports.Tools
{
    /// <summary>
    /// How a step is shown while it runs. No step draws a progress display, so prompts inside a
    /// step always reach the user; <see cref="Share"/> marks a step that shares the console with
    /// the prompts around it.
    /// </summary>
    public enum ProgressType
    {
        None,
        Share
    }

    public static class ShieldExecutor
    {
        /// <summary>
        /// Runs one step of a command. A failed step prints its error once, in the error's colour,
        /// and ends the command with exit code 1, so nothing after it runs.
        /// </summary>
        public static async Task Execute(Func<Task> action, ProgressType progressType = ProgressType.None)
        {
            try
            {
                await action();
            }
            catch (Exception exception)
            {
                exception.Message.BeautifyLineEscapeMarkup((exception as BlacksmithCliException)?.Color ?? "red");
                Environment.Exit(1);
            }
        }
    }

    public static class JsonSerializerTool
    {
        public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

        public static T Deserialize<T>(this string json) => JsonSerializer.Deserialize<T>(json, Options)!;
    }

    public static class FileReaderWriterTool
    {
        public static Task<string> ReadAsync(string path) => File.ReadAllTextAsync(path);

        public static async Task<T> ReadAsync<T>(string path) => (await ReadAsync(path)).Deserialize<T>();

        public static void WriteJson(object? value, string path) =>
            File.WriteAllText(path, JsonSerializer.Serialize(value, JsonSerializerTool.Options));
    }

    /// <summary>The operation a handler asked the service for, named in a reply that has no message.</summary>
    public enum TargetHandlerOperationType
    {
        Create,
        List,
        Update,
        Delete,
        GetPipelineStatus,
        ApiGetTenantPipeline
    }

    public static class ResponseMessageTool
    {
        public static bool IsSuccess(this HttpStatusCode statusCode) => (int)statusCode is >= 200 and < 300;

        /// <summary>
        /// Reads the service's reply. On success, <paramref name="succeedMessage"/> replaces the
        /// service's message; a reply without a message names the operation and its outcome.
        /// </summary>
        public static ResponseMessage Extract(HttpStatusCode statusCode, string response,
            TargetHandlerOperationType? operationType = null, string? succeedMessage = null)
        {
            var message = Parse<ResponseMessage>(response);
            if (statusCode.IsSuccess() && succeedMessage != null) message.Message = succeedMessage;
            message.Message ??= $"{operationType?.ToString() ?? "Request"} {(statusCode.IsSuccess() ? "succeeded" : "failed")}";
            return message;
        }

        public static ResponseMessage<T> Extract<T>(HttpStatusCode statusCode, string response) =>
            Parse<ResponseMessage<T>>(response);

        private static T Parse<T>(string response) where T : new() =>
            string.IsNullOrWhiteSpace(response) ? new T() : response.Deserialize<T>() ?? new T();

        /// <summary>Prints the message: green on success, red with the status otherwise.</summary>
        public static void WriteResponse(this ResponseMessage message, HttpStatusCode statusCode, string darkFormatter = "")
        {
            if (statusCode.IsSuccess()) message.Message.BeautifyLineEscapeMarkup("green", darkFormatter);
            else message.CreateResponseMessage(statusCode).BeautifyLineEscapeMarkup("red", darkFormatter);
        }

        /// <summary>On success hands the reply to <paramref name="onSuccess"/>; otherwise prints the error.</summary>
        public static void WriteResponse<T>(this ResponseMessage<T> message, HttpStatusCode statusCode, Action<ResponseMessage<T>> onSuccess)
        {
            if (statusCode.IsSuccess()) onSuccess(message);
            else message.CreateResponseMessage(statusCode).BeautifyLineEscapeMarkup("red");
        }
    }
}
