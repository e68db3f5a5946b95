using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Entities;

public class InboxPullRequest
{
    public const string TerminalMergedDedupeKey = "terminal|merged";
    public const string TerminalClosedDedupeKey = "terminal|closed";
    public const string CommentDedupeKeyPrefix = "comment|";

    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid IntegrationAccountId { get; init; }
    public ProviderKind Provider { get; init; }
    public string ExternalId { get; init; } = string.Empty;
    // The clone target, stored verbatim; the strategy normalizes at machine-id derivation. Entities
    // never parse providing-layer url shapes (DEV_ARCH s6.4).
    public string RepositoryRemoteUrl { get; init; } = string.Empty;
    public DateTime FirstSeenAt { get; init; } = DateTime.UtcNow;

    private string _externalUrl = string.Empty;
    private string _title = string.Empty;
    private string _authorExternalId = string.Empty;
    private string? _authorLogin;
    private bool _authorIsMe;
    private string? _body;
    private string _repositoryName = string.Empty;
    private string _sourceBranch = string.Empty;
    private string _targetBranch = string.Empty;
    private Sha _sourceSha;
    private PullRequestState _state = PullRequestState.Open;
    private DateTime _lastSyncedAt = DateTime.UtcNow;
    // These facts change together in one refresh pass; one group column set keeps the
    // rewrite a single update (DEV_ARCH s8 Facts pattern).
    private int? _changedFiles;
    private int? _additions;
    private int? _deletions;
    private bool? _hasConflicts;
    private int? _checksTotal;
    private int? _checksPassed;
    private int? _checksRunning;
    private int? _checksFailed;
    private DateTime? _checksCheckedAt;
    private Sha? _mergeCommitSha;
    private DateTime? _mergedAt;
    // The two lifecycle poll facts change together in one refresh pass (DEV_ARCH s8
    // Facts pattern). Terminal verification then turns the pair into one live Mine inbox input.
    private DateTime? _terminalObservedAt;
    private string? _terminalActorExternalId;
    private string? _terminalActorLogin;
    private bool _terminalActorIsMe;
    private DateTime? _terminalVerifiedAt;
    private DateTime? _terminalProbedAt;
    private DateTime? _postMergeChecksCheckedAt;
    private DateTime? _retiredAt;
    private DateTime? _reviewSatisfiedAt;
    private DateTime? _dismissedAt;
    private DateTime? _snoozedUntil;
    private DateTime? _pinnedAt;
    private DateTime? _readAt;
    private DateTime? _activityCutoffAt;

    // Required by EF Core (sacred-boundary whitelist).
    public InboxPullRequest()
    {
    }

    public IntegrationAccount IntegrationAccount { get; set; } = null!;
    private readonly List<InboxPullRequestReview> _reviews = [];
    public IReadOnlyCollection<InboxPullRequestReview> Reviews => _reviews;
    private readonly List<InboxPullRequestComment> _comments = [];
    public IReadOnlyCollection<InboxPullRequestComment> Comments => _comments;
    private readonly List<InboxPullRequestCheck> _checks = [];
    public IReadOnlyCollection<InboxPullRequestCheck> Checks => _checks;
    private readonly List<InboxPullRequestEvent> _events = [];
    public IReadOnlyCollection<InboxPullRequestEvent> Events => _events;

    // ---- PR detail & activity facts, Reason-specific (DEV_ARCH_PR_DETAIL_FACTS) ----

    public InboxPrReason Reason { get; init; }
    public string ExternalUrl { get => _externalUrl; init => _externalUrl = value; }
    public string Title { get => _title; init => _title = value; }
    public string AuthorExternalId { get => _authorExternalId; init => _authorExternalId = value; }
    public string? AuthorLogin { get => _authorLogin; init => _authorLogin = value; }
    public bool AuthorIsMe { get => _authorIsMe; init => _authorIsMe = value; }
    public string? Body { get => _body; init => _body = value; }
    public string RepositoryName { get => _repositoryName; init => _repositoryName = value; }
    public string SourceBranch { get => _sourceBranch; init => _sourceBranch = value; }
    public string TargetBranch { get => _targetBranch; init => _targetBranch = value; }
    public Sha SourceSha { get => _sourceSha; init => _sourceSha = value; }
    public PullRequestState State { get => _state; init => _state = value; }
    public DateTime LastSyncedAt { get => _lastSyncedAt; init => _lastSyncedAt = value; }
    public int? ChangedFiles { get => _changedFiles; init => _changedFiles = value; }
    public int? Additions { get => _additions; init => _additions = value; }
    public int? Deletions { get => _deletions; init => _deletions = value; }
    public bool? HasConflicts { get => _hasConflicts; init => _hasConflicts = value; }
    public int? ChecksTotal { get => _checksTotal; init => _checksTotal = value; }
    public int? ChecksPassed { get => _checksPassed; init => _checksPassed = value; }
    public int? ChecksRunning { get => _checksRunning; init => _checksRunning = value; }
    public int? ChecksFailed { get => _checksFailed; init => _checksFailed = value; }

    // ---- Lifecycle facts (DEV_ARCH_PR_WATCH_AND_VERIFICATION s7.4/s7.5/s14.3/s15.2) ----

