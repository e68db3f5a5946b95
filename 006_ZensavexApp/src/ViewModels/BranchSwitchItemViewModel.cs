namespace Zensavex.App.ViewModels;

/// <summary>One row in the Go to branch panel: a local branch and where, if anywhere, it is already checked out elsewhere (ZENSAVEX-27).</summary>
public sealed class BranchSwitchItemViewModel
{
    public BranchSwitchItemViewModel(string name, bool isCurrent, string? checkedOutAt)
    {
        Name = name;
        IsCurrent = isCurrent;
        CheckedOutAt = checkedOutAt;
    }

    public string Name { get; }

    public bool IsCurrent { get; }

    public string? CheckedOutAt { get; }

    /// <summary>
    /// A branch checked out in another worktree cannot be checked out here too, so only branches
    /// free elsewhere are switchable.
    /// </summary>
    public bool CanSwitchTo => !IsCurrent && CheckedOutAt is null;

    /// <summary>Secondary line: "Current", or the folder where the branch is checked out. Null for ordinary branches, which have nothing to add to their name.</summary>
    public string? Detail => IsCurrent ? "Current" : CheckedOutAt is null ? null : "In " + FolderName(CheckedOutAt);

    /// <summary>The full announcement for a screen reader, so the state is heard and not only seen or discovered by pressing Enter.</summary>
    public string AccessibleName => IsCurrent
        ? Name + ", current branch"
        : CheckedOutAt is null
            ? Name
            : Name + ", checked out in " + FolderName(CheckedOutAt);

    private static string FolderName(string path)
    {
        // Trimmed first because GetFileName returns empty for a path ending in a separator, e.g.
        // "repos/feature/" would give "".
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        // A root such as "C:\" has no file name, so the trimmed path itself is shown instead.
        return Path.GetFileName(trimmed) is { Length: > 0 } name ? name : trimmed;
    }
}
