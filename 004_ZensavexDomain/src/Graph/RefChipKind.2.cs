namespace Zensavex.Domain.Graph;

/// <summary>
/// The four kinds of ref a graph line can carry (REQUIREMENTS.md
/// §3.1): the checked-out branch tip, local branches that are not checked out,
/// remote branches, and tags. Each renders as one chip beside its commit.
/// </summary>
public enum RefChipKind
{
    /// <summary>The checked-out branch tip.</summary>
    Head,

    /// <summary>A local branch that is not the checked-out one.</summary>
    LocalBranch,

    /// <summary>A remote-tracking branch.</summary>
    RemoteBranch,

    /// <summary>A tag.</summary>
    Tag,
}