    public DateTime? ChecksCheckedAt { get => _checksCheckedAt; init => _checksCheckedAt = value; }
    public Sha? MergeCommitSha { get => _mergeCommitSha; init => _mergeCommitSha = value; }
    public DateTime? MergedAt { get => _mergedAt; init => _mergedAt = value; }
    public DateTime? TerminalObservedAt { get => _terminalObservedAt; init => _terminalObservedAt = value; }
    public string? TerminalActorExternalId { get => _terminalActorExternalId; init => _terminalActorExternalId = value; }
    public string? TerminalActorLogin { get => _terminalActorLogin; init => _terminalActorLogin = value; }
    public bool TerminalActorIsMe { get => _terminalActorIsMe; init => _terminalActorIsMe = value; }

    /// <summary>
    /// When a fresh detail read confirmed the terminal-actor relationship and the Mine inbox event
    /// may be recorded. The unset tail is the crash-window retry state from s7.5A.
    /// </summary>
    public DateTime? TerminalVerifiedAt { get => _terminalVerifiedAt; init => _terminalVerifiedAt = value; }

    /// <summary>
    /// When the current episode of unanswered terminal probes began. A watch-only row whose episode
    /// outlasts the caller's give-up span retires quietly; a probe that answers clears it.
    /// </summary>
    public DateTime? TerminalProbedAt { get => _terminalProbedAt; init => _terminalProbedAt = value; }

    public DateTime? PostMergeChecksCheckedAt { get => _postMergeChecksCheckedAt; init => _postMergeChecksCheckedAt = value; }
    public DateTime? RetiredAt { get => _retiredAt; init => _retiredAt = value; }
    public DateTime? ReviewSatisfiedAt { get => _reviewSatisfiedAt; init => _reviewSatisfiedAt = value; }
    public DateTime? DismissedAt { get => _dismissedAt; init => _dismissedAt = value; }
    public DateTime? SnoozedUntil { get => _snoozedUntil; init => _snoozedUntil = value; }
    public DateTime? PinnedAt { get => _pinnedAt; init => _pinnedAt = value; }
    public DateTime? ReadAt { get => _readAt; init => _readAt = value; }
    public DateTime? ActivityCutoffAt { get => _activityCutoffAt; init => _activityCutoffAt = value; }

    // ---- Review-request facts ----

    /// <summary>Refresh the fetch-owned PR facts from a live read.</summary>
    /// <returns>True when a retired ReviewRequested row became live again (PR back to open).</returns>
    public bool ApplyReviewRequestFacts(PrDto dto, string repositoryName, DateTime nowUtc)
    {
        _externalUrl = dto.ExternalUrl;
        _title = dto.Title;
        _authorExternalId = dto.AuthorExternalId;
        _authorIsMe = dto.AuthorIsMe;
        _repositoryName = repositoryName;
        _sourceBranch = dto.SourceBranch;
        _targetBranch = dto.TargetBranch;
        _sourceSha = new Sha(dto.SourceSha);
        _state = dto.State;
        _lastSyncedAt = nowUtc;
        ApplyDetailFacts(dto, nowUtc);
        // A terminal read retires the row but keeps the first retire instant; the method reports a
        // revival only when a retired row is read open again.
        if (IsTerminal(dto.State))
        {
            // Keeps an earlier retire instant instead of moving it forward on every terminal
            // refresh.
            _retiredAt = _retiredAt ?? nowUtc;
            return false;
        }
        if (_retiredAt is null)
        {
            return false;
        }
        // Clearing the retire stamp is what makes the row live again; the true return lets the
        // caller react to that revival once.
        _retiredAt = null;
        return true;
    }

    /// <summary>
    /// Apply the discovery list's required-approval group (DEV_ARCH_NOTIFICATIONS s7.1): a
    /// live ReviewRequested row tracks whether required approvals still count as needed, and
    /// completion popovers only ever advertise live Needed rows. Unsatisfied->satisfied stamps
    /// the moment pending-queue ordering rides and auto-archives a row without open comment news.
    /// Satisfied->unsatisfied is the dismiss-reopen rule: a row auto-archived at the flip is
    /// reported so it can reappear to the user, one still open or deliberately archived stays.
    /// An unchanged fact is no-op.
    /// </summary>
    public ReviewDemandChange ApplyReviewDemand(bool? approvalsSatisfied, DateTime nowUtc)
    {
        // Only a live, open ReviewRequested row with a measured fact takes part; null means the
        // list carried no approval group and must not flip anything.
        if (Reason != InboxPrReason.ReviewRequested || approvalsSatisfied is null
            || _retiredAt is not null || IsTerminal(_state))
        {
            return ReviewDemandChange.None;
        }
        if (approvalsSatisfied.Value)
        {
            // Already satisfied: a repeated true is a no-op, so the satisfied stamp keeps the
            // original flip instant the reopen rule compares against.
            if (_reviewSatisfiedAt is not null)
            {
                return ReviewDemandChange.None;
            }
            _reviewSatisfiedAt = nowUtc;
            // A row already dismissed keeps its earlier dismiss instant, which then differs from
            // the satisfied stamp, so a later unsatisfied flip reports Needed rather than
            // NeededFromAutoArchive.
            if (_dismissedAt is null && !HasOpenCommentNews())
            {
                // Demand discharged: silently auto-archive so "0 new" means nothing still needs the user.
                // Explicit Dismiss wins — an already archived row is left alone.
                // The dismiss stamp is the flip's instant, kept in the autoArchivedAt slot below so the
                // reopen flip can recognize its own auto-archive exactly: a real dismiss
                // landing in the flip's tick microseconds later must not read as "automatic".
                Dismiss(nowUtc);
            }
            return ReviewDemandChange.Satisfied;
        }
        // Binding the satisfied stamp here captures the flip instant before it is cleared on the
        // next line, so the auto-archive comparison below still has it.
        if (_reviewSatisfiedAt is not { } autoArchivedAt)
        {
            // No flip from satisfied to unsatisfied remembered: the first cycle's list-derived
            // flags must not resurface an archived row over an older satisfaction verdict (the
            // s7.1 migration — true is the safe assumption for unmeasured rows).
            return ReviewDemandChange.None;
        }
        _reviewSatisfiedAt = null;
        // The dismiss-reopen rule (s7.2) keys on THIS flip's own instant. Keying on "satisfied at
        // any point" would resurface a row the user deliberately archived while the request was
        // satisfied (e.g. they'd already left the requested reviewer group), erasing that
        // deliberate read.
        if (_dismissedAt == autoArchivedAt)
        {
            return ReviewDemandChange.NeededFromAutoArchive;
        }
        return ReviewDemandChange.Needed;
    }

