using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

public class CommentSyncService : ICommentSyncService
{
    private const int BodySnippetLength = 80;

    private readonly IPullRequestRepository _prs;
    private readonly IUnitOfWork _uow;
    private readonly IProviderContextResolver _providerContext;
    private readonly IEventLogService _eventLog;
    private readonly ILogger<CommentSyncService> _logger;

    public CommentSyncService(
        IPullRequestRepository prs,
        IUnitOfWork unitOfWork,
        IProviderContextResolver providerContext,
        IEventLogService eventLog,
        ILogger<CommentSyncService> logger)
    {
        _prs = prs;
        _uow = unitOfWork;
        _providerContext = providerContext;
        _eventLog = eventLog;
        _logger = logger;
    }

    public async Task<CommentSyncReport> SyncForPullRequestAsync(
        Guid pullRequestId,
        CancellationToken cancellationToken = default)
    {
        // The PR must have its repository and integration account loaded; either being missing is
        // treated as a broken record, not a sync failure.
        var pr = await _prs.FindWithContextAsync(pullRequestId, cancellationToken)
                 ?? throw new KeyNotFoundException($"PullRequest {pullRequestId} not found.");

        var repo = pr.Repository
                   ?? throw new InvalidOperationException($"PullRequest {pullRequestId} has no linked repository.");
        var account = pr.IntegrationAccount
                      ?? throw new InvalidOperationException($"PullRequest {pullRequestId} has no linked integration account.");
        var (provider, _, token, me) = await _providerContext.ResolveForAccountAsync(account, cancellationToken);

        var remoteUrl = PrRemoteUrlHelper.PickRemoteUrl(repo.RemotesJson);
        if (string.IsNullOrWhiteSpace(remoteUrl))
        {
            throw new InvalidOperationException("Repository has no configured remote URL to sync comments against.");
        }

        // Build a quick external-id lookup over comments we already mirror so the
        // per-comment update path stays O(1). Load once before iterating.
        await _prs.LoadCommentsAsync(pr, cancellationToken);
        // ToDictionary throws if two stored comments share an ExternalId, so external ids must
        // stay unique per PR.
        var byExternalId = pr.Comments.ToDictionary(c => c.ExternalId, StringComparer.Ordinal);

        // First-time sync: every comment in the threads is new to us. Queueing one
        // notification per historical comment would be notification spam — the
        // comments already exist on GitHub, so we record silently those made before
        // Zensavex first saw the PR. A PR synced before with no comments has none of
        // those, so its first comment is notified like any later one.
        var suppressNotifications = pr.Comments.Count == 0;

        var newComments = new List<PullRequestComment>();
        var added = 0;
        var updated = 0;

        await foreach (var dto in provider.ListPrCommentsAsync(
                           token, account.BaseUrl, me, remoteUrl, pr.ExternalId, cancellationToken))
        {
            // A single timestamp per comment is used for both the update and the insert path.
            var now = DateTime.UtcNow;
            if (byExternalId.TryGetValue(dto.ExternalId, out var existing))
            {
                if (existing.ApplyProviderSnapshot(dto, now))
                {
                    updated++;
                }
            }
            else
            {
                var added_ = pr.RecordComment(dto, now);
                if (!suppressNotifications || added_.CreatedAt > pr.FirstSeenAt)
                    newComments.Add(added_);
                added++;
            }
        }

        // Saved once after the whole listing; if enumeration fails partway, nothing from this run
        // is persisted.
        await _uow.SaveChangesAsync(cancellationToken);

        if (newComments.Count > 0)
        {
            foreach (var c in newComments)
            {
                var snippet = BuildSnippet(c.Body);
                var author = string.IsNullOrWhiteSpace(c.AuthorLogin) ? c.AuthorExternalId : c.AuthorLogin;
                _eventLog.Append(new EventLogEntry(
                    DateTimeOffset.UtcNow,
                    "Information",
                    $"[Comments] New comment on PR #{pr.ExternalId} by {author}: {snippet}"));
            }
        }

        _logger.LogInformation(
            "Comment sync for PR {PullRequestId} (#{ExternalId}): +{Added} ~{Updated}",
            pullRequestId, pr.ExternalId, added, updated);

        // On the first sync the report leaves out the comments made before the PR was first
        // seen, so callers see the same quiet behaviour as the event log.
        IReadOnlyList<NewCommentSummary> newSummaries = newComments
            .Select(c => new NewCommentSummary(
                c.Id, c.ExternalId, c.AuthorLogin, BuildSnippet(c.Body)))
            .ToArray();

        return new CommentSyncReport(added, updated, newSummaries);
    }

    private static string BuildSnippet(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return string.Empty;
        }
        var trimmed = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return trimmed.Length <= BodySnippetLength ? trimmed : trimmed[..BodySnippetLength] + "…";
    }
}
