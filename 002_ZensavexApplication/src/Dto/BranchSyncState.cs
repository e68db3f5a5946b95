namespace Zensavex.Application.Dto;

/// <summary>
/// Where a branch stands against the ref it tracks. <c>UpstreamRef</c> is the
/// tracking ref as git names it — "origin/main" — or null when the branch has
/// none, in which case Ahead and Behind are zero and mean nothing.
/// </summary>
public sealed record BranchSyncState(
    string Branch,
    string UpstreamRef,
    int Ahead,
    int Behind,
    bool HasUpstream)
{
    /// <summary>
    /// Stands in when tracking status cannot be read; with no upstream, Ahead and Behind stay zero
    /// and must not be read as in sync.
    /// </summary>
    public static BranchSyncState Unknown(string branch)
        => new(branch, UpstreamRef: null, Ahead: 0, Behind: 0, HasUpstream: false);

    /// <summary>
    /// Checks HasUpstream first, so a branch with no tracking ref never counts as behind.
    /// </summary>
    public bool IsBehind => HasUpstream && Behind > 0;
}
