/*
 * Plugin entry point that adds the profile command tree to the root command when registered.
 */
using Blacksmith.Cli.Core.Abstractions.Plugins;
using System.CommandLine;

namespace Blacksmith.Cli.Commands.Profile
{
    public class CommandComponent : ICommandComponent
    {
        public void Register(RootCommand rootCommand)
        {
            rootCommand.BuildCommands();
        }
    }
}