    // ---- Own-PR facts (DEV_ARCH_PR_DETAIL_FACTS s5.2) ----

    /// <summary>Refresh the fetch-owned facts of an own PR row from its own-queue projection.</summary>
    public void ApplyOwnPrFacts(PrDto dto, string repositoryName, DateTime nowUtc)
    {
        _externalUrl = dto.ExternalUrl;
        _title = dto.Title;
        _repositoryName = repositoryName;
        _sourceBranch = dto.SourceBranch;
        _targetBranch = dto.TargetBranch;
        _sourceSha = new Sha(dto.SourceSha);
        _state = dto.State;
        _lastSyncedAt = nowUtc;
        ApplyDetailFacts(dto, nowUtc);
        // Unlike the review-request path, an own row reports no revival; it only clears the retire
        // stamp when the PR reads open.
        if (!IsTerminal(dto.State))
        {
            _retiredAt = null;
        }
    }

    /// <summary>
    /// Apply the hydration-owned facts of the detail read shared by the review-request queue and
    /// the own queue (DEV_ARCH_PR_DETAIL_FACTS s5.3 field authority, s7.1).
    /// </summary>
    private void ApplyDetailFacts(PrDto dto, DateTime nowUtc)
    {
        _authorLogin = dto.AuthorLogin;
        // A truncated provider body that is a prefix of the stored, longer body keeps the stored
        // text, so a shortened listing read never clips a body seen in full earlier.
        _body = KeepLongerStoredBody(_body, dto);
        _changedFiles = dto.ChangedFiles;
        _additions = dto.Additions;
        _deletions = dto.Deletions;
        _hasConflicts = dto.HasConflicts;
        // Terminal PR observations and live PR updates can overlap. A not-Open provider view is
        // authoritative even when it was observed during an otherwise live watch row's rules poll.
        if (IsTerminal(dto.State))
        {
            _mergedAt = dto.MergedAt?.UtcDateTime ?? _mergedAt;
            _mergeCommitSha = Sha.FromNullable(dto.MergeCommitSha) ?? _mergeCommitSha;
            // The observation time is set once per terminal episode; later terminal reads keep the
            // first instant.
            _terminalObservedAt ??= nowUtc;
            if (dto.TerminalActorKnown && dto.TerminalActor is { } actor)
            {
                RecordTerminalActor(actor, nowUtc);
            }
        }
        else
        {
            _mergedAt = null;
            _mergeCommitSha = null;
            _terminalObservedAt = null;
            _terminalVerifiedAt = null;
            _terminalProbedAt = null;
            _terminalActorExternalId = null;
            _terminalActorLogin = null;
            _terminalActorIsMe = false;
        }
    }

    /// <summary>
    /// Refresh polling found the row no longer open. Observation time is not lifecycle time.
    /// </summary>
    public void CloseAsStale(DateTime nowUtc)
    {
        _state = PullRequestState.Closed;
        _lastSyncedAt = nowUtc;
    }

    /// <summary>
    /// Provider access/routing became impossible after terminal verification. Drop it from the
    /// active watch projection while keeping the observation Retry-eligible for later reads.
    /// </summary>
    public void RetireAsStale(DateTime nowUtc)
    {
        _retiredAt ??= nowUtc;
        _lastSyncedAt = nowUtc;
    }

    /// <summary>
    /// Per-PR detail optimistic-write site (PR_WATCH s15.4 site 5): confirm the observed terminal
    /// state before the fact write commits. Closed marks a final answer, never a retry schedule.
    /// </summary>
    /// <returns>
    /// True when the row was still live and the terminal state was confirmed; false when a peer
    /// flow already moved the row terminal (its attribution is authoritative — the caller must
    /// NOT record its observed fact on top).
    /// </returns>
    public bool TryRetire(PullRequestState observedTerminalState, DateTime nowUtc)
    {
        // A row already terminal keeps its state and attribution; the false return tells the
        // caller a peer write won.
        if (IsTerminal(_state))
        {
            return false;
        }
        _state = observedTerminalState;
        _lastSyncedAt = nowUtc;
        return true;
    }

