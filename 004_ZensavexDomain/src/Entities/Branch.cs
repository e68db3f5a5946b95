using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Entities;

/// <summary>
/// A git branch — local <c>refs/heads/&lt;name&gt;</c> or remote
/// <c>refs/remotes/&lt;remote&gt;/&lt;name&gt;</c>.
/// Casing-insensitive on name per <c>EntityConventions</c>.
/// </summary>
public class Branch
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid RepositoryId { get; set; }

    /// <summary>Short display name, e.g. <c>main</c> or <c>origin/main</c> for a remote.</summary>
    public required string Name { get; set; }

    /// <summary>True iff this branch is a remote-tracking ref.</summary>
    public bool IsRemote { get; set; }

    /// <summary>For remote refs, the remote's symbolic name (e.g. <c>origin</c>). Null for locals.</summary>
    public string? RemoteName { get; set; }

    /// <summary>For local refs, the upstream short name (e.g. <c>origin/main</c>) if configured.</summary>
    public string? Upstream { get; set; }

    /// <summary>
    /// Null until a commit id is known for the ref.
    /// </summary>
    public Sha? HeadSha { get; set; }

    /// <summary>When this remote ref was last refreshed from <c>git fetch</c>. Null for locals.</summary>
    public DateTime? LastFetchedAt { get; set; }

    /// <summary>Commits the local branch is ahead of its upstream. Zero for remotes and untracked locals.</summary>
    public int Ahead { get; set; }

    /// <summary>Commits the local branch is behind its upstream. Zero for remotes and untracked locals.</summary>
    public int Behind { get; set; }

    /// <summary>
    /// True iff this is a local branch with an upstream (i.e. the sync A/B applies). A tracked
    /// branch that is caught up reads 0/0.
    /// </summary>
    public bool IsTracked { get; set; }

    /// <summary>
    /// Navigation property; the null! default is only filled when the owning repository is loaded
    /// with the branch.
    /// </summary>
    public Repository Repository { get; set; } = null!;
}
