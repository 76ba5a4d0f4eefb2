/*
 * Stores all profiles in one JSON file, reading the whole file and writing it back on every
 * change. Writing a new profile clears the active flag on every other profile, and activation sets
 * the flag on the named key only. Deleting and updating leave the flags as they are.
 */
using Blacksmith.Cli.Constants;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Models;

namespace Blacksmith.Cli.Core
{
    /// <summary>
    /// Keeps every profile in one JSON file under <see cref="CliConstants.BlacksmithRootDataPath"/>.
    /// </summary>
    public class LocalStorageService : ILocalStorageService
    {
        private static string FilePath => Path.Combine(CliConstants.BlacksmithRootDataPath, "profiles.json");

        /// <summary>
        /// A missing file gives an empty context instead of an error.
        /// </summary>
        public async Task<BlacksmithContext> ReadTenantSecurityContextFile() =>
            File.Exists(FilePath)
                ? await FileReaderWriterTool.ReadAsync<BlacksmithContext>(FilePath)
                : new BlacksmithContext();

        public async Task WriteTenantSecurityContextFileAsync(TenantSecurityContext context)
        {
            var blacksmithContext = await ReadTenantSecurityContextFile();
            foreach (var profile in blacksmithContext.Security.Values) profile.Active = false;

            context.Active = true;
            // The key is the user id and tenant id, for example "u1@t1", so writing the same pair
            // again replaces that profile.
            blacksmithContext.Security[$"{context.UserId}@{context.TenantId}"] = context;
            Save(blacksmithContext);
        }

        public async Task<bool> ActivateProfileContextAsync(string profileName)
        {
            var blacksmithContext = await ReadTenantSecurityContextFile();
            // An unknown name changes nothing and writes nothing.
            if (!blacksmithContext.Security.ContainsKey(profileName)) return false;

            foreach (var (key, profile) in blacksmithContext.Security) profile.Active = key == profileName;
            Save(blacksmithContext);
            return true;
        }

        public async Task DeleteProfileAsync(string profileName)
        {
            var blacksmithContext = await ReadTenantSecurityContextFile();
            // Removing an unknown name is a no-op, but the file is still rewritten. Deleting the
            // active profile leaves no profile active.
            blacksmithContext.Security.Remove(profileName);
            Save(blacksmithContext);
        }

        public async Task UpdateProfileAsync(string profileName, TenantSecurityContext context)
        {
            var blacksmithContext = await ReadTenantSecurityContextFile();
            // The indexer throws KeyNotFoundException for an unknown name. The key and the Active
            // flag stay as they were, even when TenantId or UserId change.
            var stored = blacksmithContext.Security[profileName];

            stored.TenantId = Keep(context.TenantId, stored.TenantId);
            stored.UserId = Keep(context.UserId, stored.UserId);
            stored.ApiKey = Keep(context.ApiKey, stored.ApiKey);
            stored.OtherInfo = Keep(context.OtherInfo, stored.OtherInfo);
            Save(blacksmithContext);
        }

        private static string Keep(string? entered, string stored) =>
            string.IsNullOrEmpty(entered) ? stored : entered;

        private static void Save(BlacksmithContext blacksmithContext)
        {
            // Creates the folder on the first save and leaves an existing folder as it is.
            Directory.CreateDirectory(CliConstants.BlacksmithRootDataPath);
            FileReaderWriterTool.WriteJson(blacksmithContext, FilePath);
        }
    }
}