    /// <summary>
    /// Record the merge facts a terminal-state read carried: MergedAtUtc is a merge-only fact
    /// (a close-without-merge read carries none), the sha and the terminal actor facts may ride
    /// any terminal observation. A non-Mine row retires on the terminal state; a Mine row retires
    /// only when I closed it myself, otherwise it stays for its announcing terminal event.
    /// </summary>
    /// <param name="actor">Null when the terminal-reading call can't name the actor.</param>
    public void RecordTerminalFacts(
        PullRequestState state,
        DateTime? mergedAtUtc,
        string? mergeCommitSha,
        PrTerminalActor? actor,
        DateTime nowUtc)
    {
        // A non-terminal state is ignored entirely, so this method never reopens a row.
        if (!IsTerminal(state))
        {
            return;
        }
        _state = state;
        _mergedAt = mergedAtUtc ?? _mergedAt;
        _mergeCommitSha = Sha.FromNullable(mergeCommitSha) ?? _mergeCommitSha;
        _terminalObservedAt ??= nowUtc;
        _lastSyncedAt = nowUtc;
        if (actor is not null)
        {
            RecordTerminalActor(actor, nowUtc);
        }
        // Non-Mine rows always retire here; a Mine row retires only on a close by me, since a
        // merge or someone else's close still needs its terminal event recorded.
        if (Reason != InboxPrReason.Mine || (state == PullRequestState.Closed && actor?.IsMe == true))
        {
            _retiredAt ??= nowUtc;
        }
    }

    private void RecordTerminalActor(PrTerminalActor actor, DateTime nowUtc)
    {
        _terminalActorExternalId = actor.ExternalId;
        _terminalActorLogin = actor.Login;
        _terminalActorIsMe = actor.IsMe;
        // Verification is stamped once; a later actor read updates the actor fields but keeps the
        // first verified instant.
        _terminalVerifiedAt ??= nowUtc;
    }

    /// <summary>
    /// Record the live Mine terminal event once its actor fact is known to be non-me.
    /// </summary>
    public bool RecordTerminalEventIfDue(DateTime nowUtc)
    {
        // The event needs a verified, named, non-me actor on a terminal Mine row;
        // RecordTerminalActorUnknown sets the verified stamp without a login, so that path never
        // records an event.
        if (Reason != InboxPrReason.Mine || !IsTerminal(_state) || _terminalVerifiedAt is null
            || _terminalActorIsMe || _terminalActorLogin is null)
        {
            return false;
        }
        var merged = _state == PullRequestState.Merged;
        // Closed observations share one key; a close observed after an earlier recorded close
        // event records under a key carrying its observed time.
        var key = merged ? TerminalMergedDedupeKey : TerminalClosedDedupeKey;
        // Re-close after reopen: the first close already holds the plain key, so a later observed
        // close gets a key suffixed with its observation time. A close whose recorded event is not
        // older than the observation keeps the plain key and dedupes.
        if (!merged && _terminalObservedAt is { } observed
            && _events.Any(e => e.DedupeKey == TerminalClosedDedupeKey && e.OccurredAt < observed))
        {
            key = $"{TerminalClosedDedupeKey}|{observed:O}";
        }
        return TryRecordEvent(
            merged ? InboxPrEventKind.Merged : InboxPrEventKind.Closed,
            key,
            _terminalActorExternalId ?? string.Empty,
            _terminalActorLogin,
            actorIsMe: false,
            _mergedAt ?? _terminalObservedAt ?? nowUtc,
            announce: true,
            nowUtc) is not null;
    }

    /// <summary>
    /// Terminal verification ran out of attempts: retire the row.
    /// </summary>
    public void GiveUpTerminalVerification(DateTime nowUtc) => _retiredAt ??= nowUtc;

    /// <summary>
    /// AH17 (PR_WATCH s15.4 site 5 for the probe rule): one watch-only resolution lap that got no
    /// answer (budget spent, provider refused, entry missing, retries exhausted). The episode clock
    /// starts on the first such lap, and a lap landing <paramref name="giveUpAfter"/> or more past
    /// its start retires the row quietly. Mine rows are left alone.
    /// </summary>
    /// <returns> WentQuiet is the answer transition (an unanswered lap from a previously-answered
    /// state). Retired is true when this lap has just retired the row.</returns>
    public (bool WentQuiet, bool Retired) RecordUnansweredWatchProbe(DateTime nowUtc, TimeSpan giveUpAfter)
    {
        if (Reason == InboxPrReason.Mine)
        {
            return (false, false);
        }
        // A null episode start means the previous lap was answered, so this lap is the transition
        // to quiet.
        var wasAnswering = _terminalProbedAt is null;
        _terminalProbedAt ??= nowUtc;
        // Example: episode started 10:00, giveUpAfter 30 minutes; a lap at 10:29 only reports, a
        // lap at 10:30 or later retires.
        if (nowUtc - _terminalProbedAt.Value < giveUpAfter)
        {
            return (wasAnswering, false);
        }
        // Retired reports true only on the lap that actually set the retire stamp; later laps past
        // the span return false.
        var newlyRetired = _retiredAt is null;
        _retiredAt ??= nowUtc;
        _lastSyncedAt = nowUtc;
        return (wasAnswering, newlyRetired);
    }

    /// <summary>
    /// AH17 (PR_WATCH s15.4 site 5 for the probe rule): the provider answered for this row again —
    /// resolution or a routine refresh — so the episode clock stops and a later gap opens a fresh
    /// one. Mine rows reset on the transient-failure path instead
    /// (TerminalVerificationFailure), the arrangement the poller shipped with.
    /// </summary>
    public void RecordWatchProbeAnswered()
    {
        if (Reason != InboxPrReason.Mine)
        {
            _terminalProbedAt = null;
        }
    }

