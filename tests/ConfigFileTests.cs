/*
 * Exercises the config editor end to end: each test writes bot files under a fresh temporary root,
 * finds them through ConfigService.Discover, wraps the match in a ConfigFileModel, edits rows or
 * raw text, and checks the resulting text, bytes or files on disk. The helpers share that root and
 * one ConfigService. Open needs exactly one discovered file with the given relative path, and Row
 * needs exactly one section and one row with the given names. The assertions cover several
 * guarantees: an edit changes only its own value, encoding, byte order mark and XML declaration
 * survive a save, and saving refuses files changed or removed on disk.
 */
using System.Text;
using System.Xml;
using Xunit;

namespace BRenBotConfigManager.Tests;

/// <summary>
/// Each test writes its own bot folder into a temporary directory and opens files through
/// ConfigService.Discover, as the main window does.
/// </summary>
public sealed class ConfigFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own directory and never sees
    /// another test's files; Dispose deletes it recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("bcm-").FullName;
    private readonly ConfigService service = new();

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Encoding.UTF8.GetBytes never emits a preamble, so files written here have no byte order
    /// mark; tests that need one go through WriteBytes directly.
    /// </summary>
    private string Write(string relative, string text) => WriteBytes(relative, Encoding.UTF8.GetBytes(text));

    private string WriteBytes(string relative, byte[] bytes)
    {
        var path = Path.Combine(root, relative);
        // Creates parent folders such as plugins/deep so nested relative paths can be written; the
        // directory name is never null here because the path always lies under root.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Single throws when Discover did not list the file, so a test fails here if discovery skips
    /// it or lists it twice.
    /// </summary>
    private ConfigFileModel Open(string relative) =>
        new(service.Discover(root).Single(info => info.RelativePath == relative));

    private static SettingRow Row(ConfigFileModel file, string section, string name) =>
        file.Sections.Single(item => item.Name == section).Rows.Single(row => row.Name == name);

    /// <summary>
    /// One cvar has a value and one has none, and the command holds a permission, a help text and
    /// two group elements; the self-closing tags have no space before the slash, which later
    /// expected texts rely on.
    /// </summary>
    private const string PluginXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plugin>\n  <config>\n    <cvar name=\"Interval\" value=\"30\"/>\n    <cvar name=\"Message\"/>\n  </config>\n  <command name=\"seen\">\n    <permission level=\"1\"/>\n    <help value=\"Last seen\"/>\n    <group>irc</group>\n    <group>admin</group>\n  </command>\n</plugin>\n";

    [Fact]
    public void DiscoverListsTopLevelCfgAndXmlFilesOfRootAndPluginsWithFormatAndGroup()
    {
        Write("brenbot.cfg", "Nick = Bot\n");
        Write("custom_commands.cfg", "!rules\n");
        Write("admins.cfg", "# admins\nalice\nbob\n");
        Write("notes.txt", "a = b\n");
        Write("backup/old.cfg", "a = b\n");
        Write("plugins/seen.xml", "<plugin/>");
        Write("plugins/deep/skip.xml", "<plugin/>");

        // Only top-level .cfg and .xml files of the root and of plugins are expected: notes.txt
        // has the wrong extension, backup/old.cfg sits in another folder, and
        // plugins/deep/skip.xml is one level too deep.
        var found = service.Discover(root).Select(info => (info.RelativePath, info.GroupName, info.Format)).ToList();

        Assert.Equal(new[]
        {
            ("brenbot.cfg", "Core Settings", ConfigFormat.KeyValue),
            ("custom_commands.cfg", "Core Settings", ConfigFormat.KeyValue),
            ("admins.cfg", "Lists and Messages", ConfigFormat.Text),
            (Path.Combine("plugins", "seen.xml"), "Plugin Settings", ConfigFormat.Xml)
        }, found);
        // A root that does not exist yields an empty list rather than an exception.
        Assert.Empty(service.Discover(Path.Combine(root, "missing")));
    }

    [Fact]
    public void KeyValueFileShowsSectionsAndAnEditChangesOnlyThatValue()
    {
        // Mixes CRLF and LF endings, an indented line with a trailing semicolon comment, a comment
        // after a dashed line, one bracket header written twice in different case, an empty value
        // and two commented-out settings.
        var text = "Nick = Bot\r\n#----------\n# Server Options\n  Port = 4848 ; game port\r\n\n[IRC]\nChannel=#chan\n[irc]\nKey =\n# Server=off\n  ; Mode = 2\n";
        Write("brenbot.cfg", text);
        var file = Open("brenbot.cfg");

        // Keys before any header fall into General, the comment after the dashed line opens Server
        // Options, and [IRC] and [irc] merge into one section.
        Assert.Equal(new[] { "General", "Server Options", "IRC" }, file.Sections.Select(section => section.Name));
        // Commented lines such as '# Server=off' and '; Mode = 2' give no rows, while 'Key =' with
        // an empty value does.
        Assert.Equal(new[] { "Channel", "Key" }, file.Sections[2].Rows.Select(row => row.Name));
        // The new value carries the trailing '; game port' along, so the row's value includes the
        // text after the semicolon.
        Row(file, "Server Options", "Port").Value = "5000 ; game port";

        Assert.True(file.IsDirty);
        // Only 4848 changes: line endings, indentation and blank lines stay byte for byte, and the
        // rendered bytes carry no preamble because the source had none.
        Assert.Equal(text.Replace("4848", "5000"), file.RawText);
        Assert.Equal(Encoding.UTF8.GetBytes(text.Replace("4848", "5000")), file.RenderBytes());
    }

    [Fact]
    public void PluginXmlShowsCvarsAndCommandAndEditsThem()
    {
        Write("plugins/seen.xml", PluginXml);
        var file = Open(Path.Combine("plugins", "seen.xml"));

        Assert.Equal(new[] { "Plugin settings", "Command: seen" }, file.Sections.Select(section => section.Name));
        // The two group elements collapse into one row named groups.
        Assert.Equal(new[] { "permission", "help", "groups" }, file.Sections[1].Rows.Select(row => row.Name));
        var groups = Row(file, "Command: seen", "groups");
        Assert.Equal(("irc, admin", "LIST"), (groups.Value, groups.ValueType));

        Row(file, "Plugin settings", "Message").Value = "hi";
        Row(file, "Command: seen", "permission").Value = "3";
        // The blank entry and surrounding spaces are dropped, leaving irc and mods, written back
        // with no line break between them.
        groups.Value = "irc, , mods ";

        // XDocument writes empty elements as "<name />", and removed groups leave their indent.
        var expected = PluginXml.Replace("\"/>", "\" />").Replace("<cvar name=\"Message\" />", "<cvar name=\"Message\" value=\"hi\" />")
            .Replace("level=\"1\"", "level=\"3\"").Replace("<group>irc</group>\n    <group>admin</group>", "<group>irc</group><group>mods</group>\n    ");
        Assert.Equal(expected, file.RawText);
    }

    [Fact]
    public void CommandsPermissionLevelsAndMapSettingsAreShownAndEdited()
    {
        Write("commands.xml", "<commands><level><permission level=\"2\"><usergroup>mods</usergroup></permission></level><command name=\"kick\"><enabled value=\"1\"/></command></commands>");
        Write("mapsettings.xml", "<mapsettings><default><timelimit>30</timelimit></default><map name=\"Field\"><timelimit>45</timelimit></map></mapsettings>");
        var commands = Open("commands.xml");
        var maps = Open("mapsettings.xml");

        // Command sections are listed before permission levels although the level element comes
        // first in the file.
        Assert.Equal(new[] { "Command: kick", "Permission level 2" }, commands.Sections.Select(section => section.Name));
        Row(commands, "Permission level 2", "User groups").Value = "mods,admins";
        // The comma list becomes one usergroup element per entry inside the same permission
        // element, and the untouched enabled element is still rewritten with a space before its
        // slash.
        Assert.Equal("<commands><level><permission level=\"2\"><usergroup>mods</usergroup><usergroup>admins</usergroup></permission></level><command name=\"kick\"><enabled value=\"1\" /></command></commands>", commands.RawText);

        Assert.Equal(new[] { "Default map settings", "Map: Field" }, maps.Sections.Select(section => section.Name));
        Row(maps, "Map: Field", "timelimit").Value = "60";
        // Only the Field map's timelimit changes; the default's 30 stays.
        Assert.Equal("<mapsettings><default><timelimit>30</timelimit></default><map name=\"Field\"><timelimit>60</timelimit></map></mapsettings>", maps.RawText);
    }

    [Fact]
    public void FilesWithoutSettingsAreRawOnly()
    {
        Write("admins.cfg", "alice\nbob\n");
        Write("other.xml", "<list><item/></list>");

        // A file with no recognisable settings gets a single placeholder section pointing to the
        // raw editor.
        Assert.Equal("Raw editor only", Open("admins.cfg").Sections.Single().Name);
        Assert.Equal("Raw editor only", Open("other.xml").Sections.Single().Name);
    }

    [Fact]
    public void RawTextReplacesTheModelAndInvalidXmlIsRefused()
    {
        Write("brenbot.cfg", "Nick = Bot\n");
        Write("plugins/seen.xml", PluginXml);
        var cfg = Open("brenbot.cfg");
        var xml = Open(Path.Combine("plugins", "seen.xml"));

        // Replacing raw text reparses it, so the old General section with Nick is gone and only
        // IRC remains.
        cfg.ReplaceRaw("[IRC]\nChannel = #new\n");
        Assert.Equal(("IRC", "#new"), (cfg.Sections.Single().Name, cfg.Sections.Single().Rows.Single().Value));
        Assert.True(cfg.IsDirty);

        // Unparsable XML throws and leaves the model as it was: raw text, both sections and the
        // clean state.
        Assert.Throws<XmlException>(() => xml.ReplaceRaw("<plugin><config>"));
        Assert.Equal(PluginXml.Replace("\"/>", "\" />"), xml.RawText);
        Assert.Equal(2, xml.Sections.Count);
        Assert.False(xml.IsDirty);
    }

    [Fact]
    public void SearchKeepsMatchingSectionsWholeAndMatchingRowsOnly()
    {
        Write("brenbot.cfg", "Nick = Bot\nPort = 4848\n[IRC]\nChannel = #chan\n[Server]\nGamePort = 1\nName = x\n");
        var file = Open("brenbot.cfg");

        file.FilterSections("port");
        // port matches the row names Port and GamePort but no section name, so General keeps only
        // its Port row.
        Assert.Equal(new[] { "General", "Server" }, file.Sections.Select(section => section.Name));
        Assert.Equal(new[] { "Port" }, file.Sections[0].Rows.Select(row => row.Name));
        // irc matches the IRC section name, so that section is kept whole.
        file.FilterSections("irc");
        Assert.Equal(new[] { "Channel" }, file.Sections.Single().Rows.Select(row => row.Name));
        // #CHAN matches the value #chan, so values are searched too and case is ignored.
        file.FilterSections("#CHAN");
        Assert.Equal("IRC", file.Sections.Single().Name);
        // A whitespace-only query clears the filter and all three sections return.
        file.FilterSections(" ");
        Assert.Equal(3, file.Sections.Count);
    }

    [Fact]
    public void SaveWritesBackupAndRefusesFilesChangedOnDisk()
    {
        var path = Write("plugins/seen.cfg", "Enabled = 1\n");
        var file = Open(Path.Combine("plugins", "seen.cfg"));
        file.Sections[0].Rows[0].Value = "0";

        // The stamp names a folder under ConfigManagerBackups in the given root; the old file is
        // copied there under its relative path before the new text is written, and that copy's
        // path is returned.
        var backup = service.Save(file, root, "20261216-120000");

        Assert.Equal(Path.Combine(root, "ConfigManagerBackups", "20261216-120000", "plugins", "seen.cfg"), backup);
        Assert.Equal("Enabled = 1\n", File.ReadAllText(backup));
        Assert.Equal("Enabled = 0\n", File.ReadAllText(path));
        Assert.False(file.IsDirty);

        // The disk no longer holds what was loaded, so Save throws IOException and leaves the
        // outside change in place.
        File.WriteAllText(path, "Enabled = 5\n");
        file.Sections[0].Rows[0].Value = "1";
        Assert.Throws<IOException>(() => service.Save(file, root, "20261216-120100"));
        Assert.Equal("Enabled = 5\n", File.ReadAllText(path));
        File.Delete(path);
        // A deleted file is refused the same way.
        Assert.Throws<IOException>(() => service.Save(file, root, "20261216-120100"));
        Write("brenbot.cfg", "Nick = Bot\n");
        // The given root does not contain brenbot.cfg, so Save throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => service.Save(Open("brenbot.cfg"), Path.Combine(root, "plugins"), "stamp"));
    }

    [Fact]
    public void ReloadDiscardsEdits()
    {
        Write("brenbot.cfg", "Nick = Bot\n");
        var file = Open("brenbot.cfg");
        file.Sections[0].Rows[0].Value = "Other";

        // Load rereads the file, dropping unsaved row edits and the dirty flag.
        file.Load();

        Assert.Equal("Bot", file.Sections[0].Rows[0].Value);
        Assert.Equal("Nick = Bot\n", file.RawText);
        Assert.False(file.IsDirty);

        // A reload that fails on XML broken on disk still leaves that file refused on save.
        var path = Write("plugins/seen.xml", PluginXml);
        var plugin = Open(Path.Combine("plugins", "seen.xml"));
        File.WriteAllText(path, "<plugin>");
        Assert.ThrowsAny<XmlException>(plugin.Load);
        Assert.Throws<IOException>(() => service.Save(plugin, root, "stamp"));
        // The broken file stays exactly as it was written outside.
        Assert.Equal("<plugin>", File.ReadAllText(path));
    }

    [Theory]
    [InlineData("utf-8")]
    [InlineData("utf-16")]
    public void ByteOrderMarkAndEncodingAreKeptOnSave(string name)
    {
        // The utf-16 name gives little-endian UTF-16, whose preamble is a two-byte byte order
        // mark.
        var encoding = Encoding.GetEncoding(name);
        var text = "Nick = Bot\r\nPort = 1\n";
        var path = WriteBytes("brenbot.cfg", [.. encoding.GetPreamble(), .. encoding.GetBytes(text)]);
        var file = Open("brenbot.cfg");
        // RawText holds the decoded text without the byte order mark.
        Assert.Equal(text, file.RawText);

        Row(file, "General", "Port").Value = "2";
        service.Save(file, root, "stamp");

        // Replace changes only Port's value because no other 1 appears in the text.
        Assert.Equal([.. encoding.GetPreamble(), .. encoding.GetBytes(text.Replace("1", "2"))], File.ReadAllBytes(path));
    }

    [Fact]
    public void Windows1252FileLoadsAndSavesBackInWindows1252()
    {
        // The lone byte after Ren is not valid UTF-8; the test expects it read as é and written
        // back as that same single byte.
        var path = WriteBytes("brenbot.cfg", [.. "Owner = Ren"u8, 0xE9, .. "\r\nPort = 1\r\n"u8]);
        var file = Open("brenbot.cfg");
        Assert.Equal("René", Row(file, "General", "Owner").Value);

        Row(file, "General", "Port").Value = "2";
        service.Save(file, root, "stamp");

        Assert.Equal([.. "Owner = Ren"u8, 0xE9, .. "\r\nPort = 2\r\n"u8], File.ReadAllBytes(path));
    }

    [Fact]
    public void XmlDeclarationIsKeptInRawTextAndOnSave()
    {
        var path = Write("plugins/seen.xml", PluginXml);
        var file = Open(Path.Combine("plugins", "seen.xml"));
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plugin>", file.RawText);

        Row(file, "Plugin settings", "Interval").Value = "60";
        service.Save(file, root, "stamp");

        // The declaration and the newline after it survive the save unchanged.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plugin>", File.ReadAllText(path));
    }

    [Fact]
    public void ValueTypeFollowsNameAndValueUnlessGivenExplicitly()
    {
        // Builds a row with a change callback that does nothing and an optional explicit type.
        static string Type(string name, string value, string? type = null) => new SettingRow(name, value, _ => { }, type).ValueType;

        // AdminGroups is typed LIST although its value 1 reads as BOOLEAN for ShowJoin.
        Assert.Equal("LIST", Type("AdminGroups", "1"));
        Assert.Equal("BOOLEAN", Type("ShowJoin", "1"));
        // 2 is not boolean, so it becomes NUMBER; 1.5 parses as a number but 1,5 does not, so a
        // dot is the decimal separator.
        Assert.Equal("NUMBER", Type("ShowJoin", "2"));
        Assert.Equal("NUMBER", Type("Rate", "1.5"));
        Assert.Equal("TEXT", Type("Rate", "1,5"));
        // An explicit type overrides the inferred one.
        Assert.Equal("LIST", Type("Rate", "1", "LIST"));
        // The type is recomputed when Value changes, so yes turns this row into TEXT.
        var row = new SettingRow("PluginEnabled", "1", _ => { });
        row.Value = "yes";
        Assert.Equal("TEXT", row.ValueType);
    }
}
