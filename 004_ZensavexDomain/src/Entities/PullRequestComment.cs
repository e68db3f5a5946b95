using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities;

/// <summary>
/// A reviewer comment or thread on a pull request you authored, stored against the
/// Zensavex-side PR model <see cref="PullRequest"/>.
///
/// <para>
/// One row per reviewer comment itself — not a whole thread collapsed into a single
/// body — because the inbox story's whole reason to exist (a per-comment "promote to
/// task", to be built later) needs each comment individually addressable. Threading
/// is carried in metadata (<see cref="ThreadId"/>, plus <see cref="FilePath"/>/
/// <see cref="Line"/> for anchoring a fix to a line) rather than baked into the body.
/// </para>
/// </summary>
public class PullRequestComment
{
    public Guid Id { get; init; }

    public Guid PullRequestId { get; init; }

    public string ExternalId { get; init; } = string.Empty;

    public string AuthorExternalId { get; init; } = string.Empty;

    /// <summary>
    /// No default, so it stays null until AuthorLogin is set in an initializer or by a snapshot.
    /// </summary>
    private string _authorLogin;

    public string AuthorLogin
    {
        get => _authorLogin;
        init => _authorLogin = value;
    }

    private bool _authorIsMe;

    public bool AuthorIsMe
    {
        get => _authorIsMe;
        init => _authorIsMe = value;
    }

    private string _body = string.Empty;

    public string Body
    {
        get => _body;
        init => _body = value;
    }

    public DateTime CreatedAt { get; init; }

    private DateTime _updatedAt;

    public DateTime UpdatedAt
    {
        get => _updatedAt;
        init => _updatedAt = value;
    }

    /// <summary>
    /// The file this comment is anchored to, or null for a plain (non-thread,
    /// non-inline) PR-level comment.
    /// </summary>
    private string? _filePath;

    public string? FilePath
    {
        get => _filePath;
        init => _filePath = value;
    }

    /// <summary>
    /// The line within <see cref="FilePath"/> this comment is anchored to, or null
    /// when <see cref="FilePath"/> is null (whole-PR comment, no line either).
    /// </summary>
    private int? _line;

    public int? Line
    {
        get => _line;
        init => _line = value;
    }

    /// <summary>
    /// The id of the thread this comment belongs to (or that this comment
    /// <i>is</i>, when a provider reports no separate thread id and the comment's
    /// own id doubles as one) — carried as metadata rather than folded into the
    /// body, per the design's "not gluing comments together, just metadata".
    /// </summary>
    private string? _threadId;

    public string? ThreadId
    {
        get => _threadId;
        init => _threadId = value;
    }

    private bool _isResolved;

    public bool IsResolved
    {
        get => _isResolved;
        init => _isResolved = value;
    }

    private CommentKind _kind = CommentKind.Issue;

    public CommentKind Kind
    {
        get => _kind;
        init => _kind = value;
    }

    public DateTime FirstSeenAt { get; init; } = DateTime.UtcNow;

    private DateTime _lastSyncedAt = DateTime.UtcNow;

    public DateTime LastSyncedAt
    {
        get => _lastSyncedAt;
        init => _lastSyncedAt = value;
    }

    /// <summary>
    /// Set by the Zensavex-action-API runner (see WIP/pr-inbox.md's "Zensavex-Action API
    /// (first slice)") once a task for this comment has been dispatched — the
    /// reconcile path's <c>RecordCommentActionProvenanceAsync</c> marks the PR's
    /// comment as machine-authored, not this entity itself. <c>init</c>-only per
    /// WIP/pr-inbox-review-actions.md ("Superseded... everything's born via the
    /// persisted contract in the runner's actual flow; `init` preserves the setter
    /// that already has this assembly's `InternalsVisibleTo` reach for tests"
    /// there) — the constructor already defaults this to <c>false</c> by never
    /// touching it, so the `init` shape only changes how the one existing runner
    /// consumer (<c>FixBatchWorkflow.ConsumeAsync</c>) names the property, not
    /// this entity's own runtime behavior.
    /// </summary>
    public bool IsProcessedByAi { get; init; }

