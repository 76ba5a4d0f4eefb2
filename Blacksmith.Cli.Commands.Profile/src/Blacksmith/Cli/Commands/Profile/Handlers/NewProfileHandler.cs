/*
 * Collects the four fields of a new tenant profile from the console and hands them to
 * WriteTenantSecurityContextFileAsync. All four answers are required, and the tenant id must be at
 * least ten characters long before anything is written.
 */
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Models;
using System;
using System.Threading.Tasks;
using Colorful;

namespace Blacksmith.Cli.Commands.Profile.Handlers
{
    internal class NewProfileHandler
    {
        private readonly ILocalStorageService _localStorageService;
        /// <summary>
        /// Shared message for every prompt when Console.ReadLine returns null at end of input.
        /// </summary>
        private const string InputEndedMessage = "Input ended before the profile was complete";

        internal NewProfileHandler(IServiceProvider serviceProvider)
        {
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        }

        public async Task ExecuteAsync()
        {
            var tenantId = string.Empty;
            var apiKey = string.Empty;
            var userId = string.Empty;
            var otherInfo = string.Empty;

            Console.Write("Tenant Id: ");
            // Each prompt repeats until a non-blank line is entered; the end of input stops the command.
            while (string.IsNullOrWhiteSpace(tenantId = Console.ReadLine() ?? throw new BlacksmithCliException(InputEndedMessage))) { }

            Console.Write("User Id: ");
            // Blank or whitespace-only lines are read again without the prompt text being printed
            // a second time.
            while (string.IsNullOrWhiteSpace(userId = Console.ReadLine() ?? throw new BlacksmithCliException(InputEndedMessage))) { }

            Console.Write("API Key: ");
            while (string.IsNullOrWhiteSpace(apiKey = Console.ReadLine() ?? throw new BlacksmithCliException(InputEndedMessage))) { }

            Console.Write("Other useful info about this profile: ");
            while (string.IsNullOrWhiteSpace(otherInfo = Console.ReadLine() ?? throw new BlacksmithCliException(InputEndedMessage)))
            { }

            var context = new TenantSecurityContext
            {
                ApiKey = apiKey,
                UserId = userId,
                TenantId = tenantId,
                OtherInfo = otherInfo
            };

            // The length check comes after the prompts, so a short id such as 'abc123' (6
            // characters) is rejected only after all four answers have been given, and nothing is
            // written.
            if(tenantId.Length < 10)
            {
                BlacksmithCliException.Throw("Invalid tenantId length");
            }

            await _localStorageService.WriteTenantSecurityContextFileAsync(context);

        }
    }
}
