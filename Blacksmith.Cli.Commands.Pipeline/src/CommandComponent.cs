/*
 * Plugin entry point that registers the pipeline commands on the root command.
 */
using Blacksmith.Cli.Core.Abstractions.Plugins;
using System.CommandLine;

namespace Blacksmith.Cli.Commands.Pipeline;

public class CommandComponent : ICommandComponent
{
    public void Register(RootCommand rootCommand)
        => rootCommand.BuildCommands();
}
