using Zensavex.App.Services;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The dialog shown when a workspace's branch came off but its folder outlived the removal.
/// A plain message box could end only one way — an error — and left the workspace in
/// a stable, unrecoverable state: the folder is not broken, something was using it; close that
/// thing and delete again. An error is a correct description ("this could not be removed") and a
/// false reason (nothing is wrong with what the user asked for), and it buried the better next
/// step — handing the folder to the file manager, where what is holding it is one click away.
/// </summary>
/// <remarks>
/// Plain ViewModelBase, never ControlDialogViewModel: nothing is awaiting the outcome, so there
/// is no TCS to resolve and the dialog must not gate cancel behind IDialogViewModel.IsBusy —
/// cancel (or dismissal) is the escape hatch and it must always work.
/// </remarks>
public partial class WorktreeRemoveFailedDialogViewModel : ViewModelBase
{
    public string DisplayName { get; }
    public string Message { get; }

    /// <summary>Null when the service attached no path; the reveal button hides then — there is
    /// nowhere to point the file manager at.</summary>
    public string? Path { get; }

    /// <summary>
    /// Worded as an outcome, not an error: the branch removal succeeded and only the folder is
    /// left.
    /// </summary>
    public string Heading => "The workspace was deleted, but its folder is still on disk";

    /// <summary>The cause is known on both platforms and worth naming — a plain delete failure is
    /// otherwise indistinguishable from a bug in Zensavex. The antivirus clause is added on Windows only.</summary>
    public string Summary =>
        "Another program is probably using files in it, such as an editor or a terminal" +
        (OperatingSystem.IsWindows() ? ", or antivirus scanning" : "") + ". Close it, then delete the folder.";

    /// <summary>
    /// A blank or whitespace message counts as none, so the dialog shows no empty message area.
    /// </summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    /// <summary>The platform's own words for "hand this folder to the file manager".</summary>
    public string RevealLabel => FileManagerLabels.ShowInFileManager;

    /// <summary>Set by the host window: true = reveal the folder, false = cancel.</summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// Message may be blank; HasMessage hides it then.
    /// </summary>
    public WorktreeRemoveFailedDialogViewModel(string displayName, string message, string? path)
    {
        DisplayName = displayName;
        Message = message;
        Path = path;
    }

    [RelayCommand]
    private void Reveal() => RequestClose?.Invoke(true);

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(false);
}
