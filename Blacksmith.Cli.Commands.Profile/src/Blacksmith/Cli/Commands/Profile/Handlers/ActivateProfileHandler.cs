/*
 * Activates one stored tenant profile, chosen either by a name given up front or by picking from a
 * list. ExecuteAsync reads the security context file once and passes it to the method for the
 * selected mode. Both modes call ActivateProfileContextAsync and print the name in green only when
 * that call returns true.
 */
using Blacksmith.Cli.Constants;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Models;
using Colorful;
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using static Blacksmith.Cli.Constants.CliConstants;

namespace Blacksmith.Cli.Commands.Profile.Handlers
{
    public class ActivateProfileHandler : ICommandHandler
    {
        private readonly ILocalStorageService _localStorageService;
        private readonly bool _isInteractive;
        /// <summary>
        /// Not readonly because interactive mode fills it with the user's selection after
        /// construction.
        /// </summary>
        private string _profileName;

        public ActivateProfileHandler(IServiceProvider serviceProvider, bool isInteractive = false, string profileName = null)
        {
            _localStorageService = serviceProvider.CustomGetService <ILocalStorageService>();
            _isInteractive = isInteractive;
            _profileName = profileName;
        }

        public async Task ExecuteAsync()
        {
            var context = await _localStorageService.ReadTenantSecurityContextFile();

            if (!_isInteractive)
            {
                await ExecuteNonInteractiveModeAsync(context);
                return;
            }

            await ExecuteInteractiveModeAsync(context);
        }


        private async Task ExecuteInteractiveModeAsync(BlacksmithContext context)
        {
            var profileList = new List<string>();

            // Each choice is shown as the key and OtherInfo joined by a colon; for example, key
            // 'dev' with OtherInfo 'staging' gives 'dev:staging'.
            Array.ForEach(context.Security.ToArray(), item =>
            {
                var profile = $"{item.Key}:{item.Value.OtherInfo}";
                profileList.Add(profile);
            });

            // Ten choices show per page. Using Markup.Escape as the converter makes square
            // brackets in keys or info display literally instead of being parsed as Spectre
            // markup.
            var prompt = new SelectionPrompt<string>()
           .Title("Select a tenant profile to use:")
           .PageSize(10)
           .MoreChoicesText("[rosybrown](Move up and down to reveal more profiles)[/]")
           .AddChoices(profileList.ToArray()).UseConverter(Markup.Escape);

            string choice = AnsiConsole.Prompt(prompt);
            // Keeps the text before the first colon, turning 'dev:staging' back into 'dev'.
            _profileName = choice.Split(":")[0];

            if (await _localStorageService.ActivateProfileContextAsync(_profileName))
            {
                Console.Write($"[Active] " + _profileName, System.Drawing.Color.Green);
                AnsiConsole.WriteLine();
            }
        }

        private async Task ExecuteNonInteractiveModeAsync(BlacksmithContext context)
        {
            // Interactive mode only offers existing keys, but a typed name must be checked against
            // the stored keys first.
            if (!context.Security.ContainsKey(_profileName))
            {
                BlacksmithCliException.Throw($"Tenant profile name '{_profileName}' does not exists");
            }

            if (await _localStorageService.ActivateProfileContextAsync(_profileName))
            {
                Console.Write($"[Active] " + _profileName, System.Drawing.Color.Green);
                AnsiConsole.WriteLine();
            }
        }
    }
}
