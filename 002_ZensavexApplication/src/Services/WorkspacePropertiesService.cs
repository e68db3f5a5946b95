/*
 * Builds the Details-pane snapshots for a worktree or a standalone session by reading rows without
 * change tracking and joining in a linked pull request and a Claude account. GetAsync loads the
 * worktree with its ticket, finds a PR through FindPrForBranchAsync, and builds a source issue
 * only from complete fields. Both snapshot methods share ResolveClaudeAccountAsync for the account
 * part. Nothing is written, and a missing row yields null.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

public class WorkspacePropertiesService : IWorkspacePropertiesService
{
    private readonly ZensavexDbContext _db;
    private readonly IClaudeProfileService _claudeProfiles;

    public WorkspacePropertiesService(ZensavexDbContext db, IClaudeProfileService claudeProfiles)
    {
        _db = db;
        _claudeProfiles = claudeProfiles;
    }

    // ── Worktree workspace ──────────────────────────────────────────────

    public async Task<WorkspacePropertiesDto?> GetAsync(
        Guid worktreeId,
        CancellationToken cancellationToken = default)
    {
        // TicketRef is included so its ExternalId can go into the result without a second query.
        var wt = await _db.Worktrees
            .AsNoTracking()
            .Include(w => w.TicketRef)
            .FirstOrDefaultAsync(w => w.Id == worktreeId, cancellationToken);
        if (wt is null) return null;

        WorkspacePrInfo? pr = null;
        // A null or empty branch skips the PR lookup, so pr stays null rather than matching PRs
        // with an empty source branch.
        if (!string.IsNullOrEmpty(wt.BranchName))
            pr = await FindPrForBranchAsync(wt.RepositoryId, wt.BranchName, cancellationToken);

        // Provider and number must both be non-null; for example, a provider with no number gives
        // no source issue. A missing title or URL becomes an empty string.
        var sourceIssue = wt is { SourceIssueProvider: { } p, SourceIssueNumber: { } n }
            ? new SourceIssueRef(p, n, wt.SourceIssueTitle ?? string.Empty, wt.SourceIssueUrl ?? string.Empty)
            : null;

        return new WorkspacePropertiesDto(
            wt.Id, wt.Path, wt.BranchName, wt.BaseBranch, wt.Purpose,
            wt.CreatedAt, wt.LastActivityAt,
            wt.TicketRef?.ExternalId, sourceIssue, pr, wt.CloudSessionUrl,
            await ResolveClaudeAccountAsync(wt.ClaudeProfileId, cancellationToken),
            wt.HarnessCommand, wt.InitialPrompt);
    }

    // ── Standalone session ──────────────────────────────────────────────

    /// <inheritdoc cref="IWorkspacePropertiesService.GetStandaloneSessionAsync"/>
    public async Task<StandaloneSessionPropertiesDto?> GetStandaloneSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // The projection reads only the columns the DTO needs instead of the whole session row.
        var row = await _db.StandaloneSessions
            .AsNoTracking()
            .Where(s => s.Id == sessionId)
            .Select(s => new
            {
                s.Id,
                s.WorkspaceRoot,
                s.HarnessKind,
                s.HarnessCommand,
                s.InitialPrompt,
                s.ClaudeProfileId,
            })
            .FirstOrDefaultAsync(cancellationToken);
        if (row is null) return null;

        return new StandaloneSessionPropertiesDto(
            row.Id, row.WorkspaceRoot, row.HarnessKind, row.HarnessCommand, row.InitialPrompt,
            await ResolveClaudeAccountAsync(row.ClaudeProfileId, cancellationToken));
    }

    // ── shared ──────────────────────────────────────────────────────────

    // Null when Zensavex has no Claude account to show.
    private async Task<WorkspaceClaudeAccount?> ResolveClaudeAccountAsync(
        Guid? claudeProfileId,
        CancellationToken cancellationToken)
    {
        var all = await _claudeProfiles.ListAsync(cancellationToken);
        // With no profiles listed, no account is shown, even if the row pins a profile id.
        if (all.Count == 0) return null;

        // A pinned id is looked up only among the listed profiles. An id that isn't found, or no
        // pin at all, falls back to the default profile.
        var pinned = claudeProfileId is { } id ? all.FirstOrDefault(p => p.Id == id) : null;
        var profile = pinned ?? await _claudeProfiles.GetDefaultAsync(cancellationToken);
        return new WorkspaceClaudeAccount(
            profile.Name, profile.AccountText, profile.IsDefault,
            profile.ConfigDirectory, profile.ChromeProfileDirectory);
    }

    public async Task<WorkspacePrInfo?> FindPrForBranchAsync(
        Guid repositoryId,
        string branchName,
        CancellationToken cancellationToken = default)
    {
        // Example: an Open PR first seen last week beats a Merged PR seen today. Between two Open
        // PRs, the one with AuthorIsMe true wins even if it is older.
        var pr = await _db.PullRequests
            .AsNoTracking()
            .Where(p => p.RepositoryId == repositoryId && p.SourceBranch == branchName)
            // Open-ish states first (they're the most actionable), then anything else. Within a
            // bucket, prefer PRs we authored, then most recently seen.
            .OrderBy(p => p.State == PullRequestState.Open || p.State == PullRequestState.Draft ? 0 : 1)
            .ThenByDescending(p => p.AuthorIsMe)
            .ThenByDescending(p => p.FirstSeenAt)
            .FirstOrDefaultAsync(cancellationToken);

        // Only the first row after ordering is mapped; any other PRs on the branch are ignored.
        return pr is null
            ? null
            : new WorkspacePrInfo(pr.Id, pr.ExternalId, pr.Title, pr.State, pr.ExternalUrl, pr.TargetBranch, pr.SourceSha);
    }
}
