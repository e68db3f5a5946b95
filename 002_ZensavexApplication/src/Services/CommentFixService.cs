/*
 * Produces an AI-drafted markdown reply to one pull request review comment and tracks the work as
 * a persisted job. StartFixAsync checks that the provider is configured, rejects a second active
 * job for the same comment, and loads the comment with its pull request. It then saves the job
 * twice, once queued and once started, and hands a set of callbacks to a generic job runner
 * together with the attempt count, timeout and retry delays. Each attempt runs RunFixOnceAsync,
 * which builds the prompt, asks the provider for a completion, writes a markdown file under the
 * artifacts root and marks the job complete. Cancellation, timeout and failure each go through
 * their own Mark method, which sets the job's end state, saves it and writes an event log entry.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Generates AI-drafted suggestions for responding to reviewer comments on
/// Zensavex-watched pull requests. The job is queued, run with attempts recorded,
/// timeout/retry/cancel handling, and the result persisted, keyed on a comment id.
/// </summary>
public class CommentFixService : ICommentFixService
{
    // Bounded so the model can't ramble into a novel.
    private const int MaxFixTokens = 4000;
    /// <summary>
    /// Character limit for the one-line preview of the comment in the start entry of the event log,
    /// applied by BuildSnippet.
    /// </summary>
    private const int SnippetLength = 80;

    /// <summary>
    /// The model's trimmed reply becomes the file body below the header that RunFixOnceAsync
    /// writes, so any change to the requested sections shows up directly in the saved suggestion.
    /// </summary>
    private const string SystemPrompt =
        "You are a software engineer helping a teammate respond to a code review comment. " +
        "Read the comment and produce a concise markdown document with the following sections (in order): " +
        "**Summary** (what the reviewer asks for), **Proposed Change** (what you would change and why), " +
        "**Updated Code** (full snippet or unified-diff block, whichever fits). " +
        "If the comment is ambiguous or the necessary file context is missing, say so explicitly in Summary and do not invent code.";

    // Per-attempt timeout and retry cadence (3 attempts, 2s/8s backoff,
    // 20-minute per-attempt cap).
    internal static TimeSpan[] RetryDelays = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(8)];
    /// <summary>
    /// These fields are static and not readonly, so a new value applies to every instance.
    /// MarkTimedOutAsync reads FixTimeout for its message, so the text always matches the current
    /// value.
    /// </summary>
    internal static TimeSpan FixTimeout = TimeSpan.FromMinutes(20);

    // Cap how much of the reviewer's own comment we send back to the model.
    // An adversarially long comment body shouldn't be able to blow the prompt budget.
    public const int MaxCommentCharsForFix = 32000;

    private readonly ICommentFixJobRepository _jobs;
    private readonly IPullRequestRepository _prs;
    private readonly IUnitOfWork _uow;
    private readonly IAiProvider _aiProvider;
    private readonly IAppPaths _appPaths;
    private readonly IEventLogService _eventLog;
    private readonly ILogger<CommentFixService> _logger;

    public CommentFixService(
        ICommentFixJobRepository jobs,
        IPullRequestRepository prs,
        IUnitOfWork unitOfWork,
        IAiProvider aiProvider,
        IAppPaths appPaths,
        IEventLogService eventLog,
        ILogger<CommentFixService> logger)
    {
        _jobs = jobs;
        _prs = prs;
        _uow = unitOfWork;
        _aiProvider = aiProvider;
        _appPaths = appPaths;
        _eventLog = eventLog;
        _logger = logger;
    }

    /// <summary>
    /// Each guard throws before any job row is added, so a rejected request leaves nothing in the
    /// store. The order is provider configured, no active job for this comment, comment found, and
    /// comment linked to a pull request.
    /// </summary>
    public async Task<CommentFixJob> StartFixAsync(Guid commentId, CancellationToken cancellationToken = default)
    {
        if (!_aiProvider.IsConfigured)
        {
            throw new InvalidOperationException("Set ANTHROPIC_API_KEY, then restart Zensavex.");
        }

        // Reject duplicate Queued/Running fixes for the same comment so a
        // double-click in the UI surfaces as a clear error rather than two
        // parallel fix jobs.
        if (await _jobs.HasActiveForCommentAsync(commentId, cancellationToken))
        {
            throw new InvalidOperationException("Fix already in progress for this comment.");
        }

        var comment = await _prs.FindCommentWithPullRequestAsync(commentId, cancellationToken)
                      ?? throw new KeyNotFoundException($"PullRequestComment {commentId} not found.");
        if (comment.PullRequest is null)
        {
            throw new InvalidOperationException($"PullRequestComment {commentId} has no linked pull request.");
        }
        var pr = comment.PullRequest;

        // The queued job is saved before the run begins, so later calls to
        // HasActiveForCommentAsync for the same comment find it while it is in progress.
        var job = CommentFixJob.Queue(commentId, DateTime.UtcNow);
        _jobs.Add(job);
        await _uow.SaveChangesAsync(cancellationToken);

        _eventLog.Append(new EventLogEntry(
            DateTimeOffset.UtcNow,
            "Information",
            $"[CommentFix] Started for comment on PR #{pr.ExternalId}: {BuildSnippet(comment.Body)}"));

        job.Start(DateTime.UtcNow);
        await _uow.SaveChangesAsync(cancellationToken);

        // The lambdas capture the same job, pr and comment for every attempt. An attempt therefore
        // reuses the loaded entities and never reloads them, and RecordAttempt is handed to the
        // runner as SetAttempt so it can write the attempt number onto the job.
        var runner = new AiJobRunner<CommentFixJob>();
        var callbacks = new AiJobCallbacks
        {
            SetAttempt = job.RecordAttempt,
            RunOnceAsync = effectiveToken => RunFixOnceAsync(job, pr, comment, effectiveToken),
            LogAttemptFailed = (attempt, ex) => _logger.LogWarning(
                ex, "Comment fix attempt {Attempt}/{Max} for comment {CommentId} failed",
                attempt, 3, commentId),
            AppendRetryLog = (attempt, ex) => _eventLog.Append(new EventLogEntry(
                DateTimeOffset.UtcNow, "Warning",
                $"[CommentFix] Retry {attempt}/{3} for PR #{pr.ExternalId}: {AiJob.Truncate(ex.Message, 200)}")),
            MarkCancelledAsync = () => MarkCancelledAsync(job, pr),
            MarkTimedOutAsync = () => MarkTimedOutAsync(job, pr),
            MarkFailedAsync = error => MarkFailedAsync(job, pr, error),
        };

        // The whole run is awaited, so StartFixAsync returns only after the runner finishes. The
        // job it returns is the same instance that the callbacks updated.
        await runner.RunAsync(
            3, FixTimeout, RetryDelays, callbacks, cancellationToken);

        return job;
    }

    private async Task RunFixOnceAsync(
        CommentFixJob job,
        PullRequest pr,
        PullRequestComment comment,
        CancellationToken cancellationToken)
    {
        var userPrompt = BuildUserPrompt(pr, comment);
        var markdown = await _aiProvider.CompleteAsync(
            SystemPrompt, userPrompt, MaxFixTokens, cancellationToken);

        // With the "N" format the folder name is the job id as 32 hex digits without hyphens,
        // giving ArtifactsRoot/comment-fix/<id>/suggestion.md. CreateDirectory does nothing if the
        // folder already exists, and the write replaces any earlier file.
        var artifactsDir = Path.Combine(_appPaths.ArtifactsRoot, "comment-fix", job.Id.ToString("N"));
        Directory.CreateDirectory(artifactsDir);
        var artifactPath = Path.Combine(artifactsDir, "suggestion.md");
        var document = new System.Text.StringBuilder();
        document.Append($"# Fix suggestion: PR #{pr.ExternalId} — comment by {comment.AuthorLogin ?? comment.AuthorExternalId}\n\n");
        if (!string.IsNullOrEmpty(comment.FilePath))
        {
            var location = comment.Line is { } ln ? $"{comment.FilePath}:{ln}" : comment.FilePath;
            document.Append($"> File: `{location}`\n\n");
        }
        document.Append(markdown.Trim());
        document.Append('\n');
        await File.WriteAllTextAsync(artifactPath, document.ToString(), cancellationToken);

        job.Complete(artifactPath, DateTime.UtcNow);
        // CancellationToken.None keeps the completion record from being abandoned if the attempt's
        // token is cancelled after the file has been written.
        await _uow.SaveChangesAsync(CancellationToken.None);
        _eventLog.Append(new EventLogEntry(
            DateTimeOffset.UtcNow,
            "Information",
            "[CommentFix] Completed for PR #" + pr.ExternalId + " → " + artifactPath));
    }

    /// <summary>
    /// Parts are joined with blank lines in this order: PR number and title, PR body if it is not
    /// blank, location, author line, then the comment body. A 40000-char body is cut to its first
    /// 32000 chars and followed by "(comment body truncated from 40000 to 32000 chars)".
    /// </summary>
    private static string BuildUserPrompt(PullRequest pr, PullRequestComment comment)
    {
        var parts = new List<string>
        {
            "PR #" + pr.ExternalId + ": " + pr.Title,
        };
        if (!string.IsNullOrWhiteSpace(pr.Body))
        {
            parts.Add(pr.Body);
        }
        var location = comment.FilePath is null
            ? "File: (none)"
            : comment.Line is { } line
                ? $"File: {comment.FilePath} line {line}"
                : $"File: {comment.FilePath}";
        parts.Add(location);
        var author = string.IsNullOrWhiteSpace(comment.AuthorLogin) ? comment.AuthorExternalId : comment.AuthorLogin;
        parts.Add($"Comment by {author}:");
        var body = comment.Body ?? string.Empty;
        if (body.Length > MaxCommentCharsForFix)
        {
            parts.Add(body[..MaxCommentCharsForFix]);
            parts.Add($"(comment body truncated from {body.Length} to {MaxCommentCharsForFix} chars)");
        }
        else
        {
            parts.Add(body);
        }

        return string.Join("\n\n", parts);
    }

    private async Task MarkCancelledAsync(CommentFixJob job, PullRequest pr)
    {
        job.Cancel(DateTime.UtcNow);
        await _uow.SaveChangesAsync(CancellationToken.None);
        _eventLog.Append(new EventLogEntry(
            DateTimeOffset.UtcNow,
            "Information",
            "[CommentFix] Cancelled for PR #" + pr.ExternalId));
    }

    private async Task MarkTimedOutAsync(CommentFixJob job, PullRequest pr)
    {
        // With the 20-minute default the job error is "Fix exceeded 20 minutes." The F0 format
        // drops the fraction from the displayed minutes.
        var minutes = FixTimeout.TotalMinutes;
        var message = $"Fix exceeded {minutes:F0} minutes.";
        job.Fail(message, DateTime.UtcNow);
        await _uow.SaveChangesAsync(CancellationToken.None);
        _eventLog.Append(new EventLogEntry(
            DateTimeOffset.UtcNow,
            "Warning",
            $"[CommentFix] Timeout ({minutes:F0} min) for PR #{pr.ExternalId}"));
    }

    /// <summary>
    /// The entry's message reads job.ErrorMessage back after Fail, and the full exception text,
    /// including the stack, goes in as the entry's extra detail.
    /// </summary>
    private async Task MarkFailedAsync(CommentFixJob job, PullRequest pr, Exception error)
    {
        job.Fail(error.Message, DateTime.UtcNow);
        await _uow.SaveChangesAsync(CancellationToken.None);
        _eventLog.Append(new EventLogEntry(
            DateTimeOffset.UtcNow,
            "Warning",
            "[CommentFix] Failed for PR #" + pr.ExternalId + ": " + job.ErrorMessage,
            error.ToString()));
    }

    /// <summary>
    /// CR and LF each become a space before trimming, so "a\r\nb" yields "a  b". A 100-char body
    /// yields its first 80 chars plus "…".
    /// </summary>
    private static string BuildSnippet(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return string.Empty;
        }
        var trimmed = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return trimmed.Length <= SnippetLength
            ? trimmed
            : trimmed[..SnippetLength] + "…";
    }
}
