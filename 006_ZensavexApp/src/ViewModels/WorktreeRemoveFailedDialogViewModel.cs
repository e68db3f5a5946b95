using Zensavex.App.Services;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Shown when a workspace was deleted but its folder could not be removed from disk. It offers to
/// reveal the folder in the file manager or to close the dialog.
/// </summary>
public partial class WorktreeRemoveFailedDialogViewModel : ViewModelBase {
    public string DisplayName { get; }
    public string Message { get; }
    public string Path { get; }

    /// <summary>Set by the window; fires with whether to open the folder.</summary>
    public Action<bool>? RequestClose { get; set; }

    public string Heading => "The workspace was deleted, but its folder is still on disk";

    /// <summary>
    /// The antivirus clause is added only on Windows, so the text reads as one sentence on every
    /// platform.
    /// </summary>
    public string Summary =>
        "Another program is probably using files in it, such as an editor or a terminal"
        + (OperatingSystem.IsWindows() ? ", or antivirus scanning" : "")
        + ". Close it, then delete the folder.";

    /// <summary>
    /// A blank or whitespace-only message counts as none, so the view can hide that part.
    /// </summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    public string RevealLabel => FileManagerLabels.ShowInFileManager;

    public WorktreeRemoveFailedDialogViewModel(string displayName, string message, string path) {
        DisplayName = displayName;
        Message = message;
        Path = path;
    }

    /// <summary>
    /// Both commands close through RequestClose; if no window has set it, nothing happens.
    /// </summary>
    [RelayCommand]
    private void Reveal() => RequestClose?.Invoke(true);

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(false);
}
