namespace Zensavex.App.ViewModels;

public sealed record CherryPickTargetItem(
    Guid Id,
    string Path,
    string DisplayName,
    string BranchName)
{
    /// <summary>
    /// Sub-label rendered under DisplayName. Shows the branch and path when the branch reads
    /// differently from DisplayName; otherwise just the path.
    /// </summary>
    public string SubLabel =>
        !string.IsNullOrEmpty(BranchName) && !string.Equals(BranchName, DisplayName, System.StringComparison.Ordinal)
            ? $"{BranchName}: {Path}"
            : Path;
}

public sealed record CherryPickTargetResult(
    bool OpenNewWorktree,
    Guid WorktreeId,
    string WorktreePath);
