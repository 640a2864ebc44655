/*
 * Defines the data behind the editors: file descriptors, a change-notification base, rows and the
 * sections that group them. A SettingRow keeps its own copy of the value and passes each change to
 * the callback it was built with, so the grid row and whatever that callback updates stay in step.
 */
using System.ComponentModel;
using System.Globalization;

namespace BRenBotConfigManager;

public enum ConfigFormat { KeyValue, Xml, Text }

public sealed record ConfigFileInfo(
    string FullPath,
    string RelativePath,
    string GroupName,
    ConfigFormat Format);

public abstract class NotifyModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the name of the calling property.
    /// </summary>
    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class SettingRow : NotifyModel
{
    private string value;
    private readonly Action<string> setter;

    public SettingRow(string name, string value, Action<string> setter, string? type = null)
    {
        Name = name;
        this.value = value;
        this.setter = setter;
        ExplicitType = type;
    }

    public string Name { get; }
    public string Value
    {
        get => value;
        set
        {
            // An unchanged value calls neither the setter nor any notification.
            if (this.value == value)
            {
                return;
            }

            // The callback runs before the field is updated, so if it throws, the row keeps its
            // old value.
            setter(value);
            this.value = value;
            Raise();
            Raise(nameof(ValueType));
        }
    }

    private string? ExplicitType { get; }
    public string ValueType => ExplicitType ?? InferType(Name, Value);

    /// <summary>
    /// Rules apply in order. Names containing group or alias are LIST whatever their value. For
    /// example, ShowJoins with "1" is BOOLEAN but with "2" is NUMBER. Invariant culture makes "1.5"
    /// a NUMBER and "1,5" TEXT.
    /// </summary>
    private static string InferType(string name, string value)
    {
        if (name.Contains("group", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("alias", StringComparison.OrdinalIgnoreCase))
        {
            return "LIST";
        }

        if ((name.Contains("enabled", StringComparison.OrdinalIgnoreCase) ||
             name.StartsWith("show", StringComparison.OrdinalIgnoreCase)) &&
            value is "0" or "1")
        {
            return "BOOLEAN";
        }

        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
            ? "NUMBER"
            : "TEXT";
    }
}

public sealed class SettingSection
{
    public required string Name { get; init; }
    public string Info { get; init; } = string.Empty;
    public System.Collections.ObjectModel.ObservableCollection<SettingRow> Rows { get; } = new();
}
