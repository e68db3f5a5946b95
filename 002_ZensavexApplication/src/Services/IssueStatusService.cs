/*
 * Finds the tracked issue behind a worktree or an issue id, keeps a prompt preference for each
 * surface and account in settings, and moves the issue's status on its tracker. GetOptionsAsync
 * and ApplyAsync both load the issue through RequireIssueAsync and resolve the provider, token and
 * base URL from the issue's integration account. TryAutoApplyAsync chains these steps. It reads
 * the stored decision, fetches the live options, applies a single matching option, and turns any
 * exception other than cancellation into a Failed result. ApplyAsync saves the recorded move
 * before it raises the sync notifier.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>How the issue status prompt behaves on one surface for one account.</summary>
public enum IssueStatusPromptMode
{
    /// <summary>
    /// Ask is what GetDecisionAsync returns when no mode is stored or the stored text does not
    /// parse as a member name.
    /// </summary>
    Ask,
    AskEachTime,
    Always,
    Never
}

/// <summary>The stored prompt preference: its mode and the status last chosen to remember.</summary>
public sealed record IssueStatusPromptDecision(IssueStatusPromptMode Mode, string? RememberedStatus);

/// <summary>The tracked issue a status change applies to, with a short label for messages.</summary>
public sealed record IssueStatusTarget(
    Guid IssueId,
    Guid IntegrationAccountId,
    ProviderKind Provider,
    string Label,
    string ExternalUrl);

/// <summary>What an automatic status change did.</summary>
public enum IssueStatusAutoApplyOutcome
{
    /// <summary>
    /// As TryAutoApplyAsync builds them, Applied carries the applied option's display name and
    /// Failed carries the exception message; NotConfigured and NoMatch carry neither.
    /// </summary>
    Applied,
    NotConfigured,
    NoMatch,
    Failed
}

/// <summary>Result of <see cref="IIssueStatusService.TryAutoApplyAsync"/>.</summary>
public sealed record IssueStatusAutoApplyResult(
    IssueStatusAutoApplyOutcome Outcome,
    string? StatusName = null,
    string? Error = null);

/// <summary>
/// Offers and applies tracker status changes for the issue behind a worktree or inbox row. The
/// preference per surface and account is kept in settings
/// (<see cref="SettingsKeys.IssueStatusModeFor"/>, <see cref="SettingsKeys.IssueStatusTargetFor"/>);
/// the change itself goes through the account's provider.
/// </summary>
public sealed class IssueStatusService(
    ZensavexDbContext db,
    IProviderContextResolver providerContext,
    ISettingsService settings,
    IIssueSyncNotifier notifier,
    ILogger<IssueStatusService> logger,
    TimeProvider? timeProvider = null) : IIssueStatusService
{
    private readonly ZensavexDbContext _db = db;
    private readonly IProviderContextResolver _providerContext = providerContext;
    private readonly ISettingsService _settings = settings;
    private readonly IIssueSyncNotifier _notifier = notifier;
    private readonly ILogger<IssueStatusService> _logger = logger;
    /// <summary>
    /// An injectable clock, so the timestamp ApplyAsync records on a status move can be controlled;
    /// without one the system clock is used.
    /// </summary>
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// Returns null when the worktree does not exist, has no source issue URL, or no assigned issue
    /// has an external URL equal to it.
    /// </summary>
    public async Task<IssueStatusTarget?> FindTargetForWorktreeAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var url = await _db.Worktrees
            .Where(w => w.Id == worktreeId)
            .Select(w => w.SourceIssueUrl)
            .FirstOrDefaultAsync(cancellationToken);
        if (string.IsNullOrEmpty(url))
            return null;

        // Read without tracking because the issue is only turned into a target here, never
        // changed.
        var issue = await _db.AssignedIssues.AsNoTracking()
            .FirstOrDefaultAsync(i => i.ExternalUrl == url, cancellationToken);
        return issue is null ? null : ToTarget(issue);
    }

    public async Task<IssueStatusTarget?> FindTargetByIssueIdAsync(Guid issueId, CancellationToken cancellationToken = default)
    {
        var issue = await _db.AssignedIssues.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == issueId, cancellationToken);
        return issue is null ? null : ToTarget(issue);
    }

    public async Task<IssueStatusPromptDecision> GetDecisionAsync(IssueStatusSurface surface, Guid integrationAccountId, CancellationToken cancellationToken = default)
    {
        var key = SurfaceKey(surface);
        var mode = await _settings.GetAsync(SettingsKeys.IssueStatusModeFor(key, integrationAccountId), cancellationToken);
        var remembered = await _settings.GetAsync(SettingsKeys.IssueStatusTargetFor(key, integrationAccountId), cancellationToken);
        // A missing or unknown value asks, which is the state before any choice was made.
        var parsed = Enum.TryParse<IssueStatusPromptMode>(mode, ignoreCase: true, out var m) ? m : IssueStatusPromptMode.Ask;
        // An empty remembered value is turned into null, so callers need only a null check.
        return new IssueStatusPromptDecision(parsed, string.IsNullOrEmpty(remembered) ? null : remembered);
    }

    /// <summary>
    /// Writes the mode as its enum name, which GetDecisionAsync parses back case-insensitively; the
    /// remembered status is passed on as given, null included.
    /// </summary>
    public async Task SetDecisionAsync(IssueStatusSurface surface, Guid integrationAccountId, IssueStatusPromptDecision decision, CancellationToken cancellationToken = default)
    {
        var key = SurfaceKey(surface);
        await _settings.SetAsync(SettingsKeys.IssueStatusModeFor(key, integrationAccountId), decision.Mode.ToString(), cancellationToken);
        await _settings.SetAsync(SettingsKeys.IssueStatusTargetFor(key, integrationAccountId), decision.RememberedStatus, cancellationToken);
    }

    public async Task<IssueStatusSnapshot> GetOptionsAsync(Guid issueId, CancellationToken cancellationToken = default)
    {
        var issue = await RequireIssueAsync(issueId, cancellationToken);
        // Options come live from the tracker through the issue's own account, not from any local
        // cache.
        var (provider, account, token, _) = await _providerContext.ResolveByAccountIdAsync(issue.IntegrationAccountId, cancellationToken);
        return await provider.GetIssueStatusOptionsAsync(token, account.BaseUrl, ToRef(issue), cancellationToken);
    }

    /// <summary>
    /// The tracker call comes first, so a provider failure throws before anything local changes.
    /// The notifier fires only after the save, so listeners read the persisted row.
    /// </summary>
    public async Task ApplyAsync(Guid issueId, IssueStatusOption option, CancellationToken cancellationToken = default)
    {
        var issue = await RequireIssueAsync(issueId, cancellationToken);
        var (provider, account, token, _) = await _providerContext.ResolveByAccountIdAsync(issue.IntegrationAccountId, cancellationToken);
        await provider.SetIssueStatusAsync(token, account.BaseUrl, ToRef(issue), option, cancellationToken);
        issue.RecordStatusMove(option.DisplayName, _time.GetUtcNow().UtcDateTime);
        await _db.SaveChangesAsync(cancellationToken);
        _notifier.NotifyChanged();
    }

    /// <summary>
    /// Example: the remembered value "in progress" against options ("In Progress", id "31") and
    /// ("Done", id "41") matches exactly one option by display name, ignoring case, so it is
    /// applied and "In Progress" is returned. Two options both named "In Progress" would give
    /// NoMatch. An option that matches by both name and id still counts once.
    /// </summary>
    public async Task<IssueStatusAutoApplyResult> TryAutoApplyAsync(IssueStatusSurface surface, Guid issueId, CancellationToken cancellationToken = default)
    {
        try
        {
            var issue = await RequireIssueAsync(issueId, cancellationToken);
            var decision = await GetDecisionAsync(surface, issue.IntegrationAccountId, cancellationToken);
            if (string.IsNullOrEmpty(decision.RememberedStatus))
                return new IssueStatusAutoApplyResult(IssueStatusAutoApplyOutcome.NotConfigured);

            var options = await GetOptionsAsync(issueId, cancellationToken);
            var match = options.Options
                .Where(o => string.Equals(o.DisplayName, decision.RememberedStatus, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(o.Id, decision.RememberedStatus, StringComparison.Ordinal))
                .ToList();
            // Only a single unambiguous option is applied without asking.
            if (match.Count != 1)
                return new IssueStatusAutoApplyResult(IssueStatusAutoApplyOutcome.NoMatch);

            await ApplyAsync(issueId, match[0], cancellationToken);
            return new IssueStatusAutoApplyResult(IssueStatusAutoApplyOutcome.Applied, match[0].DisplayName);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Automatic status change failed for issue {IssueId}", issueId);
            return new IssueStatusAutoApplyResult(IssueStatusAutoApplyOutcome.Failed, Error: ex.Message);
        }
    }

    /// <summary>
    /// The query is tracked, unlike the target lookups, so the change RecordStatusMove makes in
    /// ApplyAsync is written by SaveChangesAsync.
    /// </summary>
    private async Task<AssignedIssue> RequireIssueAsync(Guid issueId, CancellationToken cancellationToken)
        => await _db.AssignedIssues.FirstOrDefaultAsync(i => i.Id == issueId, cancellationToken)
           ?? throw new KeyNotFoundException($"Issue {issueId} not found.");

    /// <summary>
    /// Every surface other than PullRequestCreation, WorkspaceCreation included, uses the launch
    /// key.
    /// </summary>
    private static string SurfaceKey(IssueStatusSurface surface) => surface switch
    {
        IssueStatusSurface.PullRequestCreation => SettingsKeys.IssueStatusSurfacePr,
        _ => SettingsKeys.IssueStatusSurfaceLaunch,
    };

    private static IssueRef ToRef(AssignedIssue issue)
        => new(issue.ExternalId, issue.Number, issue.RepositoryName, issue.RepositoryUrl, issue.ExternalUrl);

    private static IssueStatusTarget ToTarget(AssignedIssue issue)
    {
        // Number 42 gives the label "#42"; a number of zero or less falls back to the external id.
        var label = issue.Number > 0 ? $"#{issue.Number}" : issue.ExternalId;
        return new IssueStatusTarget(issue.Id, issue.IntegrationAccountId, issue.Provider, label, issue.ExternalUrl);
    }
}
