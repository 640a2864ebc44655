/*
 * Lets the user edit BRenBot configuration files, one saved profile at a time. Selecting a profile
 * loads the files discovered under its root into a grouped, searchable list. Selecting a file
 * fills a section list, a settings grid and a raw text editor. Raw edits are tracked by rawPending
 * and applied through CommitRaw before any change of file, tab, profile, save or close, so text
 * that cannot be applied keeps the user on the raw tab. CanDiscard guards every action that throws
 * the loaded files away, and suppressProfileSelection stops the selection handler from asking
 * again while the code itself changes the profile selection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BRenBotConfigManager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Discovers the configuration files under a root and saves each one with a backup name.
    /// </summary>
    private readonly ConfigService service = new();
    private readonly ProfileStore profileStore = new();
    /// <summary>
    /// The file shown in the editors. It is null before any file is selected and after LoadRoot
    /// clears the list.
    /// </summary>
    private ConfigFileModel? currentFile;
    /// <summary>
    /// True only while SetRaw writes the editor, so text set from code is not counted as a user
    /// edit.
    /// </summary>
    private bool suppressRaw;
    private bool suppressProfileSelection;
    /// <summary>
    /// True once the user has typed in the raw editor and the text has not yet been applied to
    /// currentFile or replaced by SetRaw.
    /// </summary>
    private bool rawPending;
    public ObservableCollection<BotProfile> Profiles { get; } = new();
    public ObservableCollection<ConfigFileModel> Files { get; } = new();
    public ICollectionView FilesView { get; }

    public MainWindow()
    {
        // The default view groups the file list by each model's GroupName, and
        // SearchBox_TextChanged later sets a filter on this same view.
        FilesView = CollectionViewSource.GetDefaultView(Files);
        FilesView.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));
        InitializeComponent();
        DataContext = this;
        // The default root is used only when the store has no saved list to return.
        foreach (var profile in profileStore.Load(FindDefaultRoot()))
        {
            Profiles.Add(profile);
        }

        Loaded += (_, _) =>
        {
            // Selecting the first profile runs ProfileBox_SelectionChanged, which loads that
            // profile's files.
            if (Profiles.Count > 0)
            {
                ProfileBox.SelectedIndex = 0;
            }
        };
        Closing += (_, args) =>
        {
            // Closing is cancelled when the raw text cannot be applied or the user declines to
            // discard changes.
            if (!CanDiscard())
            {
                args.Cancel = true;
            }
        };
    }

    private BotProfile? CurrentProfile => ProfileBox.SelectedItem as BotProfile;

    /// <summary>
    /// Checks in order: the BRENBOT_CONFIG_ROOT variable, if that folder holds brenbot.cfg; then
    /// the application folder and up to six of its parents; then the share path. For example, a
    /// base folder C:\a\b\bin checks bin, b, a and C:\, and stops at the first that holds
    /// brenbot.cfg.
    /// </summary>
    private static string FindDefaultRoot()
    {
        var configured = Environment.GetEnvironmentVariable("BRENBOT_CONFIG_ROOT");
        if (!string.IsNullOrWhiteSpace(configured) &&
            File.Exists(Path.Combine(configured, "brenbot.cfg")))
        {
            return configured;
        }

        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        for (var depth = 0; directory is not null && depth < 7; depth++, directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "brenbot.cfg")))
            {
                return directory.FullName;
            }
        }

        // The mapped share is the natural default when no valid local copy is found.
        return @"\\fileserver.example\Media\Server\BRenBot";
    }

    private void ProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppressProfileSelection)
        {
            return;
        }

        if (!CanDiscard())
        {
            // The old selection is restored under the flag, so this restore neither prompts nor
            // reloads. On a first selection there is no removed item, and the box goes back to
            // null.
            suppressProfileSelection = true;
            ProfileBox.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            suppressProfileSelection = false;
            return;
        }

        LoadRoot();
    }

    private void AddProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ProfileDialog { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Profile is null)
        {
            return;
        }

        Profiles.Add(dialog.Profile);
        // The whole list is written at once. Selecting the new profile then runs the selection
        // handler, which asks before the current files are dropped.
        profileStore.Save(Profiles);
        ProfileBox.SelectedItem = dialog.Profile;
    }

    private void RemoveProfile_Click(object sender, RoutedEventArgs e)
    {
        var profile = CurrentProfile;
        if (profile is null || !CanDiscard())
        {
            return;
        }

        var result = MessageBox.Show(this,
            "Remove the saved profile '" + profile.Name + "'?\n\nNo BRenBot files will be deleted.",
            "Remove profile", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The index is taken before removal so that the profile now at the same position is
        // chosen. For example, removing index 2 of 3 leaves 2 profiles, and Min(2, 1) selects
        // index 1.
        var index = ProfileBox.SelectedIndex;
        // CanDiscard has already asked, so the selection changes below must not ask again, and
        // LoadRoot is called directly.
        suppressProfileSelection = true;
        Profiles.Remove(profile);
        profileStore.Save(Profiles);
        if (Profiles.Count > 0)
        {
            ProfileBox.SelectedIndex = Math.Min(index, Profiles.Count - 1);
        }
        suppressProfileSelection = false;
        // When no profiles remain, LoadRoot shows the prompt to add one.
        LoadRoot();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (CanDiscard())
        {
            LoadRoot();
        }
    }

    private void LoadRoot()
    {
        // State is cleared first, so an unavailable profile leaves empty editors and not the
        // previous root's files.
        Files.Clear();
        currentFile = null;
        SectionsList.ItemsSource = null;
        SettingsGrid.ItemsSource = null;

        var profile = CurrentProfile;
        if (profile is null)
        {
            SetStatus("Add or select a BRenBot profile.", true);
            return;
        }

        var root = profile.RootPath;
        if (!File.Exists(Path.Combine(root, "brenbot.cfg")))
        {
            SetStatus("Profile unavailable: " + root, true);
            return;
        }

        var problems = new List<string>();
        // The cursor is reset in finally, so an exception from Discover does not leave the wait
        // cursor showing.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            foreach (var discovered in service.Discover(root))
            {
                try
                {
                    // A file whose model cannot be built is recorded and skipped, and the others
                    // still load.
                    var model = new ConfigFileModel(discovered);
                    model.PropertyChanged += FileChanged;
                    Files.Add(model);
                }
                catch (Exception ex)
                {
                    problems.Add(discovered.RelativePath + ": " + ex.Message);
                }
            }
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        FilesView.Refresh();
        SetStatus($"Loaded {Files.Count} configuration files from {profile.Name}" +
                  (problems.Count > 0 ? $"; {problems.Count} failed" : string.Empty), problems.Count > 0);
        if (problems.Count > 0)
        {
            MessageBox.Show(this, string.Join("\n", problems), "Files not loaded",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        if (Files.Count > 0)
        {
            // Selecting the first file fills the editors through FilesList_SelectionChanged.
            FilesList.SelectedIndex = 0;
        }
        UpdateDirty();
    }

    private void FilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the file already shown changes nothing.
        if (FilesList.SelectedItem == currentFile)
        {
            return;
        }

        // If the raw text cannot be applied, the switch is skipped and the list goes back to the
        // file being edited.
        if (!CommitRaw())
        {
            // Setting the old item back runs this handler again, which then returns at the
            // equality check.
            FilesList.SelectedItem = currentFile;
            return;
        }

        currentFile = FilesList.SelectedItem as ConfigFileModel;
        if (currentFile is null)
        {
            return;
        }

        FileTitle.Text = currentFile.Name;
        FilePathText.Text = currentFile.Info.FullPath;
        RefreshSections();
        SetRaw(currentFile.RawText);
    }

    private void SectionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var section = SectionsList.SelectedItem as SettingSection;
        // A null section clears the grid and hides the info panel.
        SettingsGrid.ItemsSource = section?.Rows;
        SectionInfo.Text = section?.Info ?? string.Empty;
        SectionInfoPanel.Visibility = string.IsNullOrEmpty(SectionInfo.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (FilesView is null)
        {
            return;
        }

        var search = SearchBox.Text.Trim();
        // A file matches on its name, relative path or raw text, ignoring case, and an empty
        // search matches every file. The search text is captured in the lambda, so the filter is
        // replaced on each change.
        FilesView.Filter = item => item is ConfigFileModel file &&
            (search.Length == 0 ||
             file.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             file.RelativePath.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             file.RawText.Contains(search, StringComparison.OrdinalIgnoreCase));
        FilesView.Refresh();
        RefreshSections();
    }

    private void RefreshSections()
    {
        if (currentFile is null)
        {
            return;
        }

        // The selected section is remembered by name and kept if it survives the filter. Otherwise
        // the first section is selected, or none when the list is empty.
        var selectedName = (SectionsList.SelectedItem as SettingSection)?.Name;
        currentFile.FilterSections(SearchBox.Text.Trim());
        SectionsList.ItemsSource = currentFile.Sections;
        SectionsList.SelectedItem = currentFile.Sections.FirstOrDefault(section => section.Name == selectedName)
            ?? currentFile.Sections.FirstOrDefault();
    }

    private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the lists and grid inside the tabs, so only the tab
        // control's own changes are handled here.
        if (e.Source != EditorTabs || currentFile is null)
        {
            return;
        }

        // Index 1 is the raw tab. Entering it reloads the text from the model, and leaving it
        // applies the edits. When CommitRaw sends the user back because the text is invalid, the
        // pending text is kept as typed.
        if (EditorTabs.SelectedIndex == 1)
        {
            if (!rawPending)
            {
                SetRaw(currentFile.RawText);
            }
        }
        else if (CommitRaw())
        {
            RefreshSections();
        }
    }

    private void RawEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only text typed while the editor has keyboard focus counts as a pending edit.
        if (suppressRaw || !RawEditor.IsKeyboardFocusWithin)
        {
            return;
        }
        rawPending = true;
        DirtyText.Text = "RAW EDITS PENDING";
    }

    private void SetRaw(string text)
    {
        // Resetting rawPending here drops any uncommitted raw edits.
        suppressRaw = true;
        RawEditor.Text = text;
        suppressRaw = false;
        rawPending = false;
    }

    private bool CommitRaw()
    {
        // Returns true when nothing is pending or the text was applied. Returns false when
        // ReplaceRaw throws; rawPending then stays true.
        if (!rawPending || currentFile is null)
        {
            return true;
        }

        try
        {
            currentFile.ReplaceRaw(RawEditor.Text);
            rawPending = false;
            UpdateDirty();
            return true;
        }
        catch (Exception ex)
        {
            // Switching to the raw tab runs EditorTabs_SelectionChanged, which sees rawPending and
            // keeps the typed text.
            EditorTabs.SelectedIndex = 1;
            SetStatus("Raw XML is invalid and was not applied.", true);
            MessageBox.Show(this, ex.Message, "Invalid configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (currentFile is null)
        {
            return;
        }

        // The user is asked only when the file or the raw editor has unsaved changes.
        if ((currentFile.IsDirty || rawPending) &&
            MessageBox.Show(this, "Discard this file's unsaved changes?", "Reload",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // A file deleted, locked or now unreadable is reported instead of ending the program.
        try
        {
            currentFile.Load();
        }
        catch (Exception ex)
        {
            SetStatus("Reload failed: " + currentFile.Name, true);
            MessageBox.Show(this, ex.Message, "Reload failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        RefreshSections();
        // Loading replaces the model, so the raw editor is rewritten and any pending raw text is
        // dropped.
        SetRaw(currentFile.RawText);
        SetStatus("Reloaded " + currentFile.Name);
    }

    private void SaveFile_Click(object sender, RoutedEventArgs e)
    {
        // The cell edit and then the row edit are committed, so a value still being edited reaches
        // its row's setter before dirtiness is checked.
        SettingsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SettingsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (CommitRaw() && currentFile?.IsDirty == true)
        {
            SaveFiles([currentFile]);
        }
    }

    private void SaveAll_Click(object sender, RoutedEventArgs e)
    {
        SettingsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SettingsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (CommitRaw())
        {
            SaveFiles(Files.Where(file => file.IsDirty).ToList());
        }
    }

    private void SaveFiles(IReadOnlyList<ConfigFileModel> files)
    {
        if (files.Count == 0)
        {
            return;
        }

        // Without a profile root, nothing is saved.
        var root = CurrentProfile?.RootPath;
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }

        // One backup name, from local time to the second, is shared by every file in the batch. A
        // failure on one file is recorded and the rest are still saved.
        var backupName = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var problems = new List<string>();
        foreach (var file in files)
        {
            try
            {
                service.Save(file, root, backupName);
            }
            catch (Exception ex)
            {
                problems.Add(file.Name + ": " + ex.Message);
            }
        }

        UpdateDirty();
        FilesList.Items.Refresh();
        // The raw editor is refreshed from the current model after saving.
        SetRaw(currentFile?.RawText ?? string.Empty);
        if (problems.Count == 0)
        {
            SetStatus($"Saved {files.Count} file(s); backup: ConfigManagerBackups\\{backupName}");
        }
        else
        {
            // For example, 3 files with 1 failure report "Saved 2; 1 failed".
            SetStatus($"Saved {files.Count - problems.Count}; {problems.Count} failed", true);
            MessageBox.Show(this, string.Join("\n", problems), "Save incomplete",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private bool CanDiscard()
    {
        // Returns false when the raw text cannot be applied. Otherwise returns true when no file
        // is dirty or the user agrees to discard.
        if (!CommitRaw())
        {
            return false;
        }

        return !Files.Any(file => file.IsDirty) ||
               MessageBox.Show(this, "Discard all unsaved changes?", "Unsaved changes",
                   MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void FileChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any loaded model reporting a change to IsDirty or DisplayName triggers a recount.
        if (e.PropertyName is nameof(ConfigFileModel.IsDirty) or nameof(ConfigFileModel.DisplayName))
        {
            UpdateDirty();
        }
    }

    private void UpdateDirty()
    {
        var count = Files.Count(file => file.IsDirty);
        // A count of 0 clears the text, 1 gives "1 UNSAVED FILE" and 3 gives "3 UNSAVED FILES".
        // This also replaces the pending-raw notice.
        DirtyText.Text = count == 0 ? string.Empty : $"{count} UNSAVED FILE{(count == 1 ? string.Empty : "S")}";
    }

    private void SetStatus(string text, bool warning = false)
    {
        StatusText.Text = text;
        StatusText.Foreground = (Brush)FindResource(warning ? "AmberBrush" : "MutedBrush");
    }
}
