/*
 * Tests for the local profile commands (new, list, activate, delete, edit and path), which keep
 * tenant credentials in a profiles file under HOME. The stored file is read back through
 * ILocalStorageService, with profiles keyed "user@tenant". The last test checks that a service
 * command stops when there is no active profile.
 */
using Blacksmith.Cli.Commands.Pipeline.Handlers;
using Blacksmith.Cli.Commands.Profile.Handlers;
using Xunit;

namespace Blacksmith.Cli.Tests;

public class ProfileTests : CliTest
{
    public ProfileTests(PlatformFixture platform) : base(platform)
    {
    }

    [Fact]
    public async Task Help_lists_the_command_groups()
    {
        var output = await Run("--help");

        // Each group must appear as a word at the start of an indented help line.
        foreach (var group in new[] { "profile", "profiles", "pipeline", "pipelines", "datasource", "datasources", "runlet" })
            Assert.Matches($@"\n\s+{group}\s", output);
    }

    [Fact]
    public async Task New_stores_the_profile_and_makes_it_active()
    {
        // The input lines answer tenant id, user id, api key and other info, in that order.
        await Run("profile new", "tenant-0001\nalice\nkey-a\nAlice at acme\n");

        var (key, profile) = (await Storage.ReadTenantSecurityContextFile()).GetActive();
        Assert.Equal("alice@tenant-0001", key);
        Assert.Equal(("tenant-0001", "alice", "key-a", "Alice at acme"), (profile.TenantId, profile.UserId, profile.ApiKey, profile.OtherInfo));
    }

    [Fact]
    public async Task New_refuses_a_short_tenant_id_and_writes_nothing()
    {
        // The handler is called without Run, so stdin is redirected here. "tenant-01" is refused
        // while "tenant-0001" in the test above is accepted.
        Console.SetIn(new StringReader("tenant-01\nalice\nkey-a\ninfo\n"));

        Assert.Equal("Invalid tenantId length", await Refused(() => new NewProfileHandler(Services).ExecuteAsync()));
        Assert.False(File.Exists(Path.Combine(Home, ".blacksmith", "profiles.json")));
    }

    [Fact]
    public async Task Profiles_marks_the_active_profile_and_shows_square_brackets_as_typed()
    {
        // The second profile written becomes the active one, which is why only bob's row carries
        // the '*' marker.
        await Storage.WriteTenantSecurityContextFileAsync(new() { TenantId = "tenant-0003", UserId = "carol", OtherInfo = "lab [test]" });
        await Storage.WriteTenantSecurityContextFileAsync(new() { TenantId = "tenant-0002", UserId = "bob", OtherInfo = "lab [test]" });

        var output = await Run("profiles");

        Assert.Matches(@"│\s+│ carol@tenant-0003\s+│ carol\s+│ lab \[test\]", output);
        Assert.Matches(@"│\s+\*\s+│ bob@tenant-0002\s+│ bob\s+│ lab \[test\]", output);
    }

    [Fact]
    public async Task Set_profile_activates_a_stored_profile_and_refuses_an_unknown_one()
    {
        await UseProfile();
        await Storage.WriteTenantSecurityContextFileAsync(new() { TenantId = "tenant-0002", UserId = "bob" });

        // The stored profile is addressed by its key, here "tester@" followed by this test's
        // tenant id.
        Assert.Contains("[Active] tester@" + TenantId, await Run($"profile active set-profile tester@{TenantId}"));
        Assert.Equal("tester@" + TenantId, (await Storage.ReadTenantSecurityContextFile()).GetActive().key);

        Assert.Equal("Tenant profile name 'nobody' does not exists",
            await Refused(() => new ActivateProfileHandler(Services, false, "nobody").ExecuteAsync()));
    }

    [Fact]
    public async Task Interactive_activates_the_chosen_profile()
    {
        await UseProfile();
        await Storage.WriteTenantSecurityContextFileAsync(new() { TenantId = "tenant-0002", UserId = "bob", OtherInfo = "lab [test]" });
        // Activating tester first means the interactive pick has to move the active profile away
        // from it.
        await Run($"profile active set-profile tester@{TenantId}");

        // Down then Enter selects the entry below the first one, and the assertion shows that
        // entry is bob's.
        await Run("profile active interactive", keys: "↓\n");

        Assert.Equal("bob@tenant-0002", (await Storage.ReadTenantSecurityContextFile()).GetActive().key);
    }

    [Fact]
    public async Task Delete_removes_a_confirmed_profile_and_refuses_an_unknown_one()
    {
        await UseProfile();

        Assert.Contains("Profile deleted.", await Run($"profile delete -p tester@{TenantId}", keys: "y\n"));
        Assert.Empty((await Storage.ReadTenantSecurityContextFile()).Security);

        Assert.Equal("Profile not found", await Refused(() => new DeleteProfileHandler(Services, "nobody").ExecuteAsync()));
    }

    [Fact]
    public async Task Edit_changes_the_entered_fields_and_keeps_the_skipped_ones()
    {
        await Storage.WriteTenantSecurityContextFileAsync(new() { TenantId = TenantId, UserId = "tester", ApiKey = "key", OtherInfo = "lab [test]" });

        // A blank line keeps the current value, so only the third prompt, the api key, changes.
        await Run("profile edit", "\n\nnew-key\n\n");

        var (_, profile) = (await Storage.ReadTenantSecurityContextFile()).GetActive();
        Assert.Equal((TenantId, "tester", "new-key", "lab [test]"), (profile.TenantId, profile.UserId, profile.ApiKey, profile.OtherInfo));
    }

    [Fact]
    public async Task Edit_with_every_field_skipped_changes_nothing()
    {
        await UseProfile();
        // All four answers are blank, which the handler treats as a cancelled edit.
        Console.SetIn(new StringReader("\n\n\n\n"));

        Assert.Equal("Operation cancelled. Nothing was changed", await Refused(() => new EditProfileHandler(Services).ExecuteAsync()));
        Assert.Equal("key", (await Storage.ReadTenantSecurityContextFile()).GetActive().profile.ApiKey);
    }

    [Fact]
    public async Task Path_prints_the_profile_folder()
    {
        // Trim removes the newline that follows the printed path.
        Assert.Equal(Path.Combine(Home, ".blacksmith"), (await Run("profile path")).Trim());
    }

    [Fact]
    public async Task A_service_command_without_an_active_profile_stops()
    {
        // UseProfile is not called, so the new HOME holds no profile at all.
        Assert.StartsWith("No active profile", await Refused(() => new GetPipelineListHandler(Services).ExecuteAsync()));
    }
}
