/*
 * Finds the .cfg and .xml files at the top level of a BRenBot folder and of its plugins subfolder,
 * and classifies each one as XML, key-value or plain text. It also saves edited ConfigFileModel
 * instances. A save is refused if the file changed on disk since it was loaded or lies outside the
 * root. Otherwise the current file is first copied under ConfigManagerBackups/stamp, and the new
 * bytes go through a temporary file that is moved over the target. MarkSaved then records their
 * hash.
 */
using System.IO;
using System.Security.Cryptography;

namespace BRenBotConfigManager;

public sealed class ConfigService
{
    /// <summary>
    /// Files with these names are treated as key-value without sampling their content; matching
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> StructuredCfg = new(StringComparer.OrdinalIgnoreCase) { "brenbot.cfg", "teams.cfg", "presets.cfg", "custom_commands.cfg" };

    /// <summary>
    /// A missing root yields an empty list. Subfolders other than plugins are not searched. The
    /// result is sorted by category and then by relative path.
    /// </summary>
    public IReadOnlyList<ConfigFileInfo> Discover(string root)
    {
        if (!Directory.Exists(root)) return [];
        var result = new List<ConfigFileInfo>();
        AddDirectory(root, root, "Core", result);
        var plugins = Path.Combine(root, "plugins");
        if (Directory.Exists(plugins)) AddDirectory(root, plugins, "Plugins", result);
        return result.OrderBy(item => item.GroupName).ThenBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void AddDirectory(string root, string directory, string group, List<ConfigFileInfo> result)
    {
        foreach (var path in Directory.EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly))
        {
            var extension = Path.GetExtension(path);
            if (!extension.Equals(".cfg", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)) continue;
            var name = Path.GetFileName(path);
            var format = extension.Equals(".xml", StringComparison.OrdinalIgnoreCase) ? ConfigFormat.Xml :
                         StructuredCfg.Contains(name) || LooksLikeKeyValue(path) ? ConfigFormat.KeyValue : ConfigFormat.Text;
            var category = group == "Plugins" ? "Plugin Settings" : format == ConfigFormat.Text ? "Lists and Messages" : "Core Settings";
            result.Add(new ConfigFileInfo(path, Path.GetRelativePath(root, path), category, format));
        }
    }

    /// <summary>
    /// Returns true if any of the first 100 lines that is not blank, a comment or a section header
    /// contains '='.
    /// </summary>
    private static bool LooksLikeKeyValue(string path)
    {
        foreach (var raw in File.ReadLines(path).Take(100))
        {
            var line = raw.TrimStart();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';') || line.StartsWith('[')) continue;
            if (line.Contains('=')) return true;
        }
        return false;
    }

    /// <summary>
    /// Files saved with the same stamp share one backup folder; a second backup with the same stamp
    /// and path overwrites the first.
    /// </summary>
    public string Save(ConfigFileModel file, string root, string stamp)
    {
        if (file.HasExternalChange()) throw new IOException(file.Name + " changed externally after it was loaded.");
        var relative = Path.GetRelativePath(root, file.Info.FullPath);
        // A relative path starting with ".." means the file sits above the root.
        if (relative.StartsWith("..", StringComparison.Ordinal)) throw new InvalidOperationException("File is outside the selected BRenBot folder.");
        var run = Path.Combine(root, "ConfigManagerBackups", stamp);
        var backup = Path.Combine(run, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        File.Copy(file.Info.FullPath, backup, true);
        var bytes = file.RenderBytes();
        var temporary = file.Info.FullPath + ".bcm." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            // Moving with overwrite replaces the target in one step, so a failed write leaves the
            // original file in place.
            File.Move(temporary, file.Info.FullPath, true);
            // The hash of the written bytes makes the next HasExternalChange match the new
            // content.
            file.MarkSaved(SHA256.HashData(bytes));
            return backup;
        }
        finally
        {
            // After a successful move the temporary file no longer exists; this only removes one
            // left by a failed write or move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
