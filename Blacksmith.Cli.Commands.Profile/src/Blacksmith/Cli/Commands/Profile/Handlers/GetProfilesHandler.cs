/*
 * Prints every stored tenant profile as a four-column table showing the active marker, key, user
 * id and other info. Rows follow the order in which the Security collection enumerates, and the
 * table is written once at the end.
 */
using System;
using System.Threading.Tasks;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.UI.SpectreConsole;
using Spectre.Console;

namespace Blacksmith.Cli.Commands.Profile.Handlers
{
    public class GetProfilesHandler : ICommandHandler
    {
        private readonly ILocalStorageService _localStorageService;

        public GetProfilesHandler(IServiceProvider serviceProvider)
        {
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
        }

        public async Task ExecuteAsync()
        {
            var tenantSecurityContextFile = await _localStorageService.ReadTenantSecurityContextFile();

            var table = new Table();
            table.AddColumn("Active".BeautifyReturn("bold deepskyblue1"));
            table.AddColumn("Profile Key".BeautifyReturn("bold deepskyblue1"));
            table.AddColumn("User Id".BeautifyReturn("bold deepskyblue1"));
            table.AddColumn("Other Info.".BeautifyReturn("bold deepskyblue1"));
            //Security profile

            foreach (var item in tenantSecurityContextFile.Security)
            {
                // Spectre treats string cells as markup too, so both branches escape the stored
                // values. A key such as 'dev[1]' would otherwise be read as a style tag.
                if (item.Value.Active)
                {
                    // Active rows use Markup cells; Key, UserId and OtherInfo are escaped as text.
                    var activeMarkup = new Markup("*".BeautifyReturn("green")).Centered();
                    var keyMarkup = new Markup(Markup.Escape(item.Key));
                    var userIdMarkup = new Markup(Markup.Escape(item.Value.UserId));
                    // A missing OtherInfo is turned into an empty cell.
                    var otherInfoMarkup = new Markup(Markup.Escape(item.Value.OtherInfo ?? ""));
                    table.AddRow(activeMarkup, keyMarkup, userIdMarkup, otherInfoMarkup);
                    continue;
                }

                // Inactive rows pass escaped strings, leaving the first column empty.
                table.AddRow(string.Empty, Markup.Escape(item.Key), Markup.Escape(item.Value.UserId), Markup.Escape(item.Value.OtherInfo ?? ""));
            }

            // Nothing is printed until the loop ends. With no profiles, only the header row
            // appears.
            AnsiConsole.Write(table);
        }
    }
}
