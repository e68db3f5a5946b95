using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels
{
    /// <summary>
    /// View-model for the Rename-Branch dialog. Pre-fills with the old
    /// branch name; the new name must be non-empty, must not contain
    /// whitespace, and must differ from the old name.
    /// </summary>
    public partial class RenameBranchDialogViewModel : ViewModelBase
    {
        /// <summary>The current (old) branch name the dialog was opened for.</summary>
        public string OldName { get; }

        public Action<bool>? RequestClose { get; set; }

        public RenameBranchDialogViewModel(string oldName)
        {
            OldName = oldName;
            // Set the backing field directly so HasUserEdited stays false
            // until the user edits the field.
            newName = oldName;
        }

        public string Title => $"Rename branch '{OldName}'";

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RenameCommand))]
        [NotifyPropertyChangedFor(nameof(ValidationError))]
        private string newName;

        /// <summary>True once the user has edited NewName.</summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RenameCommand))]
        [NotifyPropertyChangedFor(nameof(ValidationError))]
        private bool hasUserEdited;

        // The only job here is to flip HasUserEdited on the first edit that
        // differs from the old name, which gates the rename command.
        partial void OnNewNameChanged(string value)
        {
            // Ordinal comparison: a change in case alone counts as an edit. Once set, the flag
            // never goes back to false, even when the text is typed back to the old name.
            if (!HasUserEdited && !string.Equals(value, OldName, StringComparison.Ordinal))
            {
                HasUserEdited = true;
            }
        }

        public string? ValidationError
        {
            get
            {
                // No error is shown before the first edit, so the dialog does not open already
                // showing a message.
                if (!HasUserEdited) return null;
                if (string.IsNullOrWhiteSpace(NewName))
                    return "Branch name is required.";
                // Any whitespace character fails, including tabs and inner spaces, e.g. "my
                // branch".
                if (NewName.Any(char.IsWhiteSpace))
                    return "Branch name must not contain whitespace.";
                if (string.Equals(NewName, OldName, StringComparison.Ordinal))
                    return "Enter a different name.";
                return null;
            }
        }

        /// <summary>
        /// The equality test duplicates the rule inside ValidationError, so the command is also
        /// blocked when the name is unchanged.
        /// </summary>
        private bool CanRename => HasUserEdited
            && !string.Equals(NewName, OldName, StringComparison.Ordinal)
            && ValidationError == null;

        [RelayCommand(CanExecute = nameof(CanRename))]
        private void Rename()
        {
            // The dialog only reports confirmation; the caller reads NewName and performs the
            // rename.
            RequestClose?.Invoke(true);
        }

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke(false);
        }
    }
}
