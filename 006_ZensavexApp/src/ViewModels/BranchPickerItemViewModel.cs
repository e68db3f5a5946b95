namespace Zensavex.App.ViewModels;

/// <summary>
/// A single selectable row in <see cref="BranchPickerViewModel"/>. Either wraps an actual
/// worktree (a local branch with a sidebar entry) or just a remote branch name where no
/// worktree has been minted yet.
/// </summary>
public sealed class BranchPickerItemViewModel
{
    /// <summary>
    /// Branch name without the remote prefix (e.g. <c>feature/foo</c>). Identical to
    /// <see cref="WorktreeNodeViewModel.BranchName"/> when a worktree exists.
    /// </summary>
    public string BranchName { get; }

    /// <summary>The existing worktree, or null when the branch has no worktree yet.</summary>
    public WorktreeNodeViewModel? Worktree { get; }

    /// <summary>
    /// Both flags exist so views can bind visibility either way without a converter.
    /// </summary>
    public bool HasWorktree => Worktree is not null;
    public bool HasNoWorktree => Worktree is null;
    public string DisplayName => Worktree?.DisplayName ?? BranchName;

    public BranchPickerItemViewModel(WorktreeNodeViewModel worktree)
    {
        Worktree = worktree;
        // A worktree with no branch name, such as a detached head, falls back to its display name
        // so BranchName is never taken from a null.
        BranchName = worktree.BranchName ?? worktree.DisplayName;
    }

    public BranchPickerItemViewModel(string branchName)
    {
        BranchName = branchName;
        Worktree = null;
    }
}
