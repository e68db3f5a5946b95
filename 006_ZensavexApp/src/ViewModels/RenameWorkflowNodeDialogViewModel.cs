namespace Zensavex.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// The "Rename node" dialog for a workflow node.
/// Distinct from the session dialog.
/// </summary>
public sealed partial class RenameWorkflowNodeDialogViewModel : ViewModelBase
{
    /// <summary>The fixed note, saying up front that references follow the rename.</summary>
    public const string ReferencesNote =
        "References to this node in transitions, loops and expressions are updated.";

    /// <summary>
    /// Given the trimmed candidate, it returns an error message, or null when the id is acceptable.
    /// </summary>
    private readonly Func<string, string?> _validate;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameCommand)),
     NotifyPropertyChangedFor(nameof(CanRename))]
    private string id;

    /// <summary>
    /// HasProblem and CanRename both derive from Problem, so both are re-raised with it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameCommand)),
     NotifyPropertyChangedFor(nameof(HasProblem), nameof(CanRename))]
    public partial string? Problem { get; set; }

    [RelayCommand(CanExecute = nameof(CanRename))]
    private void Rename()
    {
        // The rule is checked again here, so a direct call cannot commit a rejected id.
        if (!this.CanRename)
        {
            return;
        }

        // NewId is set before RequestClose fires, so the host can read it inside the close
        // handler.
        this.NewId = this.Candidate;
        this.RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        this.NewId = null;
        this.RequestClose?.Invoke(false);
    }

    public RenameWorkflowNodeDialogViewModel(string nodeId, string nodeName, Func<string, string?> validate)
    {
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(validate);

        this.CurrentId = nodeId;
        // A blank display name falls back to the id, so the label never reads "Id of " with
        // nothing after it.
        this.NodeName = string.IsNullOrWhiteSpace(nodeName) ? nodeId : nodeName;
        this._validate = validate;
        // Assigning the field skips OnIdChanged, so the validator does not run for the initial id.
        // Problem starts null, and Rename stays disabled only because the candidate equals
        // CurrentId.
        id = nodeId;
    }

    /// <summary>The node's current id — a rename to it is a no-op.</summary>
    public string CurrentId { get; }

    /// <summary>The node's display name, or its id when it has none — just words in the dialog, never validated.</summary>
    public string NodeName { get; }

    /// <summary>The fixed note under the field.</summary>
    public string Note => ReferencesNote;

    /// <summary>The field's label, naming whose id it is.</summary>
    public string FieldLabel => "Id of " + this.NodeName;

    /// <summary>
    /// The WINDOW-only close hook — invoked with <c>true</c> once a changed id
    /// is committed, <c>false</c> to dismiss without one. NOT how the caller
    /// learns the answer (see <see cref="NewId"/>).
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// The committed id, or null after a dismiss. Read this, never
    /// <c>RequestClose</c>'s argument. Written before <c>RequestClose</c> fires.
    /// </summary>
    public string? NewId { get; private set; }

    public bool HasProblem => this.Problem != null;
    public bool CanRename => this.Problem == null && !string.Equals(this.Candidate, this.CurrentId, StringComparison.Ordinal);

    private string Candidate => this.Id.Trim();

    /// <summary>
    /// Validation reruns on every keystroke against the trimmed text. Its result drives CanRename.
    /// </summary>
    partial void OnIdChanged(string value) => this.Problem = this._validate(this.Candidate);
}
