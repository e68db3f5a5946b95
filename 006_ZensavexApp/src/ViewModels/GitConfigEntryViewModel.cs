/*
 * Wraps one Git config key and value as an editable one-field draft. Both texts pass through
 * GitUrlSecurity redaction, and the entry becomes read-only if either changed. A GitDraftGroup
 * tracks Value and is given callbacks that report dirtiness, validate, save through an optional
 * delegate, and discard.
 */
using System.Threading.Tasks;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>A repo- or global-scoped config entry. Key is fixed; Value is
/// editable unless it had to be redacted.</summary>
public partial class GitConfigEntryViewModel : ObservableObject
{
    public string Key { get; }
    public bool IsReadOnly { get; }
    public string SavedValue { get; private set; }
    // Each entry is an independent one-field draft.
    public GitDraftGroup Draft { get; }
    public SettingsSaveState SaveState => Draft.State;
    public bool CanWrite => !IsReadOnly && !SaveState.IsSaving;
    public bool IsAlias => Key.StartsWith("alias.", System.StringComparison.OrdinalIgnoreCase);
    public bool HasPendingTextChanges => !IsReadOnly && Value != SavedValue;

    [ObservableProperty]
    private string value;

    public GitConfigEntryViewModel(string key, string value, System.Func<GitConfigEntryViewModel, Task>? save = null)
    {
        Key = GitUrlSecurity.RedactText(key);
        this.value = GitUrlSecurity.RedactText(value);
        SavedValue = this.value;
        // For example, if the redactor replaces part of the value, the shown value differs from
        // the input, so the entry is read-only and HasPendingTextChanges stays false.
        IsReadOnly = Key != key || this.value != value;
        // Validation fails when redacting the trimmed value would change it. A null save delegate
        // yields a completed task.
        Draft = new GitDraftGroup(() => HasPendingTextChanges,
            () => GitUrlSecurity.RedactText(Value.Trim()) != Value.Trim()
                ? "Values with credentials are read-only here. Edit them with Git."
                : null,
            () => save?.Invoke(this) ?? Task.CompletedTask,
            DiscardTextChanges);
        Draft.Track(this, nameof(Value));
        // CanWrite depends on IsSaving, so it is re-raised on every SaveState change.
        SaveState.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanWrite));
    }

    /// <summary>
    /// After a commit, this becomes the new reference for HasPendingTextChanges, and the draft
    /// group is told to recheck.
    /// </summary>
    public void CaptureBaseline(string committedValue)
    {
        SavedValue = committedValue;
        OnPropertyChanged(nameof(HasPendingTextChanges));
        Draft.NotifyDraftChanged();
    }

    public void DiscardTextChanges() => Value = SavedValue;
}
