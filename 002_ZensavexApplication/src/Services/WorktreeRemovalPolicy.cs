namespace Zensavex.Application.Services;

/// <summary>
/// Ownership policy for worktree removal: an optional predicate telling which paths are owned
/// (null means no ownership filtering), and whether a prune may sweep the whole repository.
/// </summary>
internal sealed record WorktreeRemovalPolicy(
    Func<string, bool>? IsOwnedPath,
    bool PruneWholeRepository)
{
    /// <summary>
    /// The fallback policy: ownership filtering off (no predicate) and whole-repo prune on.
    /// </summary>
    internal static readonly WorktreeRemovalPolicy Default = new(null, PruneWholeRepository: true);
}
