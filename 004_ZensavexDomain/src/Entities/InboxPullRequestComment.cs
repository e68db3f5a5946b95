using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Entities;

/// <summary>
/// A reviewer comment or thread on a pull request you authored, stored against the
/// Zensavex-side PR model <see cref="InboxPullRequest"/>.
///
/// <para>
/// Named <c>InboxPullRequestComment</c> rather than <c>PullRequestComment</c> for the
/// same reason the PR model is <c>InboxPullRequest</c>: it tracks PRs somebody else
/// opened that touch a repo you agent on, while <c>Zensavex.Domain.Entities.PullRequestComment</c>
/// already means the agent-fix-tasks comment of a PR Zensavex itself opened (the one
/// <c>CommentFixJob</c> hangs off). Same "inbox" scoping rationale.
/// </para>
///
/// <para>
/// One row per reviewer comment itself — not a whole thread collapsed into a single
/// body — because the inbox story's whole reason to exist (a per-comment "promote to
/// task", to be built later) needs each comment individually addressable. Threading
/// is carried in metadata (<see cref="ThreadId"/>, plus <see cref="FilePath"/>/
/// <see cref="Line"/> for anchoring a fix to a line) rather than baked into the body.
/// </para>
/// </summary>
public class InboxPullRequestComment
{
    public Guid Id { get; init; }

    public Guid InboxPullRequestId { get; init; }

    public string ExternalId { get; init; } = string.Empty;

    public string AuthorExternalId { get; init; } = string.Empty;

    public string? AuthorLogin { get; init; }

    public bool AuthorIsMe { get; init; }

    public string Body { get; init; } = string.Empty;

    public DateTime CreatedAt { get; init; }

    public DateTime UpdatedAt { get; init; }

    /// <summary>
    /// The file this comment is anchored to, or null for a plain (non-thread,
    /// non-inline) PR-level comment.
    /// </summary>
    public string? FilePath { get; init; }

    /// <summary>
    /// The line within <see cref="FilePath"/> this comment is anchored to, or null
    /// when <see cref="FilePath"/> is null (whole-PR comment, no line either).
    /// </summary>
    public int? Line { get; init; }

    /// <summary>
    /// The id of the thread this comment belongs to (or that this comment
    /// <i>is</i>, when a provider reports no separate thread id and the comment's
    /// own id doubles as one) — carried as metadata rather than folded into the
    /// body, per the design's "not gluing comments together, just metadata".
    /// </summary>
    public string? ThreadId { get; init; }

    /// <summary>
    /// Backing field so ApplyResolution can change resolution in place while callers still see an
    /// init-only property.
    /// </summary>
    private bool _isResolved;

    public bool IsResolved
    {
        get => _isResolved;
        init => _isResolved = value;
    }

    /// <summary>
    /// Only ever set to true after construction, through MarkNotified; nothing here clears it.
    /// </summary>
    private bool _notified;

    /// <summary>Whether a notification has already been written for this comment/its thread.</summary>
    public bool Notified
    {
        get => _notified;
        init => _notified = value;
    }

    public DateTime FirstSeenAt { get; init; } = DateTime.UtcNow;

    public DateTime LastSyncedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Marks this comment's notification as already written.
    /// </summary>
    public void MarkNotified() => _notified = true;

    /// <summary>
    /// Replaces this comment's resolution state with the latest
    /// <paramref name="isResolved"/> value; returns <c>false</c> if it's already
    /// that (a comment being resolved or reopened after we first noticed it isn't
    /// a new notification — it's expected, boring reflection of the same
    /// underlying comment, hence not a new row).
    /// </summary>
    internal bool ApplyResolution(bool isResolved)
    {
        // An unchanged value reports false, so a caller can tell a real resolve/reopen from a
        // repeat of the same state.
        if (_isResolved == isResolved)
        {
            return false;
        }

        // Only reached when the value differs, so the return is true exactly when state changed.
        _isResolved = isResolved;
        return true;
    }

    public InboxPullRequest? InboxPullRequest { get; set; }
}
