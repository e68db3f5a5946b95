using Avalonia.Threading;
using Zensavex.Application.Services;
using Zensavex.Domain.Ports;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Value + label pair for a selectable Git setting.
/// </summary>
public sealed record GitSettingOption(string Value, string Label)
{
    /// <summary>
    /// Returns the label so a control that shows ToString() displays the label, not the raw value.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Edits a global <c>git config</c> entry. Entries whose key or value had to be redacted
/// are read-only.
/// </summary>
public partial class GitConfigEntryViewModel : ObservableObject
{
    [ObservableProperty]
    private string _value;

    public string Key { get; }
    public bool IsReadOnly { get; }
    /// <summary>Git's existing value at load, and the baseline after a save reports success.</summary>
    public string SavedValue { get; private set; }
    public bool CanWrite => !IsReadOnly && !SaveState.IsSaving;
    /// <summary>True for user-defined aliases (keys starting with <c>alias.</c>).</summary>
    public bool IsAlias => Key.StartsWith("alias.", StringComparison.OrdinalIgnoreCase);
    public bool HasPendingTextChanges => !IsReadOnly && Value != SavedValue;
    public SettingsSaveState SaveState { get; } = new();

    public GitConfigEntryViewModel(string key, string value)
    {
        // Key and value are shown only in redacted form.
        Key = GitUrlSecurity.RedactText(key);
        _value = GitUrlSecurity.RedactText(value);
        SavedValue = _value;
        // Any change made by redaction marks the entry read-only, so a redacted text is never
        // written back over the real value.
        IsReadOnly = Key != key || _value != value;
        // CanWrite depends on SaveState.IsSaving, so any save-state change re-raises it.
        SaveState.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanWrite));
    }

    /// <summary>
    /// Called by the saver with the value it committed; typing alone never moves the baseline.
    /// </summary>
    public void CaptureBaseline(string committedValue) => SavedValue = committedValue;
    public void DiscardTextChanges() => Value = SavedValue;
}
