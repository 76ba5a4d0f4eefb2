/*
 * Plugin entry point that passes the root command to BuildCommands, which attaches the whole
 * datasource command tree.
 */
using System.CommandLine;
using Blacksmith.Cli.Core.Abstractions.Plugins;

namespace Blacksmith.Cli.Commands.Datasource
{
    public class CommandComponent : ICommandComponent
    {
        public void Register(RootCommand rootCommand)
        {
            rootCommand.BuildCommands();
        }
    }
}
