using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One option for a setting, as one comboBox entry: a stored value, a fixed
/// label and an optional note.
/// </summary>
public sealed partial class GitSettingOption : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNote))]
    private string? note;

    public GitSettingOption(string value, string label, string? note = null)
    {
        Value = value;
        Label = label;
        this.note = note;
    }

    public string Value { get; }
    public string Label { get; }

    public bool HasNote => !string.IsNullOrEmpty(Note);

    /// <summary>
    /// The label, followed by the note when there is one.
    /// </summary>
    public override string ToString() => HasNote ? $"{Label} {Note}" : Label;
}
