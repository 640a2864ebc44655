/*
 * Pairs a display name with a root folder path, and ToString returns the name.
 */
namespace BRenBotConfigManager;

public sealed class BotProfile
{
    public string Name { get; set; } = "BRenBot";
    public string RootPath { get; set; } = string.Empty;

    public override string ToString() => Name;
}
