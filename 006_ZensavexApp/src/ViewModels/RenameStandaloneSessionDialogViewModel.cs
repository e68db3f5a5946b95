namespace Zensavex.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// The "Rename session" dialog for a Minimap <b>standalone</b> agent — a
/// title you choose. Distinct from the workflow
/// <see cref="RenameSessionDialogViewModel"/>, which addresses sessions by
/// workflow position. The name is whitespace-trimmed, at most 200 characters,
/// non-empty, and must differ from the current name.
/// </summary>
public sealed partial class RenameStandaloneSessionDialogViewModel : ViewModelBase
{
    /// <summary>The maximum custom title length, in characters (after trimming).</summary>
    public int MaxLength => 200;

    /// <summary>The fixed note under the field.</summary>
    public const string Note =
        "The sidebar and the Inbox show this name instead of the agent's title.";

    /// <summary>
    /// CanRename is computed, so bindings to it need an explicit notification whenever Name
    /// changes.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameCommand)),
     NotifyPropertyChangedFor(nameof(CanRename))]
    private string name;

    [RelayCommand(CanExecute = nameof(CanRename))]
    private void Rename()
    {
        // The rule is checked again here, so a direct call cannot commit an invalid name.
        if (!this.CanRename)
        {
            return;
        }

        // NewName is set before RequestClose, so a host reading it from the close handler sees the
        // committed value.
        this.NewName = this.Candidate;
        this.RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Null marks a dismiss, so a host never reads a stale name after Cancel.
        this.NewName = null;
        this.RequestClose?.Invoke(false);
    }

    public RenameStandaloneSessionDialogViewModel(string currentName)
    {
        ArgumentNullException.ThrowIfNull(currentName);
        this.CurrentName = currentName;
        name = currentName;
    }

    /// <summary>
    /// The session's title before the edit — pre-filled into the field, so the
    /// first rename is a small tweak of the existing name rather than a blank field.
    /// </summary>
    public string CurrentName { get; }

    /// <summary>The fixed note below the field (see <see cref="Note"/>).</summary>
    public string NoteText => Note;

    /// <summary>
    /// The WINDOW-only close hook — invoked with <c>true</c> when a changed
    /// name is committed, <c>false</c> to dismiss without one. Hosts read the
    /// answer from <see cref="NewName"/>.
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// The committed name, or null after a dismiss. It is written before
    /// <c>RequestClose</c> fires.
    /// </summary>
    public string? NewName { get; private set; }

    /// <summary>
    /// Length and equality are judged after trimming. With current "Notes", the input "  Notes  "
    /// counts as unchanged and cannot be committed. The comparison is ordinal, so a case-only
    /// change such as "notes" is allowed.
    /// </summary>
    public bool CanRename => this.Candidate.Length > 0 && this.Candidate.Length <= MaxLength && !string.Equals(this.Candidate, this.CurrentName, StringComparison.Ordinal);

    /// <summary>
    /// A null Name is treated as empty, which CanRename rejects.
    /// </summary>
    private string Candidate => (this.Name ?? string.Empty).Trim();
}