    public PullRequest? PullRequest { get; set; }

    /// <summary>
    /// The <c>CommentFixJob</c>s created for this comment, when neither this comment
    /// nor any other on the same PR share a batch-key — see
    /// <c>PullRequestCommentMapper.ToTasks</c> and WIP/pr-inbox.md's "Dedupe
    /// (the inbox story's own, not reused from `NotificationEvent`)" section.
    /// No back-reference (`CommentFixJob.PullRequestComment` pointing here) is
    /// modeled, deliberately: this repo's established convention for one-to-many
    /// children (`Repository.Worktrees`/`Branches` over `Worktree`/`Branch`) is that
    /// the child doesn't carry the parent's entity type back at all and is mapped
    /// standalone by its owner's own mapper — matched here rather than inventing a
    /// bidirectional-navigation pattern this repo doesn't otherwise use.
    /// </summary>
    public ICollection<CommentFixJob> FixJobs { get; set; } = new List<CommentFixJob>();

    /// <summary>
    /// Builds a not-yet-persisted comment from a provider snapshot <paramref name="dto"/>.
    /// Callers assign the returned instance an id and persist it.
    /// </summary>
    public static PullRequestComment FromProviderSnapshot(Guid pullRequestId, PrCommentDto dto, DateTime nowUtc)
    {
        return new PullRequestComment
        {
            PullRequestId = pullRequestId,
            ExternalId = dto.ExternalId,
            AuthorExternalId = dto.AuthorExternalId,
            AuthorLogin = dto.AuthorLogin,
            AuthorIsMe = dto.AuthorIsMe,
            Body = dto.Body,
            CreatedAt = dto.CreatedAt.UtcDateTime,
            UpdatedAt = dto.UpdatedAt.UtcDateTime,
            FilePath = dto.FilePath,
            Line = dto.Line,
            ThreadId = dto.ThreadId,
            IsResolved = dto.ResolutionKnown && dto.IsResolved,
            Kind = dto.Kind,
            FirstSeenAt = nowUtc,
            LastSyncedAt = nowUtc,
        };
    }

    /// <summary>
    /// Replaces mutable provider-owned state (body, timestamps, resolution) with
    /// the latest snapshot of the same comment. Identity, first-seen time, and
    /// parent PR linkage are left untouched. Returns whether anything actually
    /// changed — see <see cref="FixJobs"/>'s note on why only a genuine provider
    /// edit (`UpdatedAt` moving forward on the provider) should ever matter to
    /// downstream dedupe, not routine per-sync state like <see cref="LastSyncedAt"/>.
    /// </summary>
    public bool ApplyProviderSnapshot(PrCommentDto dto, DateTime nowUtc)
    {
        var materiallyChanged =
            dto.UpdatedAt.UtcDateTime > _updatedAt ||
            !string.Equals(dto.Body, _body, StringComparison.Ordinal) ||
            (dto.ResolutionKnown && dto.IsResolved != _isResolved);

        // All provider fields are rewritten only on a material change, so author, anchor, thread
        // and kind edits alone are ignored.
        if (materiallyChanged)
        {
            _body = dto.Body;
            // If only the body or resolution changed, this can write an older UpdatedAt than the
            // stored one.
            _updatedAt = dto.UpdatedAt.UtcDateTime;
            // Resolution is kept as stored when the provider does not report it, even on a
            // material change.
            if (dto.ResolutionKnown)
            {
                _isResolved = dto.IsResolved;
            }

            _authorLogin = dto.AuthorLogin;
            _authorIsMe = dto.AuthorIsMe;
            _filePath = dto.FilePath;
            _line = dto.Line;
            _threadId = dto.ThreadId;
            _kind = dto.Kind;
        }

        // Always set, so callers can tell a row was seen this pass even when nothing else moved.
        _lastSyncedAt = nowUtc;
        return materiallyChanged;
    }
}
