namespace Zensavex.Application.Services;

/// <summary>
/// A repository root Zensavex is tracking. <c>ClaudeFallbackRoot</c> is the repository's own
/// primary root — populated when a scan runs on a worktree, so a skill that lived
/// only in the MAIN checkout (untracked <c>.claude/</c>) still shows on the worktree rail.
/// </summary>
public sealed record SkillRepoRef(string DisplayName, string RootPath)
{
    /// <summary>
    /// Null when the scan root is already the primary root; only a worktree scan sets it to fall
    /// back on the main checkout.
    /// </summary>
    public string? ClaudeFallbackRoot { get; init; }
}