    /// <summary>
    /// The provider reported the PR closed, but its close-event list never named an actor.
    /// A live Mine row cannot stay retryable forever; after this final observed-fact bound it
    /// remains inactive without inventing an actor relationship.
    /// </summary>
    public void RecordTerminalActorUnknown(DateTime nowUtc) => _terminalVerifiedAt ??= nowUtc;

    /// <summary>
    /// Whether a terminal event was recorded (retry-counter reset point for a re-published row).
    /// </summary>
    public bool HasLiveTerminalEvent() => _events.Any(e => IsTerminalEventKind(e.Kind));

    public void Retire(DateTime nowUtc) => _retiredAt ??= nowUtc;

    public void RecordChecksPolled(DateTime nowUtc) => _checksCheckedAt = nowUtc;

    /// <summary>
    /// Stamp a failing detail/checks probe attempt as the row's last sync.
    /// </summary>
    public void RecordProbeAttempt(DateTime nowUtc) => _lastSyncedAt = nowUtc;

    /// <summary>
    /// Stamp a failing terminal detail probe attempt.
    /// </summary>
    public void RecordTerminalProbeAttempt(DateTime nowUtc) => _terminalProbedAt = nowUtc;

    public void RecordPostMergeChecksPolled(DateTime nowUtc) => _postMergeChecksCheckedAt = nowUtc;

    // ---- Inbox curation (DEV_ARCH s7.2): dismiss / snooze / pin / read ----
    // Rules live here so callers never reimplement them: dismiss clears snooze (they
    // contradict).

    /// <summary>Archive the row explicitly (an activity news cutoff is s7.3; this is the first-class hide).</summary>
    public void Dismiss(DateTime nowUtc)
    {
        _dismissedAt = nowUtc;
        // Dismiss and snooze contradict, so archiving always drops a pending snooze.
        _snoozedUntil = null;
    }

    /// <summary>Clear the archive state and the news cutoff (s7.3 Restore).</summary>
    public void Restore()
    {
        _dismissedAt = null;
        _activityCutoffAt = null;
    }

    /// <summary>
    /// Bring an archived row back, moving the news cutoff to the archive instant so only
    /// activity seen after it reads as news.
    /// </summary>
    public void ReturnFromArchive()
    {
        // A row that is not archived is left alone, so repeated announced events never move the
        // cutoff.
        if (_dismissedAt is null)
        {
            return;
        }
        // The news cutoff moves to the archive instant, so events first seen at or before it stay
        // hidden once the row is back.
        _activityCutoffAt = _dismissedAt;
        _dismissedAt = null;
    }

    /// <summary>Queue-duration hide (s7.4); the caller validates the end is still in the future.</summary>
    public void Snooze(DateTime untilUtc) => _snoozedUntil = untilUtc;

    public void ClearSnooze() => _snoozedUntil = null;

    /// <summary>The flag toggles both ways (s7.5: acting on a row never unpins it).</summary>
    public void TogglePin(DateTime nowUtc) => _pinnedAt = _pinnedAt is null ? nowUtc : null;

    /// <summary>Stamp a read boundary "as of now" (the explicit mark-read action; s7.4's in-view timer the same instant).</summary>
    public void MarkRead(DateTime nowUtc) => _readAt = nowUtc;

    // ---- Activity recording (this scope; the notification slice owns enablement) ----

    /// <summary>
    /// Record a provider review verdict; FirstSeenAt anchors the row's NEW badge in s7.4.
    /// </summary>
    public InboxPullRequestReview RecordReview(
        string externalId,
        string authorExternalId,
        string? authorLogin,
        PrReviewVerdict verdict,
        DateTime submittedAtUtc,
        bool notified,
        DateTime nowUtc)
    {
        var review = new InboxPullRequestReview
        {
            InboxPullRequestId = Id,
            ExternalId = externalId,
            AuthorExternalId = authorExternalId,
            AuthorLogin = authorLogin,
            Verdict = verdict,
            SubmittedAt = submittedAtUtc,
            Notified = notified,
            FirstSeenAt = nowUtc,
            LastSyncedAt = nowUtc,
        };
        _reviews.Add(review);
        return review;
    }

    /// <summary>Record a comment, top-level or threaded (FilePath/Line/ThreadId form its thread anchor).</summary>
    public InboxPullRequestComment RecordComment(
        string externalId,
        string authorExternalId,
        string authorLogin,
        bool authorIsMe,
        string body,
        DateTime createdAtUtc,
        DateTime updatedAtUtc,
        bool notified,
        DateTime nowUtc,
        string? filePath = null,
        int? line = null,
        string? threadId = null,
        bool isResolved = false)
    {
        var comment = new InboxPullRequestComment
        {
            InboxPullRequestId = Id,
            ExternalId = externalId,
            AuthorExternalId = authorExternalId,
            AuthorLogin = authorLogin,
            AuthorIsMe = authorIsMe,
            Body = body,
            CreatedAt = createdAtUtc,
            UpdatedAt = updatedAtUtc,
            FilePath = filePath,
            Line = line,
            ThreadId = threadId,
            IsResolved = isResolved,
            Notified = notified,
            FirstSeenAt = nowUtc,
            LastSyncedAt = nowUtc,
        };
        _comments.Add(comment);
        return comment;
    }

