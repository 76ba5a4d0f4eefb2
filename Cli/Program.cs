/*
 * Builds the service provider, hands it to the shared binder, then parses and runs the arguments
 * through the root command, returning its exit code.
 */
using System.CommandLine;
using Blacksmith.Cli.Core;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.ServiceClient;
using Blacksmith.ServiceClient.Abstractions;
using Microsoft.Extensions.DependencyInjection;

// Must run before InvokeAsync, because the binder throws when a handler asks for a provider that
// hasn't been set.
CliBinderBaseSingleton.Instance.ServiceProvider = Program.BuildServiceProvider();
return await Program.BuildRootCommand().InvokeAsync(args);

public partial class Program
{
    /// <summary>
    /// Both services are singletons, so every handler in one run shares the same instances.
    /// </summary>
    public static IServiceProvider BuildServiceProvider() => new ServiceCollection()
        .AddSingleton<ILocalStorageService, LocalStorageService>()
        .AddSingleton<IBlacksmithServiceClient, BlacksmithServiceClient>()
        .BuildServiceProvider();

    /// <summary>The root command with the commands of the four plug-ins.</summary>
    public static RootCommand BuildRootCommand()
    {
        var rootCommand = new RootCommand("Blacksmith platform command line");
        ICommandComponent[] components =
        {
            new Blacksmith.Cli.Commands.Profile.CommandComponent(),
            new Blacksmith.Cli.Commands.Pipeline.CommandComponent(),
            new Blacksmith.Cli.Commands.Datasource.CommandComponent(),
            new Blacksmith.Cli.Commands.Runlet.CommandComponent()
        };
        // Each component adds its own commands, and they are registered in the array's order.
        foreach (var component in components) component.Register(rootCommand);
        return rootCommand;
    }
}
