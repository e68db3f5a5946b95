using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels
{
    /// <summary>
    /// Drives the <c>Rename Node…</c> prompt. This VM owns nothing but asking
    /// the question; the id rules come from the caller through the validation
    /// delegate rather than being duplicated here.
    ///
    /// The prompt states that references to the node are updated instead of
    /// asking whether they should be.
    /// </summary>
    public sealed partial class RenameWorkflowNodeDialogViewModel : ViewModelBase
    {
        /// <summary>The note shown under the field.</summary>
        public const string ReferencesNote =
            "References to this node in transitions, loops and expressions are updated.";

        private readonly Func<string, string> _validate;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RenameCommand))]
        [NotifyPropertyChangedFor(nameof(CanRename))]
        private string id;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RenameCommand))]
        [NotifyPropertyChangedFor(nameof(HasProblem), nameof(CanRename))]
        private string? problem;

        public RenameWorkflowNodeDialogViewModel(
            string nodeId,
            string nodeName,
            Func<string, string> validate)
        {
            ArgumentNullException.ThrowIfNull(nodeId);
            ArgumentNullException.ThrowIfNull(validate);

            CurrentId = nodeId;
            // A blank friendly name falls back to the id, so the label never reads "Id of ".
            NodeName = string.IsNullOrWhiteSpace(nodeName) ? nodeId : nodeName;
            _validate = validate;

            // Assigned to the field, so OnIdChanged does not run and Problem starts as null for
            // the unchanged id; CanRename is still false because it equals CurrentId.
            id = nodeId;
        }

        /// <summary>The id the node carries now; what <see cref="NewId"/> may not repeat.</summary>
        public string CurrentId { get; }

        /// <summary>The friendly name, or the id when the node has none.</summary>
        public string NodeName { get; }

        /// <summary>The note under the field; <see cref="ReferencesNote"/>.</summary>
        public string Note => ReferencesNote;

        /// <summary>The field's label, named for the node being renamed.</summary>
        public string FieldLabel => $"Id of {NodeName}";

        public Action<bool>? RequestClose { get; set; }

        /// <summary>
        /// The id to rename to when the host confirmed the rename; <c>null</c>
        /// when it cancelled. Null rather than "whatever is typed" so a caller
        /// that only reads the property after a yes cannot get a stale half-edit.
        /// </summary>
        public string? NewId { get; private set; }

        /// <summary>
        /// True while <see cref="Problem"/> holds a message. The dialog binds
        /// the warning row's visibility here; a bare string is not a truthy binding.
        /// </summary>
        public bool HasProblem => Problem is not null;

        /// <summary>
        /// The rename button's enabled state. Off until the candidate has no
        /// problem and differs from the current id.
        /// </summary>
        public bool CanRename => Problem is null && !string.Equals(Candidate, CurrentId, StringComparison.Ordinal);

        /// <summary>
        /// Validation and the result both use the trimmed text, e.g. " step2 " is checked and
        /// returned as "step2".
        /// </summary>
        private string Candidate => Id.Trim();

        partial void OnIdChanged(string value)
        {
            // The delegate decides every id rule; a null result means no problem and any string is
            // shown as the warning.
            Problem = _validate(Candidate);
        }

        [RelayCommand(CanExecute = nameof(CanRename))]
        private void Rename()
        {
            // Recompute rather than trust the enabled state: a Return key or an
            // automation click is otherwise enough to reach the command with the
            // id still invalid.
            if (!CanRename) return;

            // NewId is set only on confirmation, so a cancelled dialog never exposes a typed
            // value.
            NewId = Candidate;
            RequestClose?.Invoke(true);
        }

        [RelayCommand]
        private void Cancel()
        {
            NewId = null;
            RequestClose?.Invoke(false);
        }
    }
}
