/*
 * A modal dialog that collects a profile name and a BRenBot folder, and sets Profile only when
 * that folder holds brenbot.cfg. Browsing fills in the path and, when the name is empty, names the
 * profile after the chosen folder.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace BRenBotConfigManager;

public partial class ProfileDialog : Window
{
    public BotProfile? Profile { get; private set; }

    public ProfileDialog()
    {
        InitializeComponent();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select the BRenBot folder",
            Multiselect = false
        };
        // The folder picker starts at the typed path only when that folder exists.
        if (Directory.Exists(PathBox.Text))
        {
            dialog.InitialDirectory = PathBox.Text;
        }

        if (dialog.ShowDialog(this) == true)
        {
            PathBox.Text = dialog.FolderName;
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                NameBox.Text = new DirectoryInfo(dialog.FolderName).Name;
            }
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // A trailing separator is trimmed, so D:\Bot\ is stored as D:\Bot and combines with file
        // names like any other root.
        var root = Path.TrimEndingDirectorySeparator(PathBox.Text.Trim());
        if (name.Length == 0 || root.Length == 0)
        {
            MessageBox.Show(this, "Enter a profile name and BRenBot folder.",
                "Incomplete profile", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!File.Exists(Path.Combine(root, "brenbot.cfg")))
        {
            MessageBox.Show(this, "That folder does not contain brenbot.cfg or is not currently accessible.",
                "Folder unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Profile = new BotProfile { Name = name, RootPath = root };
        // Setting DialogResult closes the dialog, ShowDialog returns true and the caller reads
        // Profile.
        DialogResult = true;
    }
}
