/*
 * Builds the profile command tree on the root command and connects each leaf command to a handler.
 * Handlers that need services get an IServiceProvider through the shared DIBinder, and each
 * handler runs inside ShieldExecutor.Execute. A new handler object is created on every invocation,
 * so the only state kept between runs is the static profile option.
 */
using Blacksmith.Cli.Commands.Profile.Handlers;
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.UI.SpectreConsole;
using Colorful;
using System;
using System.CommandLine;
using static Blacksmith.Cli.Constants.CliConstants;

namespace Blacksmith.Cli.Commands.Profile
{
    internal static class BuildProfileCommandExtension
    {
        /// <summary>
        /// Shared static option bound only by 'delete'. Because isRequired is set, the parser
        /// rejects 'profile delete' without '--profile' or '-p' before the handler runs.
        /// </summary>
        private static Option<string> ProfileNameOption = OptionGenerator.CreateOption<string>("--profile", "The profile to set active", "-p", isRequired: true);

        /// <summary>
        /// Order matters here. ProfileCommand returns the 'profile' command that 'active',
        /// 'delete', 'edit' and 'path' attach to. The 'active' parent must be built before its
        /// 'set-profile' and 'interactive' children.
        /// </summary>
        internal static void BuildCommands(this RootCommand rootCommand)
        {
            var tenantProfileCommand = ProfileCommand(rootCommand);
            ProfileListCommand(rootCommand);

            var activeCommand = ActivateTenantProfileParentCommand(tenantProfileCommand);
            ActivateTenantProfileManuallyCommand(activeCommand);
            ActivateTenantProfileInteractivelyCommand(activeCommand);

            DeleteProfileCommand(tenantProfileCommand);

            EditProfileCommand(tenantProfileCommand);

            PathCommand(tenantProfileCommand);
        }

        private static Command ProfileCommand(RootCommand rootCommand)
        {
            // Besides acting as the parent, 'profile' gets a 'new' child whose handler prompts for
            // the fields of a fresh profile.
            Command createProfileCommand = new Command("profile", "Tenant user profile CRUD operations command");
            rootCommand.Add(createProfileCommand);

            Command newCommand = new Command("new", "Create a new tenant profile");
            createProfileCommand.Add(newCommand);

            newCommand.SetHandler(async (IServiceProvider serviceProvider) =>
            {
                await ShieldExecutor.Execute(async () =>
                {
                    NewProfileHandler handler = new NewProfileHandler(serviceProvider);
                    await handler.ExecuteAsync();
                });
            }, CliBinderBaseSingleton.Instance.DIBinder);
            return createProfileCommand;
        }

        private static void ProfileListCommand(RootCommand rootCommand)
        {
            // 'profiles' is added directly to the root, not under 'profile', so it is invoked as a
            // top-level command.
            Command listProfilesCommand = CommandGenerator.CreateCommand("profiles", "List all tenant profiles");
            rootCommand.Add(listProfilesCommand);

            listProfilesCommand.SetHandler(async (IServiceProvider serviceProvider) =>
            {
                await ShieldExecutor.Execute(async () =>
                {
                    GetProfilesHandler handler = new GetProfilesHandler(serviceProvider);
                    await handler.ExecuteAsync();
                });
            }, CliBinderBaseSingleton.Instance.DIBinder);
        }

        private static Command ActivateTenantProfileParentCommand(Command profileCommand)
        {
            // 'active' has no handler of its own and only groups its two children.
            Command activateTenantProfileCommand = new Command("active", "Make a tenant profile active");
            profileCommand.AddCommand(activateTenantProfileCommand);

            return activateTenantProfileCommand;
        }

        private static void ActivateTenantProfileManuallyCommand(Command activeCommand)
        {
            Command activateCommand = CommandGenerator.CreateCommand("set-profile", "Activate a profile by a profile name");

            // The parsed value is bound to profileName in the handler below, so 'profile active
            // set-profile dev' activates the profile keyed 'dev'.
            var profileArgument = ArgumentGenerator.CreateArgument<string>("profile", "The profile name", false);

            activateCommand.AddArgument(profileArgument);

            activateCommand.SetHandler(async (IServiceProvider serviceProvider, string profileName) =>
            {
                await ShieldExecutor.Execute(async () =>
                {
                    // false selects non-interactive mode, in which the handler checks that the
                    // name exists before activating it.
                    ActivateProfileHandler handler = new ActivateProfileHandler(serviceProvider, false, profileName);
                    await handler.ExecuteAsync();
                });
            }, CliBinderBaseSingleton.Instance.DIBinder, profileArgument);

            activeCommand.Add(activateCommand);
        }


        private static void ActivateTenantProfileInteractivelyCommand(Command activeCommand)
        {
            Command activateInteractiveCommand = CommandGenerator.CreateCommand("interactive", "Activate a profile interactively");

            activeCommand.AddCommand(activateInteractiveCommand);

            activateInteractiveCommand.SetHandler(async (serviceProvider) =>
            {
                await ShieldExecutor.Execute(async () =>
                {
                    // true selects interactive mode, and no name is passed because the handler
                    // asks the user to pick one.
                    ActivateProfileHandler handler = new ActivateProfileHandler(serviceProvider, true);
                    await handler.ExecuteAsync();
                });
            }, CliBinderBaseSingleton.Instance.DIBinder);
        }

        private static void DeleteProfileCommand(Command profileCommand)
        {
            Command deleteCommand = new Command("delete", "Delete a tenant profile");
            profileCommand.Add(deleteCommand);

            deleteCommand.AddOption(ProfileNameOption!);

            deleteCommand.SetHandler(async (serviceProvider, profileName) =>
            {
                // The confirmation prompt is shown before the delete handler runs and sits outside
                // ShieldExecutor.Execute.
                AnsiConsoleHelper.Confirm($"Confirm delete profile '{profileName}'? ", false);

                await ShieldExecutor.Execute(async () =>
                {
                    DeleteProfileHandler handler = new DeleteProfileHandler(serviceProvider, profileName);
                    await handler.ExecuteAsync();
                });
            }, CliBinderBaseSingleton.Instance.DIBinder, ProfileNameOption!);
        }

        private static void EditProfileCommand(Command profileCommand)
        {
            Command editCommand = new Command("edit", "Edit an active tenant profile");
            profileCommand.Add(editCommand);

            // Edit takes no profile name because the handler works on whichever profile is
            // currently marked active.
            editCommand.SetHandler(async (serviceProvider) =>
            {
                await ShieldExecutor.Execute(async () =>
                {
                    EditProfileHandler handler = new EditProfileHandler(serviceProvider);
                    await handler.ExecuteAsync();
                });
            }, CliBinderBaseSingleton.Instance.DIBinder);
        }

        private static void PathCommand(Command profileCommand)
        {
            Command pathCommand = new Command("path", "Display Blacksmith CLI config path");
            profileCommand.Add(pathCommand);

            // No DIBinder is passed because this handler needs no services. It prints
            // BlacksmithRootDataPath, or an empty line when that value is null.
            pathCommand.SetHandler(async () =>
            {
                await ShieldExecutor.Execute(async () =>
                {
                    Console.WriteLine(BlacksmithRootDataPath ?? "");
                    await Task.CompletedTask;

                });
            });
        }
    }
}
