/*
 * Keeps the profile list as indented JSON under the user's local application data folder. Load
 * returns the stored list when it has at least one entry. Otherwise it builds defaults from the
 * given local root plus the share profile, leaving the share out when the local root already
 * equals it, ignoring case.
 */
using System.IO;
using System.Text.Json;

namespace BRenBotConfigManager;

public sealed class ProfileStore
{
    private readonly string storePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRenBotConfigManager", "profiles.json");

    public List<BotProfile> Load(string localRoot)
    {
        try
        {
            if (File.Exists(storePath))
            {
                // An empty or null stored list falls through to the defaults, just as a read or
                // parse error does.
                var stored = JsonSerializer.Deserialize<List<BotProfile>>(File.ReadAllText(storePath));
                if (stored is { Count: > 0 })
                {
                    return stored;
                }
            }
        }
        catch
        {
            // A damaged local profile list must not block access to the mapped share.
        }

        var profiles = new List<BotProfile>();
        if (!string.IsNullOrWhiteSpace(localRoot))
        {
            profiles.Add(new BotProfile { Name = "Local BRenBot", RootPath = localRoot });
        }

        const string shareRoot = @"\\fileserver.example\Media\Server\BRenBot";
        // When FindDefaultRoot fell back to the share, localRoot equals it, and only the local
        // profile is created.
        if (!profiles.Any(profile => profile.RootPath.Equals(shareRoot, StringComparison.OrdinalIgnoreCase)))
        {
            profiles.Add(new BotProfile { Name = "File server", RootPath = shareRoot });
        }

        return profiles;
    }

    public void Save(IEnumerable<BotProfile> profiles)
    {
        // The folder is created before the first write. Write errors are not caught and reach the
        // caller.
        Directory.CreateDirectory(Path.GetDirectoryName(storePath)!);
        File.WriteAllText(storePath, JsonSerializer.Serialize(profiles, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }
}
