namespace Zensavex.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// The "Rename branch" dialog: type a new name, Enter renames. It never knows
/// what a "session" is — it returns <c>true</c>/<c>false</c> to its host.
/// </summary>
public partial class RenameBranchDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Both flags feed ValidationError and CanRename, so each change re-raises the error text and
    /// the command's enabled state.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameCommand)),
     NotifyPropertyChangedFor(nameof(ValidationError))]
    private string newName;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameCommand)),
     NotifyPropertyChangedFor(nameof(ValidationError))]
    public partial bool HasUserEdited { get; set; }

    /// <summary>The branch's current name, shown as a title above the field.</summary>
    public string OldName { get; }

    /// <summary>
    /// Set by the dialog window once. Invoked with <c>true</c> after a
    /// committing Rename submit, <c>false</c> after Cancel or Escape.
    /// </summary>
    public System.Action<bool>? RequestClose { get; set; }

    public RenameBranchDialogViewModel(string oldName)
    {
        OldName = oldName;
        // Pre-filled to the current name; committing it unchanged is not
        // allowed — see CanRename.
        newName = oldName;
    }

    public string Title => $"Rename branch '{this.OldName}'";

    public string? ValidationError
    {
        get
        {
            // No error is shown until the first real edit, so the dialog does not open on a
            // message about the pre-filled name.
            if (!this.HasUserEdited)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(this.NewName))
            {
                return "Branch name is required.";
            }

            // Leading or trailing whitespace is rejected here rather than trimmed.
            if (this.NewName.Any(char.IsWhiteSpace))
            {
                return "Branch name must not contain whitespace.";
            }

            return string.Equals(this.NewName, this.OldName, StringComparison.Ordinal)
                ? "Enter a different name."
                : null;
        }
    }

    /// <summary>
    /// HasUserEdited keeps Enter from submitting the untouched pre-filled name.
    /// </summary>
    private bool CanRename =>
        this.HasUserEdited
        && !string.Equals(this.NewName, this.OldName, StringComparison.Ordinal)
        && this.ValidationError == null;

    /// <summary>
    /// HasUserEdited flips once, on the first text that differs from OldName, and is never reset.
    /// Typing back to the old name afterwards shows "Enter a different name."
    /// </summary>
    partial void OnNewNameChanged(string value)
    {
        if (!this.HasUserEdited && !string.Equals(value, this.OldName, StringComparison.Ordinal))
        {
            this.HasUserEdited = true;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRename))]
    private void Rename()
    {
        this.RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        this.RequestClose?.Invoke(false);
    }
}
