/*
 * Removes a named tenant profile from local storage after confirming it exists in the security
 * context file, then prints a green confirmation line.
 */
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Exceptions;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.UI.SpectreConsole;
using System;
using System.Threading.Tasks;

namespace Blacksmith.Cli.Commands.Profile.Handlers
{
    public class DeleteProfileHandler : ICommandHandler
    {
        private readonly ILocalStorageService _localStorageService;
        private readonly string _profileName;


        /// <summary>
        /// The profile name comes from the required --profile option of the delete command.
        /// </summary>
        public DeleteProfileHandler(IServiceProvider serviceProvider,string profileName)
        {
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
            _profileName = profileName;
        }
        public async Task ExecuteAsync()
        {
            //Read

            var context = await _localStorageService.ReadTenantSecurityContextFile();
            
            //Check that the profile exists
            if(!context.Security.ContainsKey(_profileName))
            {
                // An unknown name stops here with a red error, so DeleteProfileAsync is only
                // reached for keys that exist.
                throw new BlacksmithCliException("Profile not found", "red");
            }

            //delete profile
            await _localStorageService.DeleteProfileAsync(_profileName);

            "\nProfile deleted.\n".BeautifyLine("green");
        }
    }
}
