using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Read-only detail of a v2 folder session: the persisted summary plus the validated
/// per-path-repo breakdown, excluded paths, and "turn agent on" eligibility.
/// </summary>
/// <param name="Summary">The persisted session summary (id, name, state, root).</param>
/// <param name="ManifestProblem">Why the recovery manifest could not be loaded, or
/// <c>null</c> if it loaded.</param>
/// <param name="IsOpenElsewhere">True when another live instance already holds this
/// session (operate on the running agent rather than launching another).</param>
/// <param name="IsAgentRunningHere">True when this instance already has a live agent in
/// the session.</param>
/// <param name="SourceRoot">The original folder the session was created from.</param>
/// <param name="ExcludedPaths">Repo-relative paths that never entered the session.</param>
/// <param name="Repositories">One entry per materialized repository.</param>
public sealed record FolderSessionDetail(
    FolderSessionSummary Summary,
    FolderSessionManifestProblem? ManifestProblem,
    bool IsOpenElsewhere,
    bool IsAgentRunningHere,
    string? SourceRoot,
    IReadOnlyList<string> ExcludedPaths,
    IReadOnlyList<FolderSessionRepoDetail> Repositories)
{
    /// <summary>
    /// Whether "turn agent on" is available without provisioning: nothing blocks the
    /// session's agent workspace (no load or cross-process problem) and the lifecycle
    /// state permits launching (done/cleanup-held sessions are review-only).
    /// </summary>
    public bool CanLaunchAgent =>
        ManifestProblem is null &&
        !IsOpenElsewhere &&
        Summary.CleanupRequestedAt is null &&
        FolderSession.CanLaunchAgent(Summary.State);
}