    /// <summary>
    /// Apply a provider thread's Resolved/Unresolved fact (DEV_ARCH_NOTIFICATIONS s6.4).
    /// Resolving is also the notification clear action: a single now-resolved event whose
    /// alert has not appeared yet is marked handled instead of surfacing a stale thread — a
    /// passive-poll commit sidecar waiting for the worktree holds the announcing pass open
    /// for seconds and the resolution could outrun it. An alert that already shipped is not
    /// retracted; the center still shows the stale-state chip.
    /// </summary>
    /// <returns>True when the fact changed (callers run the archive check then).</returns>
    public bool ApplyCommentResolution(string externalId, bool isResolved, DateTime nowUtc)
    {
        // Only the first comment with this external id is considered; an unknown id changes
        // nothing and returns false.
        var comment = _comments.FirstOrDefault(c => c.ExternalId == externalId);
        if (comment is null || !comment.ApplyResolution(isResolved))
        {
            return false;
        }
        if (isResolved)
        {
            // Resolving marks still-pending comment events for this comment as handled so a stale
            // alert never surfaces; events already notified are left as they are.
            foreach (var anchored in _events.Where(e =>
                         e.NotifiedAt is null && IsCommentEvent(e) && e.DetailExternalId == externalId))
            {
                anchored.MarkNotified(nowUtc);
            }
        }
        return true;
    }

    /// <summary>At least one live unresolved comment event is attached to the PR.</summary>
    public bool HasOpenCommentNews() => _events.Any(e =>
        IsLiveEvent(e, applyActivityCutoff: true) && IsCommentEvent(e) && !IsCommentResolved(e));

    /// <summary>
    /// The news-resolution archive (DEV_ARCH_NOTIFICATIONS s7.2): after resolution facts
    /// land, a live, unarchived row whose every comment event is resolved — and which carries
    /// no other live news (reviews, checks, terminal events) — archives exactly as if the user
    /// dismissed it.
    /// </summary>
    public bool ArchiveIfCommentNewsResolved(DateTime nowUtc)
    {
        // Archived or retired rows are skipped, so this never overwrites a user's own dismiss
        // instant.
        if (_dismissedAt is not null || _retiredAt is not null)
        {
            return false;
        }
        var live = _events.Where(e => IsLiveEvent(e, applyActivityCutoff: true)).ToList();
        var commentNews = live.Where(IsCommentEvent).ToList();
        // A row with no live comment news does not archive here; there must be at least one
        // comment event and all of them resolved.
        if (commentNews.Count == 0 || commentNews.Any(e => !IsCommentResolved(e)))
        {
            return false;
        }
        // Any other live news, such as reviews, checks or terminal events, keeps the row visible.
        if (live.Any(e => !IsCommentEvent(e) && e.Kind != InboxPrEventKind.Commented))
        {
            return false;
        }
        Dismiss(nowUtc);
        return true;
    }

    /// <summary>
    /// An event whose comment is not stored counts as unresolved.
    /// </summary>
    private bool IsCommentResolved(InboxPullRequestEvent e) =>
        _comments.Any(c => c.ExternalId == e.DetailExternalId && c.IsResolved);

    // ---- Check failures: two call sites per failure (read the numbers, announce the run) ----

    public InboxPullRequestCheck RecordCheckFailure(
        string checkName,
        PrCheckState state,
        string? url,
        bool notified,
        DateTime nowUtc,
        Sha? headSha = null)
    {
        var check = new InboxPullRequestCheck
        {
            InboxPullRequestId = Id,
            CheckName = checkName,
            HeadSha = headSha ?? SourceSha,
            State = state,
            Url = url,
            Notified = notified,
            FirstSeenAt = nowUtc,
            LastSyncedAt = nowUtc,
        };
        _checks.Add(check);
        return check;
    }

    /// <summary>
    /// Rewrite the PR's run-tally facts from a live conclusion read (s8.1). Empty reads apply nothing.
    /// </summary>
    public void RecordChecksSnapshot(IReadOnlyList<PrCheck> checks)
    {
        // An empty read leaves the previous tally instead of zeroing it.
        if (checks.Count == 0)
        {
            return;
        }
        var passed = 0;
        var running = 0;
        var failed = 0;
        foreach (var check in checks)
        {
            // States outside the listed cases add to the total only, so passed plus running plus
            // failed can be less than total.
            switch (check.State)
            {
                case PrCheckState.Success:
                case PrCheckState.Neutral:
                case PrCheckState.Skipped:
                    passed++;
                    break;
                case PrCheckState.Pending:
                    running++;
                    break;
                case PrCheckState.Failure:
                case PrCheckState.Error:
                    failed++;
                    break;
            }
        }
        _checksTotal = checks.Count;
        _checksPassed = passed;
        _checksRunning = running;
        _checksFailed = failed;
    }

    /// <summary>
    /// Cure the standing failure rows whose same-name check now concludes success, and return
    /// what healed so the caller announces it (DEV_ARCH_NOTIFICATIONS s7.1). GitHub's rollup
    /// accretes retried runs under one name, so a cure is a line that concluded success with
    /// no failing sibling: a success set minus any name that also failed in the same rollup.
    /// Polled-sha rows only; attempts recorded during the detail read keep their row.
    /// </summary>
    public IReadOnlyList<(string Name, string? Url, DateTime FailedFirstSeen)> RetireResolvedChecks(
        IReadOnlyCollection<string> resolvedNormalizedNames,
        Sha polledSha)
    {
        var cured = new List<(string Name, string? Url, DateTime FailedFirstSeen)>();
        // Iterates a copy because rows are removed from the list inside the loop.
        foreach (var row in _checks.ToList())
        {
            // Only rows on the polled sha with a resolved name are cured; rows from other shas
            // stay.
            if (row.HeadSha != polledSha || !resolvedNormalizedNames.Contains(NormalizeCheckName(row.CheckName)))
            {
                continue;
            }
            _checks.Remove(row);
            // Cure announcement (s7.2): the row's Failed counterpart leaves the center so the
            // recovery sound speaks instead of two rows contradicting each other.
            _events.RemoveAll(e =>
                e.DedupeKey == CheckFailedDedupeKey(polledSha, row.CheckName));
            cured.Add((row.CheckName, row.Url, row.FirstSeenAt));
        }
        return cured;
    }

