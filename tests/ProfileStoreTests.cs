/*
 * Checks that ProfileStore falls back to default profiles when nothing usable is stored, and that
 * saved profiles read back in order. The constructor points XDG_DATA_HOME at a fresh temporary
 * folder and Dispose restores the previous value, so the store never touches the real user data
 * folder.
 */
using Xunit;

namespace BRenBotConfigManager.Tests;

/// <summary>
/// On Linux the store's folder comes from XDG_DATA_HOME, and only while that folder exists.
/// </summary>
public sealed class ProfileStoreTests : IDisposable
{
    private readonly string data = Directory.CreateTempSubdirectory("bcm-data-").FullName;
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public ProfileStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(data, true);
    }

    private static string[] Describe(List<BotProfile> profiles) => profiles.Select(profile => profile.Name + "|" + profile.RootPath).ToArray();

    [Fact]
    public void DefaultsAreUsedWhenNothingUsableIsStored()
    {
        const string share = @"\\fileserver.example\Media\Server\BRenBot";
        // The local profile takes the given path, and the file-server profile is added unless the
        // given path equals its share ignoring case.
        Assert.Equal(new[] { "Local BRenBot|/bots/one", "File server|" + share }, Describe(new ProfileStore().Load("/bots/one")));
        Assert.Equal(new[] { "Local BRenBot|" + share.ToUpperInvariant() }, Describe(new ProfileStore().Load(share.ToUpperInvariant())));

        // An empty saved list, a blank path and a damaged profiles.json each leave only the
        // file-server default.
        new ProfileStore().Save([]);
        Assert.Equal(new[] { "File server|" + share }, Describe(new ProfileStore().Load(" ")));
        File.WriteAllText(Path.Combine(data, "BRenBotConfigManager", "profiles.json"), "{ damaged");
        Assert.Equal(new[] { "File server|" + share }, Describe(new ProfileStore().Load(string.Empty)));
    }

    [Fact]
    public void SavedProfilesAreReadBack()
    {
        new ProfileStore().Save([new BotProfile { Name = "Test", RootPath = "/bots/test" }, new BotProfile { Name = "Live", RootPath = "/bots/live" }]);

        Assert.Equal(new[] { "Test|/bots/test", "Live|/bots/live" }, Describe(new ProfileStore().Load("/bots/one")));
    }
}
