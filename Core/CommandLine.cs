/*
 * Builds the System.CommandLine pieces the command plug-ins use and carries the service provider
 * into their handlers. CliBinderBaseSingleton is a binder whose bound value is the single provider
 * set at startup, so any handler that binds it receives that provider. The generator classes
 * create commands, arguments and options with fixed names, so plug-ins that use the Common members
 * spell the same concept the same way.
 */
using System.CommandLine;
using System.CommandLine.Binding;

namespace Blacksmith.Cli.Core
{
    /// <summary>
    /// Hands the program's service provider to every command handler. The program sets
    /// <see cref="ServiceProvider"/> before it invokes the command line.
    /// </summary>
    public sealed class CliBinderBaseSingleton : BinderBase<IServiceProvider>
    {
        /// <summary>
        /// One shared instance: startup sets its provider, and every binding reads from it.
        /// </summary>
        public static CliBinderBaseSingleton Instance { get; } = new();

        public IServiceProvider? ServiceProvider { get; set; }

        /// <summary>
        /// Returns the same instance typed as its base binder, for code that expects a
        /// BinderBase&lt;IServiceProvider&gt;.
        /// </summary>
        public BinderBase<IServiceProvider> DIBinder => this;

        /// <summary>
        /// Called when a handler is invoked, so the provider only has to be set before invocation,
        /// not before the commands are built.
        /// </summary>
        protected override IServiceProvider GetBoundValue(BindingContext bindingContext) =>
            ServiceProvider ?? throw new InvalidOperationException("The service provider was not set");
    }

    public static class CommandGenerator
    {
        /// <summary>
        /// The command starts with no arguments, options or handler; callers add them.
        /// </summary>
        public static Command CreateCommand(string name, string description) => new(name, description);

        /// <summary>Commands named after the member, in lower case.</summary>
        public static class Common
        {
            public static Command Create(string description) => CreateCommand("create", description);
            public static Command Delete(string description) => CreateCommand("delete", description);
            public static Command Update(string description) => CreateCommand("update", description);
            public static Command Start(string description) => CreateCommand("start", description);
            public static Command Stop(string description) => CreateCommand("stop", description);
            public static Command Restart(string description) => CreateCommand("restart", description);
            public static Command Deploy(string description) => CreateCommand("deploy", description);
            public static Command Info(string description) => CreateCommand("info", description);
            public static Command List(string description) => CreateCommand("list", description);
            public static Command Detail(string description) => CreateCommand("detail", description);
            public static Command Catalog(string description) => CreateCommand("catalog", description);
            public static Command Types(string description) => CreateCommand("types", description);
            public static Command Type(string description) => CreateCommand("type", description);
            public static Command Datasource(string description) => CreateCommand("datasource", description);
        }
    }

    public static class ArgumentGenerator
    {
        /// <summary>
        /// Optional arguments get arity ZeroOrOne and all others ExactlyOne. For example,
        /// CreateArgument&lt;string&gt;("runletName", ...) with the default requires exactly one
        /// token.
        /// </summary>
        public static Argument<T> CreateArgument<T>(string name, string description, bool isOptional = false) =>
            new(name, description) { Arity = isOptional ? ArgumentArity.ZeroOrOne : ArgumentArity.ExactlyOne };

        /// <summary>
        /// Every argument here keeps the default isOptional of false, so each one is required.
        /// </summary>
        public static class Common
        {
            public static Argument<string> PipelineId(string description) => CreateArgument<string>("pipelineId", description);
            public static Argument<string> RunletName(string description) => CreateArgument<string>("runletName", description);
            public static Argument<string> Type(string description) => CreateArgument<string>("type", description);
            public static Argument<string> Detail(string description) => CreateArgument<string>("detail", description);
        }
    }

    public static class OptionGenerator
    {
        /// <param name="optionNameFilter">The short alias, such as "-p".</param>
        public static Option<T> CreateOption<T>(string alias, string description, string? optionNameFilter = null,
            bool isRequired = false, bool allowMultipleArgumentsPerToken = false)
        {
            // The alias is the option's main name, such as "--type", and
            // AllowMultipleArgumentsPerToken stays false unless the caller sets it.
            var option = new Option<T>(alias, description)
            {
                IsRequired = isRequired,
                AllowMultipleArgumentsPerToken = allowMultipleArgumentsPerToken
            };
            // The short alias is added only when one is given, so "--json" has no short form while
            // "--type" gets whatever alias its caller passes.
            if (optionNameFilter != null) option.AddAlias(optionNameFilter);
            return option;
        }

        public static class Common
        {
            public static Option<string> DisplayNameOption(string description, bool required = false) =>
                CreateOption<string>("--display-name", description, isRequired: required);

            public static Option<string> DescriptionOption(string description, bool required = false) =>
                CreateOption<string>("--description", description, isRequired: required);

            /// <summary>
            /// switchOption becomes the short alias, and --force is never required. Being a bool
            /// option, it can be given without a value.
            /// </summary>
            public static Option<bool> Force(string description, string switchOption) =>
                CreateOption<bool>("--force", description, switchOption);

            public static Option<bool> Json(string description) => CreateOption<bool>("--json", description);

            /// <summary>
            /// The alias and required arguments map to optionNameFilter and isRequired. For
            /// example, Type("...", "-t", true) makes "--type" with the alias "-t" and requires it.
            /// </summary>
            public static Option<string> Type(string description, string alias, bool required) =>
                CreateOption<string>("--type", description, alias, required);

            public static Option<string> Option(string description, string alias, bool required) =>
                CreateOption<string>("--option", description, alias, required);

            /// <summary>
            /// Parsed as a FileInfo, which names a path and doesn't require the file to exist.
            /// </summary>
            public static Option<FileInfo> File(string description, string alias, bool required) =>
                CreateOption<FileInfo>("--file", description, alias, required);
        }
    }
}
