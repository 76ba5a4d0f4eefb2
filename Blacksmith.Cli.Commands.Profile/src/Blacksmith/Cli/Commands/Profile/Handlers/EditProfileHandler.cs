/*
 * Lets the user change the fields of the currently active tenant profile by answering four console
 * prompts. ExecuteAsync reads the security context, finds the active entry, shows each current
 * value and reads a replacement; an empty line leaves that field unchanged. If nothing was typed,
 * it stops with a yellow cancellation message. Otherwise it passes the profile key and a new
 * TenantSecurityContext to UpdateProfileAsync.
 */
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Models;
using Blacksmith.Cli.UI.SpectreConsole;
using Spectre.Console;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Blacksmith.Cli.Commands.Profile.Handlers
{
    public class EditProfileHandler : ICommandHandler
    {
        private readonly ILocalStorageService _localStorageService;


        public EditProfileHandler(IServiceProvider serviceProvider)
        {
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        }

        public async Task ExecuteAsync()
        {
            var context = await _localStorageService.ReadTenantSecurityContextFile();

            var anyFieldEdited = false;
            // FirstOrDefault yields a default pair with a null Key when no entry is active, which
            // is what the next check tests.
            var activeProfile = context.Security.FirstOrDefault(x => x.Value.Active);


            if (activeProfile.Key == null)
            {
                BlacksmithCliException.Throw("Invalid profile or there's no profile active to edit");
            }

            $"You are about to edit tenant profile '{activeProfile.Key.Split(":")[0]}'".BeautifyLineEscapeMarkup("green");
            AnsiConsole.WriteLine();

            "Edit Tenant Id ".Beautify("bold deepskyblue1");
            $"({activeProfile.Value.TenantId})".BeautifyLineEscapeMarkup("deepskyblue1");
            Console.Write("(press enter to skip)   : ");
            var tenantId = Console.ReadLine();

            // IsNullOrEmpty treats both Enter (an empty string) and end of input (null) as a skip.
            // A line of only spaces counts as a new value.
            if (!string.IsNullOrEmpty(tenantId))
            {
                activeProfile.Value.TenantId = tenantId;
                anyFieldEdited = true;
            }
            Console.WriteLine();


            "Edit User Id ".Beautify("bold deepskyblue1");
            $"({activeProfile.Value.UserId})".BeautifyLineEscapeMarkup("deepskyblue1");
            Console.Write("(press enter to skip)   : ");
            var userId = Console.ReadLine();

            if (!string.IsNullOrEmpty(userId))
            {
                activeProfile.Value.UserId = userId;
                anyFieldEdited = true;
            }
            Console.WriteLine();


            "Edit API Key ".Beautify("bold deepskyblue1");
            $"({activeProfile.Value.ApiKey})".BeautifyLineEscapeMarkup("deepskyblue1");
            Console.Write("(press enter to skip)   : ");
            var apiKey = Console.ReadLine();

            if (!string.IsNullOrEmpty(apiKey))
            {
                activeProfile.Value.ApiKey = apiKey;
                anyFieldEdited = true;
            }
            Console.WriteLine();


            "Edit Other Info. ".Beautify("bold deepskyblue1");
            $"({activeProfile.Value.OtherInfo})".BeautifyLineEscapeMarkup("deepskyblue1");
            Console.Write("(press enter to skip)   : ");
            var otherInfo = Console.ReadLine();

            if (!string.IsNullOrEmpty(otherInfo))
            {
                activeProfile.Value.OtherInfo = otherInfo;
                anyFieldEdited = true;
            }
            Console.WriteLine();

            // anyFieldEdited can be set by any of the four prompts, so one non-empty answer is
            // enough to continue.
            if (!anyFieldEdited)
            {
                BlacksmithCliException.Throw("Operation cancelled. Nothing was changed", "yellow2");
            }

            // The new context is built from the raw answers, so a skipped field is passed as the
            // empty or null line that was read, not as the stored value.
            var securityContext = new TenantSecurityContext
            {
                ApiKey = apiKey,
                OtherInfo = otherInfo,
                TenantId = tenantId,
                UserId = userId
            };

            await _localStorageService.UpdateProfileAsync(activeProfile.Key, securityContext);
            "Profile needs updating".BeautifyLine("green");
        }
    }
}
