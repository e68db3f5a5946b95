using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

/// <summary>
/// The "what is this workspace/session <i>about</i>" snapshot the Details pane reads — externally-owned
/// identifiers that aren't data Zensavex itself manages (ticket key, source issue, linked PR, cloud session
/// link), joined up on demand.
/// </summary>
public interface IWorkspacePropertiesService
{
    // ── Worktree workspace ──────────────────────────────────────────────

    /// <summary>
    /// Details-pane snapshot for a worktree workspace: its externally-owned identifiers
    /// (ticket key, source issue, pinned account) and linked PR, joined up on demand. Null when the
    /// worktree row is gone.
    /// </summary>
    Task<WorkspacePropertiesDto?> GetAsync(
        Guid worktreeId,
        CancellationToken cancellationToken = default);

    // ── Standalone session ──────────────────────────────────────────────

    /// <summary>
    /// Details-pane snapshot for a standalone session (no repository/branch). Null when the
    /// session row is gone.
    /// </summary>
    Task<StandaloneSessionPropertiesDto?> GetStandaloneSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    // ── shared ──────────────────────────────────────────────────────────

    /// <summary>
    /// The PR (if any) whose source branch is <paramref name="branchName"/> in the repository —
    /// open or draft ones first — or null.
    /// </summary>
    Task<WorkspacePrInfo?> FindPrForBranchAsync(
        Guid repositoryId,
        string branchName,
        CancellationToken cancellationToken = default);
}