    // ---- Event recording (facade per DEV_ARCH s8.3) ----

    /// <summary>
    /// Record an inbox event with announce-now semantics: announce=true stamps NotifiedAt at
    /// insert (the row is its own announce trigger when the notification stage runs); false
    /// leaves it null as a pending marker (comments, checks on never-notified rows). The own
    /// queue's in-app open reads as false; its system reads as true (s8.7.1). Duplicate
    /// DedupeKeys return null; my own activity never notifies me.
    /// </summary>
    public InboxPullRequestEvent? TryRecordEvent(
        InboxPrEventKind kind,
        string dedupeKey,
        string actorExternalId,
        string? actorLogin,
        bool actorIsMe,
        DateTime occurredAtUtc,
        bool announce,
        DateTime nowUtc,
        string? summary = null,
        string? detail = null,
        string? url = null,
        Sha? headSha = null,
        string? branchName = null,
        string? detailExternalId = null)
    {
        // My own activity is dropped before the dedupe check, so no key is reserved for it and a
        // later non-me event under the same key can still record.
        if (actorIsMe)
        {
            return null;
        }
        if (_events.Any(e => e.DedupeKey == dedupeKey))
        {
            return null;
        }
        var evt = new InboxPullRequestEvent
        {
            InboxPullRequestId = Id,
            Kind = kind,
            DedupeKey = dedupeKey,
            ActorExternalId = actorExternalId,
            ActorLogin = actorLogin,
            OccurredAt = occurredAtUtc,
            FirstSeenAt = nowUtc,
            NotifiedAt = announce ? nowUtc : null,
            Summary = summary,
            Detail = detail is { Length: > 2000 } ? detail[..2000] : detail,
            Url = url,
            HeadSha = headSha,
            BranchName = branchName,
            DetailExternalId = detailExternalId,
        };
        _events.Add(evt);
        // Dismiss-reopen for activity (DEV_ARCH_NOTIFICATIONS s7.2): an announced event arriving
        // after archive reappears the row with the news cutoff at the archive instant.
        if (announce)
        {
            ReturnFromArchive();
        }
        return evt;
    }

    // ---- Keys & policy ----

    public static string CommentDedupeKey(string commentExternalId) => CommentDedupeKeyPrefix + commentExternalId;

    public static bool IsCommentEvent(InboxPullRequestEvent e) =>
        e.Kind is InboxPrEventKind.Commented or InboxPrEventKind.Mention && e.DedupeKey.StartsWith(CommentDedupeKeyPrefix, StringComparison.Ordinal);

    public static bool IsTerminalEventKind(InboxPrEventKind kind) =>
        kind is InboxPrEventKind.PostMergeCheckFailed or InboxPrEventKind.Merged or InboxPrEventKind.Closed;

    /// <summary>
    /// Events that still describe the row (DEV_ARCH_NOTIFICATIONS §7.2): a sha-bound event whose sha
    /// left the live branch has nothing to describe anymore — CheckFailed/CheckRecovered and the
    /// post-merge analog — and the cure read prunes such orphans for failure-shaped keys; the live-set
    /// predicate stops them from reading forever for the ones keyed by event-time sha.
    /// </summary>
    public bool IsLiveEvent(InboxPullRequestEvent e, bool applyActivityCutoff)
    {
        // Events first seen at or before the cutoff are hidden; one first seen exactly at the
        // cutoff counts as old.
        if (applyActivityCutoff && _activityCutoffAt is { } cutoff && e.FirstSeenAt <= cutoff)
        {
            return false;
        }
        // Sha-bound events stay live only while their sha still describes the row; terminal events
        // stop being live once the PR reads open again.
        return e.Kind switch
        {
            InboxPrEventKind.CheckFailed or InboxPrEventKind.CheckRecovered =>
                e.HeadSha == _sourceSha,
            InboxPrEventKind.PostMergeCheckFailed =>
                _mergeCommitSha is { } mergeSha && e.HeadSha == mergeSha,
            InboxPrEventKind.Merged or InboxPrEventKind.Closed =>
                IsTerminal(_state),
            _ => true,
        };
    }

    /// <summary>failedAt keying per s7.6 gate 3: events are <c>chk-fail|{head}|{name}</c> and <c>chk-ok|{head}|{name}|{failedAt:O}</c>.</summary>
    public static string CheckFailedDedupeKey(Sha sha, string checkName) =>
        $"chk-fail|{sha}|{NormalizeCheckName(checkName)}";

    /// <summary>
    /// The failed-at time in the key lets a name that fails and recovers again on the same sha
    /// record a second recovery.
    /// </summary>
    public static string CheckRecoveredDedupeKey(Sha sha, string checkName, DateTime failedFirstSeenAtUtc) =>
        $"chk-ok|{sha}|{NormalizeCheckName(checkName)}|{failedFirstSeenAtUtc:O}";

    /// <summary>One canonical case across API generations (s8.1) — keys of both check tables carry this shape.</summary>
    public static string NormalizeCheckName(string name) => name.ToLowerInvariant();

