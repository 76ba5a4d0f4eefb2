using System.CommandLine;
using Blacksmith.Cli.Models;

namespace Blacksmith.Cli.Core.Abstractions.Plugins
{
    /// <summary>A command plug-in: attaches its commands to the program's root command.</summary>
    public interface ICommandComponent
    {
        void Register(RootCommand rootCommand);
    }

    public interface ICommandHandler
    {
        Task ExecuteAsync();
    }

    public interface ICommandHandlerResult<TResult>
    {
        Task<TResult> ExecuteAsync();
    }
}

namespace Blacksmith.Cli.Core.Abstractions
{
    /// <summary>The profiles stored on this machine.</summary>
    public interface ILocalStorageService
    {
        Task<BlacksmithContext> ReadTenantSecurityContextFile();

        /// <summary>Stores a new profile and makes it the active one.</summary>
        Task WriteTenantSecurityContextFileAsync(TenantSecurityContext context);

        /// <summary>Returns false when no profile has that name.</summary>
        Task<bool> ActivateProfileContextAsync(string profileName);

        Task DeleteProfileAsync(string profileName);

        /// <summary>Blank fields of <paramref name="context"/> keep their stored values.</summary>
        Task UpdateProfileAsync(string profileName, TenantSecurityContext context);
    }
}

namespace Blacksmith.Cli.Core.Extensions
{
    public static class ServiceProviderExtensions
    {
        public static T CustomGetService<T>(this IServiceProvider serviceProvider) =>
            (T)(serviceProvider.GetService(typeof(T))
                ?? throw new InvalidOperationException($"No service registered for {typeof(T).Name}"));
    }
}
