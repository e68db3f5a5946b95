namespace Zensavex.App.ViewModels;

/// <summary>
/// Outcome of the main-mode cherry-pick dialog flow. SHAs are returned in chronological order
/// (oldest first) matching the order the worktree service expects.
/// </summary>
public sealed record CherryPickDialogResult(
    IReadOnlyList<string> Shas,
    bool NoCommit);
