/*
 * Defines the error type shown to the user and the two checks most handlers run first.
 * ProfileValidator reports whether any stored profile is active. HttpResponseValidator turns an
 * unexpected HTTP status into a ServiceResponseException carrying the service's message.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Exceptions.Exceptions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.ServiceClient.Models.Extensions;

namespace Blacksmith.Cli.Core.Exceptions
{
    /// <summary>An error meant for the user, printed in <see cref="Color"/>.</summary>
    public class BlacksmithCliException : Exception
    {
        public string Color { get; }

        public BlacksmithCliException(string message, string color = "red") : base(message)
        {
            Color = color;
        }

        /// <summary>
        /// DoesNotReturn tells the compiler's flow analysis that callers stop here. With a status,
        /// the message gets its number and name; for example, 404 gives "Unable to get the data
        /// requested (404 NotFound)".
        /// </summary>
        [DoesNotReturn]
        public static void Throw(string message, string color = "red", HttpStatusCode? statusCode = null) =>
            throw new BlacksmithCliException(statusCode == null ? message : $"{message} ({(int)statusCode} {statusCode})", color);

        [DoesNotReturn]
        public static void ThrowNoActiveProfile() =>
            Throw("No active profile. Create one with 'profile new' or activate one with 'profile active'");

        [DoesNotReturn]
        public static void ThrowUnableToGetDataRequested(HttpStatusCode statusCode) =>
            Throw("Unable to get the data requested", statusCode: statusCode);
    }
}

namespace Blacksmith.Cli.Core.Exceptions.Exceptions
{
    /// <summary>The service answered with another status than the handler needs.</summary>
    public class ServiceResponseException : BlacksmithCliException
    {
        /// <summary>
        /// Passes no color, so the message uses the default red.
        /// </summary>
        public ServiceResponseException(string message) : base(message)
        {
        }
    }
}

namespace Blacksmith.Cli.Core.Validation
{
    public static class ProfileValidator
    {
        /// <summary>
        /// A missing profile file reads as an empty context, so this returns false before any
        /// profile has been created.
        /// </summary>
        public static async Task<bool> HasActiveProfileAsync(ILocalStorageService localStorageService) =>
            (await localStorageService.ReadTenantSecurityContextFile()).Security.Values.Any(x => x.Active);
    }

    public static class HttpResponseValidator
    {
        public static void ValidateForStatusOK200(HttpStatusCode statusCode, string response) =>
            Validate(HttpStatusCode.OK, statusCode, response);

        public static void ValidateForStatusCreated201(HttpStatusCode statusCode, string response) =>
            Validate(HttpStatusCode.Created, statusCode, response);

        /// <summary>Throws the service's own message, with the status, for any other status.</summary>
        private static void Validate(HttpStatusCode expected, HttpStatusCode statusCode, string response)
        {
            // Only the exact expected status passes, so 204 fails a 200 check just as 500 does.
            if (statusCode == expected) return;
            throw new ServiceResponseException(ResponseMessageTool.Extract(statusCode, response).CreateResponseMessage(statusCode));
        }
    }
}
