/*
 * Builds the read-only properties view of one worktree. It loads the row with its ticket
 * reference, finds the best-matching pull request for its branch, assembles an optional
 * source-issue reference, and resolves the account card through the profile service. The queries
 * use AsNoTracking, so nothing is attached to the context.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Interfaces;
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

    public async Task<WorkspacePropertiesDto?> GetAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var wt = await _db.Worktrees
            .AsNoTracking()
            .Include(w => w.TicketRef)
            .FirstOrDefaultAsync(w => w.Id == worktreeId, cancellationToken);
        // An unknown id yields null rather than an exception, so callers must handle a missing
        // worktree.
        if (wt is null) return null;

        WorkspacePrInfo? pr = null;
        // A null or empty branch skips the pull-request query entirely, leaving the PR field null.
        if (!string.IsNullOrEmpty(wt.BranchName))
        {
            pr = await FindPrForBranchAsync(wt.RepositoryId, wt.BranchName, cancellationToken);
        }

        // The source issue is built only when both provider and number are set; a missing title or
        // URL becomes an empty string instead of nulling the whole reference.
        SourceIssueRef? sourceIssue =
            wt.SourceIssueProvider is { } sip && wt.SourceIssueNumber is { } sin
                ? new SourceIssueRef(
                    sip,
                    sin,
                    wt.SourceIssueTitle ?? string.Empty,
                    wt.SourceIssueUrl ?? string.Empty)
                : null;

        return new WorkspacePropertiesDto(
            wt.Id,
            wt.Path,
            wt.BranchName,
            wt.BaseBranch,
            wt.Purpose,
            wt.CreatedAt,
            wt.LastActivityAt,
            wt.TicketRef?.ExternalId,
            sourceIssue,
            pr,
            wt.CloudSessionUrl,
            await ResolveClaudeAccountAsync(wt.ClaudeProfileId, cancellationToken),
            wt.HarnessCommand,
            wt.InitialPrompt);
    }

    /// <summary>
    /// The account card for a workspace: the profile the worktree was created with, by id; for
    /// legacy rows created before that (NULL id) the default profile, which is the identity they
    /// ran under. Null when no profile exists at all.
    /// </summary>
    private async Task<WorkspaceClaudeAccount?> ResolveClaudeAccountAsync(
        Guid? claudeProfileId,
        CancellationToken cancellationToken)
    {
        var profiles = await _claudeProfiles.ListAsync(cancellationToken);
        // With no profiles at all, the account card is null and the default lookup is never made.
        if (profiles.Count == 0) return null;

        var selected = claudeProfileId is { } id
            ? profiles.FirstOrDefault(p => p.Id == id)
            : null;
        // Covers both a null id and an id that no longer matches any listed profile.
        selected ??= await _claudeProfiles.GetDefaultAsync(cancellationToken);

        return new WorkspaceClaudeAccount(
            selected.Name,
            selected.AccountText,
            selected.IsDefault,
            selected.ConfigDirectory);
    }

    public async Task<WorkspacePrInfo?> FindPrForBranchAsync(
        Guid repositoryId,
        string branchName,
        CancellationToken cancellationToken = default)
    {
        var pr = await _db.PullRequests
            .AsNoTracking()
            .Where(p => p.RepositoryId == repositoryId && p.SourceBranch == branchName)
            .OrderBy(p => (p.State == PrState.Open || p.State == PrState.Draft) ? 0 : 1)
            .ThenByDescending(p => p.AuthorIsMe)
            .ThenByDescending(p => p.FirstSeenAt)
            .FirstOrDefaultAsync(cancellationToken);

        return pr is null
            ? null
            : new WorkspacePrInfo(
                pr.Id,
                pr.ExternalId,
                pr.Title,
                pr.State,
                pr.ExternalUrl,
                pr.TargetBranch,
                pr.SourceSha);
    }
}
