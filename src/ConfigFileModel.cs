/*
 * Loads one config file and holds it as an XDocument for XML, as a list of lines with their
 * endings for key-value files, or as plain text otherwise. BuildSections turns the parsed form
 * into SettingSection groups of SettingRow entries. Each row carries a callback that writes an
 * edit straight back into that parsed form and marks the model dirty. Render rebuilds the text
 * from the parsed form, so untouched lines and whitespace come back as they were read, and
 * RenderBytes re-encodes it with the original encoding and BOM. The SHA-256 of the bytes last
 * loaded or saved lets HasExternalChange notice edits made on disk.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BRenBotConfigManager;

public sealed class ConfigFileModel : NotifyModel
{
    /// <summary>
    /// Captures the whitespace around the key and '=' so an edit can rebuild the line with only the
    /// value changed. For "  Port = 4848": indent "  ", key "Port", before " ", after " ", value
    /// "4848". The key may not start with white space, '#', ';' or '=', so an indented comment is
    /// never an entry.
    /// </summary>
    private static readonly Regex EntryPattern = new("^(?<indent>\\s*)(?<key>[^\\s#;=][^=]*?)(?<before>\\s*)=(?<after>\\s*)(?<value>.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a line that holds only a bracketed name, with optional white space around it:
    /// "[Teams]" gives "Teams", but "[a] b" is not a section.
    /// </summary>
    private static readonly Regex SectionPattern = new("^\\s*\\[(?<name>[^\\]]+)\\]\\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Set by Load from DetectEncoding; RenderBytes writes the preamble back only when this is
    /// true.
    /// </summary>
    private bool hasBom;
    private XDocument? xml;
    /// <summary>
    /// Empty until Load succeeds, then the hash of the bytes last read from or written to disk.
    /// </summary>
    private byte[] loadedHash = [];
    private Encoding encoding = new UTF8Encoding(false);
    /// <summary>
    /// Render returns this as the content only for plain-text files; the other formats render from
    /// xml or lines.
    /// </summary>
    private string rawText = string.Empty;
    /// <summary>
    /// Filled only for key-value files; every line, including comments and blanks, is kept so the
    /// file can be rebuilt unchanged.
    /// </summary>
    private List<TextLine> lines = [];

    /// <summary>
    /// Windows-1252, the fallback of DetectEncoding, exists on .NET only once this provider is
    /// registered.
    /// </summary>
    static ConfigFileModel() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    /// <summary>
    /// Any I/O or XML parse exception from Load leaves the constructor, so no model exists for a
    /// file that cannot be read.
    /// </summary>
    public ConfigFileModel(ConfigFileInfo info) { Info = info; Load(); }
    public ConfigFileInfo Info { get; }
    public string Name => Path.GetFileName(Info.FullPath);
    public string RelativePath => Info.RelativePath;
    public string GroupName => Info.GroupName;
    /// <summary>
    /// A dirty "brenbot.cfg" shows as "brenbot.cfg  *".
    /// </summary>
    public string DisplayName => IsDirty ? Name + "  *" : Name;
    public bool IsDirty { get; private set; }
    public ObservableCollection<SettingSection> Sections { get; } = [];
    /// <summary>
    /// Rendered on every read, so it reflects row edits; NotifyState raises it for that reason.
    /// </summary>
    public string RawText => Render();

    public void Load()
    {
        var bytes = File.ReadAllBytes(Info.FullPath);
        // Decoding skips the BOM bytes, so rawText never starts with a BOM character. RenderBytes
        // adds the BOM back on save. The hash is taken only once parsing succeeds, so a file that
        // fails to reload still counts as changed on disk.
        encoding = DetectEncoding(bytes, out var offset, out hasBom); rawText = encoding.GetString(bytes, offset, bytes.Length - offset); ParseRaw(rawText); loadedHash = SHA256.HashData(bytes);
        IsDirty = false; NotifyState();
    }
    /// <summary>
    /// Parsing runs first, so if XDocument.Parse throws, rawText, the sections and the dirty flag
    /// keep their earlier state. The sections are rebuilt, so rows bound to the old parse are
    /// dropped.
    /// </summary>
    public void ReplaceRaw(string text) { ParseRaw(text); rawText = text; MarkDirty(); }
    public byte[] RenderBytes()
    {
        // Encoding.Unicode gives the FF FE preamble and UTF8Encoding(true) gives EF BB BF,
        // matching what DetectEncoding stripped.
        var bytes = encoding.GetBytes(Render()); if (!hasBom) return bytes;
        var pre = encoding.GetPreamble(); var all = new byte[pre.Length + bytes.Length]; Buffer.BlockCopy(pre, 0, all, 0, pre.Length); Buffer.BlockCopy(bytes, 0, all, pre.Length, bytes.Length); return all;
    }
    /// <summary>
    /// A deleted file also counts as changed.
    /// </summary>
    public bool HasExternalChange() => !File.Exists(Info.FullPath) || !loadedHash.SequenceEqual(SHA256.HashData(File.ReadAllBytes(Info.FullPath)));
    /// <summary>
    /// The caller passes the hash of the bytes it wrote; rawText is refreshed so the plain-text
    /// path also matches what is on disk.
    /// </summary>
    public void MarkSaved(byte[] hash) { loadedHash = hash; rawText = Render(); IsDirty = false; NotifyState(); }

    /// <summary>
    /// The sections are rebuilt from the parsed form first, so filters never stack and an empty
    /// filter restores everything. A section whose name matches keeps all its rows; any other keeps
    /// only the rows whose name or value matches, and is removed if none do. Walking backwards
    /// keeps RemoveAt from skipping items.
    /// </summary>
    public void FilterSections(string filter)
    {
        BuildSections();
        if (string.IsNullOrWhiteSpace(filter)) return;
        for (var index = Sections.Count - 1; index >= 0; index--)
        {
            var section = Sections[index];
            if (!section.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                var matches = section.Rows.Where(row => row.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) || row.Value.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0) Sections.RemoveAt(index);
                else { section.Rows.Clear(); foreach (var row in matches) section.Rows.Add(row); }
            }
        }
    }

    /// <summary>
    /// XML keeps its white space so the rendered output keeps the file's layout; plain-text files
    /// have no parsed form at all.
    /// </summary>
    private void ParseRaw(string text)
    {
        if (Info.Format == ConfigFormat.Xml)
        {
            xml = XDocument.Parse(text, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo); lines = [];
        }
        else if (Info.Format == ConfigFormat.KeyValue) { lines = SplitLines(text); xml = null; }
        else { xml = null; lines = []; }
        BuildSections();
    }

    private void BuildSections()
    {
        Sections.Clear();
        if (Info.Format == ConfigFormat.Xml && xml is not null) BuildXmlSections();
        else if (Info.Format == ConfigFormat.KeyValue) BuildKeyValueSections();
        else Sections.Add(new SettingSection { Name = "Raw editor only", Info = "This file is an ordered list rather than named settings. Edit it in the Raw File tab." });
    }

    /// <summary>
    /// Sections are keyed case-insensitively, so "[teams]" and "[Teams]" merge into one, in order
    /// of first appearance. Entries before any header go to "General". Besides bracketed headers, a
    /// '#' line of ten or more dashes followed by a '#' comment names a section: "#----------" then
    /// "# Bot Settings" puts the following entries under "Bot Settings". Sections left without rows
    /// are removed at the end.
    /// </summary>
    private void BuildKeyValueSections()
    {
        var sections = new Dictionary<string, SettingSection>(StringComparer.OrdinalIgnoreCase);
        SettingSection Get(string name, string info)
        {
            if (sections.TryGetValue(name, out var existing)) return existing;
            var section = new SettingSection { Name = name, Info = info }; sections[name] = section; Sections.Add(section); return section;
        }
        var current = Get("General", "Settings before the first named section.");
        var documentation = false;
        foreach (var line in lines)
        {
            var trimmed = line.Text.Trim();
            var sectionMatch = SectionPattern.Match(line.Text);
            if (sectionMatch.Success) { current = Get(sectionMatch.Groups["name"].Value, string.Empty); documentation = false; continue; }
            if (Regex.IsMatch(trimmed, "^#-{10,}\\s*$")) { documentation = true; continue; }
            if (documentation && trimmed.StartsWith('#'))
            {
                var title = trimmed.TrimStart('#').Trim();
                // A bare "#" gives an empty title, so the current section stays and the pending
                // heading ends.
                if (title.Length > 0) current = Get(title, string.Empty);
                documentation = false;
                continue;
            }
            if (trimmed.Length == 0) { documentation = false; continue; }
            // A ';' comment keeps a pending heading open; any line that is not a comment closes
            // it.
            if (!trimmed.StartsWith('#') && !trimmed.StartsWith(';')) documentation = false;
            var match = EntryPattern.Match(line.Text);
            // Keys cannot start with '#' or ';', so commented-out entries such as "# Port = 1" are
            // skipped.
            if (!match.Success) continue;
            var key = match.Groups["key"].Value.Trim(); var value = match.Groups["value"].Value;
            // The callback rebuilds the whole line from the captured groups, so only the value
            // changes and the line ending is untouched. The value group runs to the end of the
            // line, so any trailing text is shown and replaced as part of the value.
            current.Rows.Add(new SettingRow(key, value, updated => { line.Text = $"{match.Groups["indent"].Value}{match.Groups["key"].Value}{match.Groups["before"].Value}={match.Groups["after"].Value}{updated}"; MarkDirty(); }));
        }
        foreach (var section in Sections.Where(section => section.Rows.Count == 0).ToList()) Sections.Remove(section);
    }

    /// <summary>
    /// Keeping each line's own ending lets files with mixed or missing final newlines render back
    /// byte for byte.
    /// </summary>
    private sealed class TextLine(string text, string ending)
    {
        public string Text { get; set; } = text;
        public string Ending { get; } = ending;
    }

    /// <summary>
    /// Reads cvar entries under &lt;config&gt;, &lt;command&gt; elements under any root, permission
    /// levels under a "commands" root and per-map blocks under a "mapsettings" root. A file that
    /// matches none of these gets a single raw-editor notice.
    /// </summary>
    private void BuildXmlSections()
    {
        var root = xml?.Root; if (root is null) return;
        var config = root.Element("config");
        if (config is not null)
        {
            var section = new SettingSection { Name = "Plugin settings", Info = "Values read by this plugin when it is loaded." };
            foreach (var cvar in config.Elements("cvar")) { var name = (string?)cvar.Attribute("name") ?? "setting"; var value = (string?)cvar.Attribute("value") ?? string.Empty; section.Rows.Add(XmlAttributeRow(name, value, cvar, "value")); }
            if (section.Rows.Count > 0) Sections.Add(section);
        }
        foreach (var command in root.Elements("command")) AddCommandSection(command);
        if (root.Name.LocalName == "commands") foreach (var permission in root.Element("level")?.Elements("permission") ?? Array.Empty<XElement>())
        {
            var level = (string?)permission.Attribute("level") ?? "?"; var section = new SettingSection { Name = "Permission level " + level, Info = "IRC and ingame groups assigned to this BRenBot permission level." };
            section.Rows.Add(XmlListRow("User groups", permission, "usergroup"));
            Sections.Add(section);
        }
        if (root.Name.LocalName == "mapsettings") foreach (var map in root.Elements())
        {
            // A "default" element is titled as the default; every other child is named by its
            // "name" attribute.
            var name = map.Name.LocalName == "default" ? "Default map settings" : "Map: " + ((string?)map.Attribute("name") ?? "unnamed"); var section = new SettingSection { Name = name, Info = "Per-map values override the default map settings." };
            // Assigning element.Value replaces all child content with the text.
            foreach (var value in map.Elements()) section.Rows.Add(XmlElementRow(value.Name.LocalName, value));
            Sections.Add(section);
        }
        if (Sections.Count == 0) Sections.Add(new SettingSection { Name = "Raw editor only", Info = "No editable command, cvar, or map settings were found. Use the Raw File tab." });
    }

    /// <summary>
    /// The five known children are checked in a fixed order; "permission" is edited through its
    /// "level" attribute and the rest through "value". A child or attribute that is absent produces
    /// no row, but the section is still added.
    /// </summary>
    private void AddCommandSection(XElement command)
    {
        var name = (string?)command.Attribute("name") ?? "unnamed"; var section = new SettingSection { Name = "Command: " + name, Info = "Command access, help and channel/group settings." };
        foreach (var childName in new[] { "permission", "syntax", "help", "enabled", "hideInHelp" })
        {
            var child = command.Element(childName); if (child is null) continue;
            var attribute = child.Attribute(childName is "permission" ? "level" : "value"); if (attribute is not null) section.Rows.Add(XmlAttributeRow(childName, attribute.Value, child, attribute.Name.LocalName));
        }
        if (command.Elements("group").Any()) section.Rows.Add(XmlListRow("groups", command, "group"));
        if (command.Elements("alias").Any()) section.Rows.Add(XmlListRow("aliases", command, "alias"));
        Sections.Add(section);
    }

    private SettingRow XmlAttributeRow(string name, string value, XElement element, string attributeName) => new(name, value, updated => { element.SetAttributeValue(attributeName, updated); MarkDirty(); });
    private SettingRow XmlElementRow(string name, XElement element) => new(name, element.Value, updated => { element.Value = updated; MarkDirty(); });
    /// <summary>
    /// The repeated elements appear as one comma-separated value. On edit the text is split on
    /// commas, trimmed, and empty parts dropped. The first existing element is replaced by the new
    /// elements so they stay in place, and the others are removed: groups "a","b" edited to "a, c,
    /// d" become three groups where "a" was. With no existing elements the new ones are appended to
    /// the parent, and an empty value removes them all.
    /// </summary>
    private SettingRow XmlListRow(string name, XElement parent, string elementName)
    {
        var value = string.Join(", ", parent.Elements(elementName).Select(item => item.Value));
        return new SettingRow(name, value, updated =>
        {
            var existing = parent.Elements(elementName).ToList();
            var values = updated.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (existing.Count > 0)
            {
                foreach (var extra in existing.Skip(1)) extra.Remove();
                if (values.Length == 0) existing[0].Remove();
                else existing[0].ReplaceWith(values.Select(item => new XElement(elementName, item)));
            }
            else foreach (var item in values) parent.Add(new XElement(elementName, item));
            MarkDirty();
        }, type: "LIST");
    }

    private string Render()
    {
        // ToString never writes the declaration, so it is put back in front when the file has one.
        if (Info.Format == ConfigFormat.Xml && xml is not null) return xml.Declaration + xml.ToString(SaveOptions.DisableFormatting);
        // Joining each text with its ending reproduces the input exactly when nothing was edited.
        if (Info.Format == ConfigFormat.KeyValue) return string.Concat(lines.Select(line => line.Text + line.Ending));
        return rawText;
    }
    private void MarkDirty() { IsDirty = true; NotifyState(); }
    private void NotifyState() { Raise(nameof(IsDirty)); Raise(nameof(DisplayName)); Raise(nameof(RawText)); }
    /// <summary>
    /// The lazy pattern takes text up to "\r\n", "\n" or the end, and the zero-length match at the
    /// end is skipped. "a\r\nb" gives ("a", "\r\n") and ("b", ""); "a\n" gives only ("a", "\n"). A
    /// lone '\r' stays inside the text.
    /// </summary>
    private static List<TextLine> SplitLines(string text)
    {
        var result = new List<TextLine>();
        foreach (Match match in Regex.Matches(text, ".*?(?:\\r\\n|\\n|$)", RegexOptions.Singleline))
        {
            if (match.Value.Length == 0) continue;
            var ending = match.Value.EndsWith("\r\n", StringComparison.Ordinal) ? "\r\n" : match.Value.EndsWith('\n') ? "\n" : string.Empty;
            result.Add(new TextLine(match.Value[..^ending.Length], ending));
        }
        return result;
    }

    /// <summary>
    /// A UTF-8 BOM sets offset 3 and an FF FE BOM sets offset 2. Otherwise a strict UTF-8 decoder
    /// is tried, which throws on invalid bytes, and that failure selects code page 1252. An empty
    /// file decodes as UTF-8 without a BOM.
    /// </summary>
    private static Encoding DetectEncoding(byte[] bytes, out int offset, out bool bom)
    {
        if (bytes.AsSpan().StartsWith(Encoding.UTF8.GetPreamble())) { offset = 3; bom = true; return new UTF8Encoding(true); }
        if (bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe) { offset = 2; bom = true; return Encoding.Unicode; }
        offset = 0; bom = false;
        try { new UTF8Encoding(false, true).GetString(bytes); return new UTF8Encoding(false); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(1252); }
    }
}