    /// <summary>
    /// Names whose overall state is success: concluded success with no failing sibling. GitHub's
    /// rollup keeps every attempt, so a name that both failed and later passed counts as
    /// still-failing for the run.
    /// </summary>
    public static HashSet<string> ResolvedCheckNames(IReadOnlyList<PrCheck> checks)
    {
        var resolved = new HashSet<string>(StringComparer.Ordinal);
        var failing = new HashSet<string>(StringComparer.Ordinal);
        foreach (var check in checks)
        {
            var key = NormalizeCheckName(check.Name);
            // Any state other than Success, Neutral or Skipped counts as failing, including
            // Pending.
            if (check.State is PrCheckState.Success or PrCheckState.Neutral or PrCheckState.Skipped)
            {
                resolved.Add(key);
            }
            else
            {
                failing.Add(key);
            }
        }
        // Example: a name with one Failure and one Success attempt is removed, while a name with
        // only Success stays.
        resolved.ExceptWith(failing);
        return resolved;
    }

    /// <summary>Badge verdict for the row's live reviews (DEV_ARCH s8.7): changes requested wins, then approval, then whatever exists.</summary>
    public static PrReviewVerdict? TopVerdict(IReadOnlyList<PrReviewVerdict> verdicts)
    {
        if (verdicts.Count == 0)
        {
            return null;
        }
        if (verdicts.Contains(PrReviewVerdict.ChangesRequested))
        {
            return PrReviewVerdict.ChangesRequested;
        }
        // Without changes requested or approval, the first verdict in input order wins.
        return verdicts.Contains(PrReviewVerdict.Approved) ? PrReviewVerdict.Approved : verdicts[0];
    }

    /// <summary>
    /// Task tab badge neediness (DEV_ARCH_NOTIFICATIONS s6.5): the most demanding action among
    /// the row's live pending events. Changes requested outranks a mention because it blocks
    /// the PR; mentions outrank plain comments and check failures.
    /// </summary>
    public static InboxPrEventKind? TopEventKind(IEnumerable<InboxPrEventKind> kinds)
    {
        static int Rank(InboxPrEventKind kind) => kind switch
        {
            InboxPrEventKind.ChangesRequested => 0,
            InboxPrEventKind.Mention => 1,
            InboxPrEventKind.Commented => 2,
            InboxPrEventKind.CheckFailed or InboxPrEventKind.PostMergeCheckFailed => 3,
            InboxPrEventKind.Closed => 4,
            InboxPrEventKind.CheckRecovered => 5,
            InboxPrEventKind.ReviewRequested => 6,
            InboxPrEventKind.Approved => 7,
            InboxPrEventKind.Merged => 8,
            _ => int.MaxValue - 1,
        };
        InboxPrEventKind? top = null;
        var topRank = int.MaxValue;
        foreach (var kind in kinds)
        {
            var rank = Rank(kind);
            // Strict less-than keeps the first of equally ranked kinds.
            if (rank < topRank)
            {
                top = kind;
                topRank = rank;
            }
        }
        return top;
    }

    /// <summary>
    /// Mention detection (DEV_ARCH_NOTIFICATIONS s6.3): exact mention tokens for the
    /// account's login, anchored so prefixes/suffixes don't collide and mail domains
    /// don't match (<c>@dev</c> in <c>dev@example.com</c>); ADO uses the canonical
    /// comment markup <c>@&lt;guid&gt;</c> (rendered mentions produce no fact).
    /// Markdown links whose target begins with the same login still match: the @ token is
    /// visible text and reads better than raw URL text.
    /// </summary>
    public static bool MentionsMe(string? body, ProviderKind provider, string? login, string? externalId)
    {
        if (string.IsNullOrEmpty(body))
        {
            return false;
        }
        return provider switch
        {
            ProviderKind.GitHub or ProviderKind.GitLab =>
                !string.IsNullOrWhiteSpace(login) && System.Text.RegularExpressions.Regex.IsMatch(
                    body,
                    @"(?<![\w/])@" + System.Text.RegularExpressions.Regex.Escape(login) + @"(?![\w/-])",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant),
            ProviderKind.AzureDevOps =>
                !string.IsNullOrWhiteSpace(externalId)
                    && body.Contains("@<" + externalId + ">", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>
    /// Reply-to-me (s6.3): a comment by someone else in a thread whose root is my comment, or
    /// which holds an earlier comment of mine.
    /// </summary>
    public static bool IsReplyToMe(InboxPullRequestComment comment, IEnumerable<InboxPullRequestComment> thread)
    {
        var threadId = comment.ThreadId;
        // My own comments and comments outside a thread are never replies to me.
        if (comment.AuthorIsMe || string.IsNullOrEmpty(threadId))
        {
            return false;
        }
        return thread.Any(own =>
            own.AuthorIsMe
            && (own.ExternalId == threadId || (own.ThreadId == threadId && own.CreatedAt <= comment.CreatedAt)));
    }

    private static bool IsTerminal(PullRequestState state) =>
        state is PullRequestState.Merged or PullRequestState.Closed;

    private static string? KeepLongerStoredBody(string? stored, PrDto dto)
    {
        // Any condition failing takes the provider body, so a non-truncated read always
        // overwrites, including with null.
        if (!dto.BodyTruncated || dto.Body is null || stored is null
            || stored.Length <= dto.Body.Length || !stored.StartsWith(dto.Body, StringComparison.Ordinal))
        {
            return dto.Body;
        }
        return stored;
    }
}
