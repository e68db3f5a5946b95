/*
 * Models one working session of a folder as a state machine, together with the repository links
 * whose worktrees the session uses. A session moves from Preparing through Ready, Running, Review
 * and Applying to Completed or Discarded, with NeedsRecovery as a detour. Begin creates a new
 * session and Restore rebuilds one from a stored record; both validate identity, and Restore also
 * checks the stored state and each link. Ordinary moves go through MoveTo, which consults the
 * AllowedTargets table and refuses everything once cleanup has been requested. MarkNeedsRecovery,
 * MarkIndexOrphaned and AdoptRecordedState set the state fields directly after their own checks.
 * ApplyingFrom, RecoveryFrom and RecoveryReason must stay consistent with State under the rules in
 * ValidateRecordedState.
 */
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Validation;
using Zensavex.Domain.ValueObjects;
namespace Zensavex.Domain.Entities;
public partial class FolderSession
{
    public const int MaxDisplayNameLength = 200;
    /// <summary>
    /// Length of the key that SessionKeyFor produces and IsSessionKey accepts.
    /// </summary>
    public const int SessionKeyLength = 8;
    /// <summary>
    /// Begin and Restore replace this default with their own id, and both reject Guid.Empty.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid FolderId { get; init; }

    /// <summary>
    /// The conversation's key on the harness, derived from <see cref="Id"/> so it
    /// survives an index rebuild.
    /// </summary>
    public required string SessionKey { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>
    /// Where the agent works, identified by its full path.
    /// </summary>
    public required string WorkspaceRoot { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Private backing fields let the state methods change these values after construction, while
    /// the init accessors below still let Begin, Restore and object initializers set them.
    /// </summary>
    private FolderSessionState _state = FolderSessionState.Preparing;
    private DateTime _stateChangedAt = DateTime.UtcNow;
    /// <summary>
    /// Holds a value only while Applying: the state EndApplying returns to, either Review or
    /// Running.
    /// </summary>
    private FolderSessionState? _applyingFrom;
    /// <summary>
    /// Holds a value only while NeedsRecovery, always together with _recoveryReason, and is never
    /// NeedsRecovery itself.
    /// </summary>
    private FolderSessionState? _recoveryFrom;
    private FolderSessionRecoveryReason? _recoveryReason;
    /// <summary>
    /// Once set, MoveTo and EnsureCanMove refuse every move; within this class only
    /// AdoptRecordedState can replace it.
    /// </summary>
    private DateTime? _cleanupRequestedAt;
    /// <summary>
    /// Null when unknown; Begin and Restore turn a blank kind into null, so TryRecordHarnessKind
    /// can fill it in later.
    /// </summary>
    private string? _harnessKind;
    public FolderSessionState State
    {
        get => _state;
        init => _state = value;
    }
    public FolderSessionState? ApplyingFrom
    {
        get => _applyingFrom;
        init => _applyingFrom = value;
    }
    public FolderSessionState? RecoveryFrom
    {
        get => _recoveryFrom;
        init => _recoveryFrom = value;
    }
    public FolderSessionRecoveryReason? RecoveryReason
    {
        get => _recoveryReason;
        init => _recoveryReason = value;
    }
    public DateTime StateChangedAt
    {
        get => _stateChangedAt;
        init => _stateChangedAt = value;
    }
    public DateTime? CleanupRequestedAt
    {
        get => _cleanupRequestedAt;
        init => _cleanupRequestedAt = value;
    }
    public string? HarnessKind
    {
        get => _harnessKind;
        init => _harnessKind = value;
    }
    public string? HarnessCommand { get; init; }
    public Guid? ClaudeProfileId { get; init; }
    public string? InitialPrompt { get; init; }
    /// <summary>
    /// Filled by AttachRepository during preparation or by Restore; exposed read-only so callers
    /// can't add links past those checks.
    /// </summary>
    private readonly List<FolderSessionRepoLink> _repoLinks = [];
    public IReadOnlyCollection<FolderSessionRepoLink> RepoLinks => _repoLinks;
    public bool IsFinished => IsFinishedState(_state);
    /// <summary>Cleanup was requested; no move but the cleanup's own is allowed afterwards.</summary>
    public bool IsCleanupRequested => _cleanupRequestedAt.HasValue;
    /// <summary>
    /// For example, a Completed session is launchable, because Relaunch can reopen it, until
    /// cleanup is requested.
    /// </summary>
    public bool IsLaunchable =>
        CanLaunchAgent(_state) && !IsCleanupRequested;

    /// <summary>
    /// Every state a session may move to from <paramref name="from"/>.
    /// </summary>
    public static IReadOnlyList<FolderSessionState> AllowedTargets(
        FolderSessionState from,
        FolderSessionRecoveryReason? reason) =>
        from switch
        {
            FolderSessionState.Preparing => [
                FolderSessionState.Ready,
                FolderSessionState.NeedsRecovery,
                FolderSessionState.Discarded,
            ],
            FolderSessionState.Ready =>
                [FolderSessionState.Running, FolderSessionState.Discarded],
            FolderSessionState.Running =>
                [FolderSessionState.Review, FolderSessionState.Applying],
            FolderSessionState.Review => [
                FolderSessionState.Running,
                FolderSessionState.Applying,
                FolderSessionState.Completed,
                FolderSessionState.Discarded,
            ],
            FolderSessionState.Applying => [
                FolderSessionState.Review,
                FolderSessionState.Running,
                FolderSessionState.Completed,
                FolderSessionState.NeedsRecovery,
            ],
            FolderSessionState.NeedsRecovery =>
                IsConfirmableRecovery(reason)
                    ? [FolderSessionState.Review, FolderSessionState.Discarded]
                    : [FolderSessionState.Discarded],
            FolderSessionState.Completed => [FolderSessionState.Running],
            _ => [],
        };

    /// <summary>
    /// Whether a session may move from <paramref name="from"/> to <paramref name="to"/>.
    /// </summary>
    public static bool CanTransition(
        FolderSessionState from, FolderSessionState to,
        FolderSessionRecoveryReason? reason) =>
        AllowedTargets(from, reason).Contains(to);

    /// <summary>
    /// These are the only states RequestCleanup accepts, and the only states MarkIndexOrphaned
    /// refuses.
    /// </summary>
    public static bool IsFinishedState(FolderSessionState state)
    {
        return state is FolderSessionState.Completed
            or FolderSessionState.Discarded;
    }

    /// <summary>
    /// Completed counts because Relaunch reopens it; Preparing, Running, Applying, NeedsRecovery
    /// and Discarded do not.
    /// </summary>
    public static bool CanLaunchAgent(FolderSessionState state)
    {
        return state is FolderSessionState.Ready
            or FolderSessionState.Review
            or FolderSessionState.Completed;
    }

    /// <summary>
    /// The "N" format gives 32 lowercase hex digits without hyphens, so the key is the first eight.
    /// For example, 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives "3f2504e0". Restore relies on
    /// recomputing it from Id.
    /// </summary>
    public static string SessionKeyFor(Guid id) => id.ToString("N")[..8];
    /// <summary>
    /// Accepts what SessionKeyFor can produce: exactly eight characters, each a digit or a
    /// lowercase a to f. Uppercase hex, other lengths and null give false.
    /// </summary>
    public static bool IsSessionKey(string value) =>
        value is not null
        && value.Length == SessionKeyLength
        && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    /// <summary>
    /// Only these two reasons let AllowedTargets offer Review from NeedsRecovery. Any other reason,
    /// including none, leaves Discarded as the single way out.
    /// </summary>
    private static bool IsConfirmableRecovery(
        FolderSessionRecoveryReason? reason) => reason
            is FolderSessionRecoveryReason.MissingProjection
                or FolderSessionRecoveryReason.ProjectionContentConflict;
    /// <summary>
    /// The only reasons MarkIndexOrphaned accepts. None of them is confirmable, so an orphaned
    /// session can afterwards only be discarded.
    /// </summary>
    private static bool IsManifestReason(FolderSessionRecoveryReason reason)
    {
        return
            reason is FolderSessionRecoveryReason.ManifestMissing
            or FolderSessionRecoveryReason.ManifestUnreadable
            or FolderSessionRecoveryReason.ManifestProblem;
    }

    public static FolderSession Begin(
        Guid id,
        Guid folderId,
        string displayName,
        string workspaceRoot,
        string? harnessKind,
        string? harnessCommand,
        Guid? claudeProfileId,
        string? initialPrompt,
        DateTime createdAtUtc)
    {
        // A new session always starts in Preparing with no repository links, and its
        // StateChangedAt equals its creation time; the display name is stored trimmed.
        ValidateIdentity(id, folderId, displayName, workspaceRoot);
        return new FolderSession
        {
            Id = id,
            FolderId = folderId,
            SessionKey = SessionKeyFor(id),
            DisplayName = displayName.Trim(),
            WorkspaceRoot = workspaceRoot,
            CreatedAt = createdAtUtc,
            State = FolderSessionState.Preparing,
            StateChangedAt = createdAtUtc,
            HarnessKind = string.IsNullOrWhiteSpace(harnessKind)
                ? null
                : harnessKind,
            HarnessCommand = harnessCommand,
            ClaudeProfileId = claudeProfileId,
            InitialPrompt = initialPrompt,
        };
    }
    public static FolderSession Restore(FolderSessionRecord record)
    {
        ValidateIdentity(record.Id, record.FolderId, record.DisplayName,
            record.WorkspaceRoot);
        // The stored key must match the one recomputed from Id under an ordinal comparison. A key
        // taken from another id, or written in uppercase, is rejected.
        if (!string.Equals(
                record.SessionKey, SessionKeyFor(record.Id), StringComparison.Ordinal))
            throw new ArgumentException(
                "The session key does not belong to this session.", nameof(record));
        // Rejects combinations the state methods can't produce, such as Applying without
        // ApplyingFrom, before any object is built.
        ValidateRecordedState(
            record.State,
            record.ApplyingFrom,
            record.RecoveryFrom,
            record.RecoveryReason,
            record.CleanupRequestedAt);
        var session = new FolderSession
        {
            Id = record.Id,
            FolderId = record.FolderId,
            SessionKey = record.SessionKey,
            DisplayName = record.DisplayName.Trim(),
            WorkspaceRoot = record.WorkspaceRoot,
            CreatedAt = record.CreatedAt,
            State = record.State,
            ApplyingFrom = record.ApplyingFrom,
            RecoveryFrom = record.RecoveryFrom,
            RecoveryReason = record.RecoveryReason,
            StateChangedAt = record.StateChangedAt,
            CleanupRequestedAt = record.CleanupRequestedAt,
            HarnessKind = string.IsNullOrWhiteSpace(record.HarnessKind)
                ? null
                : record.HarnessKind,
            HarnessCommand = record.HarnessCommand,
            ClaudeProfileId = record.ClaudeProfileId,
        };
        // Links are added directly rather than through AttachRepository, so a session restores in
        // any state. Each entry is compared with those already added, so a second entry with the
        // same relative path (ordinal) throws.
        foreach (var repository in record.Repositories)
        {
            ValidateLinkPaths(repository.SourceRelativePath,
                repository.SourceRepositoryPath, repository.CommonGitDir,
                repository.SessionWorktreePath, repository.SessionBranch);
            if (session.RepoLinkFor(repository.SourceRelativePath) is not null)
                throw new ArgumentException(
                    "The session lists one repository twice.", nameof(record));
            session._repoLinks.Add(new FolderSessionRepoLink
            {
                FolderSessionId = session.Id,
                SourceRelativePath = repository.SourceRelativePath,
                SourceRepositoryPath = repository.SourceRepositoryPath,
                CommonGitDir = repository.CommonGitDir,
                SessionWorktreePath = repository.SessionWorktreePath,
                SourceBranch = repository.SourceBranch,
                BaselineCommit = repository.BaselineCommit,
                SessionBranch = repository.SessionBranch,
                RepositoryId = repository.RepositoryId,
                WorktreeId = repository.WorktreeId,
                SourceCheckoutWorktreeId = repository.SourceCheckoutWorktreeId,
            });
        }
        return session;
    }
    /// <summary>
    /// Ready appears only in Preparing's list of targets, so any other starting state is refused.
    /// </summary>
    public void MarkReady(DateTime atUtc) => MoveTo(FolderSessionState.Ready, atUtc);

    /// <summary>
    /// The agent starts: from ready, or from review when an idle agent takes new
    /// work.
    /// </summary>
    public void MarkRunning(DateTime atUtc)
    {
        // The table also lets Applying and Completed move to Running. This guard narrows the
        // method to Ready and Review, leaving Completed to Relaunch and Applying to EndApplying.
        if (_state is not (FolderSessionState.Ready or FolderSessionState.Review))
            throw Refusal(FolderSessionState.Running);
        MoveTo(FolderSessionState.Running, atUtc);
    }

    /// <summary>
    /// A completed session starts a fresh agent over the same conversation.
    /// </summary>
    public void Relaunch(DateTime atUtc)
    {
        // Same target as MarkRunning, but reached only from Completed.
        if (_state != FolderSessionState.Completed)
            throw Refusal(FolderSessionState.Running);
        MoveTo(FolderSessionState.Running, atUtc);
    }

    /// <summary>
    /// The agent exits. A running session moves to review; while applying, the
    /// session is marked to return to review once applying ends.
    /// </summary>
    public void MarkAgentEnded(DateTime atUtc)
    {
        // The state stays Applying and StateChangedAt is unchanged. Rewriting _applyingFrom to
        // Review stops EndApplying from returning to Running, and lets it complete the session
        // when nothing is left.
        if (_state == FolderSessionState.Applying && !IsCleanupRequested)
        {
            _applyingFrom = FolderSessionState.Review;
            return;
        }
        // Any other state, or Applying once cleanup is requested, is refused with Review as the
        // attempted target.
        if (_state != FolderSessionState.Running)
            throw Refusal(FolderSessionState.Review);
        MoveTo(FolderSessionState.Review, atUtc);
    }

    /// <summary>
    /// Only review and a still-running agent can begin applying; the state left
    /// is remembered so applying can return to it.
    /// </summary>
    public void BeginApplying(DateTime atUtc)
    {
        if (_state is not (
            FolderSessionState.Review or FolderSessionState.Running))
            throw Refusal(FolderSessionState.Applying);
        // Captured before MoveTo overwrites _state, and stored only afterwards, so a refused move
        // leaves _applyingFrom untouched.
        var returnTo = _state;
        MoveTo(FolderSessionState.Applying, atUtc);
        _applyingFrom = returnTo;
    }

    /// <summary>
    /// Applying begun while the agent ran returns to running if the agent is
    /// still alive. Applying begun from review with nothing left completes the
    /// session; everything else returns to review.
    /// </summary>
    public void EndApplying(bool anythingLeft, bool agentAlive, DateTime atUtc)
    {
        if (_state != FolderSessionState.Applying)
            throw Refusal(FolderSessionState.Review);
        // A missing value falls back to Review. From Running with the agent alive the result is
        // Running; from Running with the agent gone it is Review, even with nothing left. From
        // Review it is Completed when nothing is left, and Review otherwise.
        var from = _applyingFrom ?? FolderSessionState.Review;
        var to = from == FolderSessionState.Running && agentAlive
            ? FolderSessionState.Running
            : from == FolderSessionState.Review && !anythingLeft
                ? FolderSessionState.Completed
                : FolderSessionState.Review;
        MoveTo(to, atUtc);
        // Cleared only after the move succeeds, so a refused move keeps it; this keeps
        // ApplyingFrom empty outside Applying.
        _applyingFrom = null;
    }

    public void Complete(DateTime atUtc)
    {
        // Only Review completes directly; Applying reaches Completed through EndApplying instead.
        if (_state != FolderSessionState.Review)
            throw Refusal(FolderSessionState.Completed);
        MoveTo(FolderSessionState.Completed, atUtc);
    }
    public void MarkNeedsRecovery(
        FolderSessionRecoveryReason reason, DateTime atUtc)
    {
        // Checks for a cleanup request and that the table allows NeedsRecovery from here, which it
        // does only from Preparing or Applying.
        EnsureCanMove(FolderSessionState.NeedsRecovery);
        // The reason must fit the state. Preparing accepts only the two preparation reasons and
        // Applying only a confirmable one, so Applying with PreparationFailed is refused.
        var allowed = _state switch
        {
            FolderSessionState.Preparing => reason
                is FolderSessionRecoveryReason.PreparationFailed
                or FolderSessionRecoveryReason.PreparationInterrupted,
            FolderSessionState.Applying => IsConfirmableRecovery(reason),
            _ => false,
        };
        if (!allowed)
            throw new ArgumentException(
                $"A folder session that is {_state} can't need recovery for " +
                $"{reason}.", nameof(reason));
        // Fields are set directly because the checks above are done. Clearing _applyingFrom keeps
        // ApplyingFrom empty outside Applying.
        _recoveryFrom = _state;
        _recoveryReason = reason;
        _applyingFrom = null;
        _state = FolderSessionState.NeedsRecovery;
        _stateChangedAt = atUtc;
    }
    /// <summary>
    /// A manifest problem moves an active session to recovery, remembering the
    /// state it came from; a finished session or one awaiting cleanup is refused.
    /// </summary>
    public void MarkIndexOrphaned(
        FolderSessionRecoveryReason reason, DateTime atUtc)
    {
        if (!IsManifestReason(reason))
            throw new ArgumentException(
                "Only a manifest problem orphans a folder session's index.",
                nameof(reason));
        if (IsCleanupRequested)
            throw FolderSessionTransitionException.CleanupRequested(
                _state, FolderSessionState.NeedsRecovery);
        // Unlike MarkNeedsRecovery, the transition table isn't consulted: Preparing, Ready,
        // Running, Review, Applying and NeedsRecovery are all accepted.
        if (IsFinished)
            throw Refusal(FolderSessionState.NeedsRecovery);
        // A session already in recovery keeps its earlier origin. The reason is still replaced
        // with the manifest one, which leaves Discard as its only move out.
        _recoveryFrom = _state == FolderSessionState.NeedsRecovery
            ? _recoveryFrom ?? _state
            : _state;
        _recoveryReason = reason;
        _applyingFrom = null;
        _state = FolderSessionState.NeedsRecovery;
        _stateChangedAt = atUtc;
    }
    /// <summary>
    /// Confirmed recovery continues at review and forgets the recovery details.
    /// </summary>
    public void ConfirmRecovered(DateTime atUtc)
    {
        if (_state != FolderSessionState.NeedsRecovery)
            throw Refusal(FolderSessionState.Review);
        // MoveTo checks the table with the current reason, so only MissingProjection or
        // ProjectionContentConflict reaches Review here; a preparation or manifest reason throws.
        MoveTo(FolderSessionState.Review, atUtc);
        // Recovery details are cleared only after the move succeeds, so a refused confirmation
        // keeps them.
        _recoveryFrom = null;
        _recoveryReason = null;
    }
    public void Discard(DateTime atUtc)
    {
        // The table allows discarding from Preparing, Ready, Review and NeedsRecovery; Running,
        // Applying and both finished states throw.
        MoveTo(FolderSessionState.Discarded, atUtc);
        _recoveryFrom = null;
        _recoveryReason = null;
        _applyingFrom = null;
    }

    /// <summary>
    /// Returns <see langword="true"/> the first time cleanup is recorded;
    /// <see langword="false"/> when it was already recorded.
    /// </summary>
    public bool RequestCleanup(DateTime atUtc)
    {
        if (!IsFinished)
            throw new InvalidOperationException(
                "Only a completed or discarded folder session can be removed.");
        // A repeated call keeps the first timestamp and returns false.
        if (IsCleanupRequested)
            return false;
        _cleanupRequestedAt = atUtc;
        return true;
    }
    /// <summary>
    /// Sets the recorded state without the transition rules of
    /// <see cref="MoveTo"/>; the combination of companions is still validated.
    /// </summary>
    public void AdoptRecordedState(
        FolderSessionState state,
        FolderSessionState? applyingFrom,
        FolderSessionState? recoveryFrom,
        FolderSessionRecoveryReason? recoveryReason,
        DateTime stateChangedAtUtc,
        DateTime? cleanupRequestedAtUtc)
    {
        // Validation runs before any field is assigned, so a rejected combination leaves the
        // session unchanged. Passing null for the cleanup time clears a recorded request.
        ValidateRecordedState(
            state, applyingFrom, recoveryFrom, recoveryReason,
            cleanupRequestedAtUtc);
        _state = state;
        _applyingFrom = applyingFrom;
        _recoveryFrom = recoveryFrom;
        _recoveryReason = recoveryReason;
        _stateChangedAt = stateChangedAtUtc;
        _cleanupRequestedAt = cleanupRequestedAtUtc;
    }
    /// <summary>
    /// Case-sensitive match on the relative path; returns the first match, or null when none
    /// matches.
    /// </summary>
    public FolderSessionRepoLink? RepoLinkFor(string sourceRelativePath) =>
        _repoLinks.FirstOrDefault(l =>
            string.Equals(l.SourceRelativePath, sourceRelativePath,
                StringComparison.Ordinal));

    /// <summary>
    /// A repository joins the session only while it is being prepared; the
    /// worktree is recorded once it has been created.
    /// </summary>
    public FolderSessionRepoLink AttachRepository(FolderSessionRepoSpec spec)
    {
        EnsurePreparing();
        // The link must point at an existing repository row, so an empty id is refused.
        if (spec.RepositoryId == Guid.Empty)
            throw new ArgumentException(
                "A repository is registered before it joins a folder session.", nameof(spec));
        ValidateLinkPaths(spec.SourceRelativePath, spec.SourceRepositoryPath,
            spec.CommonGitDir, spec.SessionWorktreePath, spec.SessionBranch);
        // A duplicate path throws InvalidOperationException here, while Restore reports the same
        // case as ArgumentException.
        if (RepoLinkFor(spec.SourceRelativePath) is not null)
            throw new InvalidOperationException(
                "This repository is already part of the folder session.");
        // WorktreeId stays null until RecordWorktreeCreated fills it in for this path.
        var link = new FolderSessionRepoLink
        {
            FolderSessionId = Id,
            SourceRelativePath = spec.SourceRelativePath,
            SourceRepositoryPath = spec.SourceRepositoryPath,
            CommonGitDir = spec.CommonGitDir,
            SessionWorktreePath = spec.SessionWorktreePath,
            SourceBranch = spec.SourceBranch,
            BaselineCommit = spec.BaselineCommit,
            SessionBranch = spec.SessionBranch,
            RepositoryId = spec.RepositoryId,
            SourceCheckoutWorktreeId = spec.SourceCheckoutWorktreeId,
        };
        _repoLinks.Add(link);
        return link;
    }
    public void RecordWorktreeCreated(
        string sourceRelativePath, Guid worktreeId, string sessionWorktreePath)
    {
        EnsurePreparing();
        if (worktreeId == Guid.Empty)
            throw new ArgumentException("A worktree row id is required.", nameof(worktreeId));
        if (string.IsNullOrWhiteSpace(sessionWorktreePath)
            || !Path.IsPathRooted(sessionWorktreePath))
            throw new ArgumentException(
                "A worktree is identified by its full path.", nameof(sessionWorktreePath));
        var link = RepoLinkFor(sourceRelativePath) ??
            throw new InvalidOperationException(
                "The repository is not part of the folder session.");
        // Recording the same worktree id again is accepted and updates the path; a different id is
        // refused.
        if (link.WorktreeId is { } recorded && recorded != worktreeId)
            throw new InvalidOperationException(
                "The repository's worktree is already recorded for the folder session.");
        link.RecordWorktree(worktreeId, sessionWorktreePath);
    }

    /// <summary>
    /// A moved checkout: the link follows it to its repository and worktree rows.
    /// Refused for a discarded session or one awaiting cleanup.
    /// </summary>
    public void RelinkWorktree(
        string sourceRelativePath, Guid repositoryId, Guid worktreeId)
    {
        // Every other state, including Completed, may still relink.
        if (_state == FolderSessionState.Discarded || IsCleanupRequested)
            throw new InvalidOperationException(
                "A folder session that is being thrown away can't be relinked.");
        // Both row ids must be non-empty; an empty one throws ArgumentException.
        if (repositoryId == Guid.Empty || worktreeId == Guid.Empty)
            throw new ArgumentException("Both row ids are required.");
        var link = RepoLinkFor(sourceRelativePath) ??
            throw new InvalidOperationException(
                "The repository is not part of the folder session.");
        link.Relink(repositoryId, worktreeId);
    }
    public bool TryRecordHarnessKind(string harnessKind)
    {
        if (string.IsNullOrWhiteSpace(harnessKind))
            return false;
        var current = _harnessKind;
        // The first non-blank kind wins. Later calls, like blank input, return false and change
        // nothing.
        if (current is { Length: > 0 })
            return false;
        _harnessKind = harnessKind;
        return true;
    }
    /// <summary>
    /// Changes only the state and its timestamp; callers clear the companion fields themselves
    /// after it returns.
    /// </summary>
    private void MoveTo(FolderSessionState to, DateTime atUtc)
    {
        EnsureCanMove(to);
        _state = to;
        _stateChangedAt = atUtc;
    }
    private void EnsureCanMove(FolderSessionState to)
    {
        // Checked first, so a session awaiting cleanup reports that cause rather than a plain
        // disallowed move.
        if (IsCleanupRequested)
            throw FolderSessionTransitionException.CleanupRequested(_state, to);
        // The recovery reason affects the answer only when leaving NeedsRecovery.
        if (!CanTransition(_state, to, _recoveryReason))
            throw Refusal(to);
    }
    /// <summary>
    /// Chooses which exception the callers throw, preferring the cleanup exception whenever a
    /// cleanup is pending.
    /// </summary>
    private FolderSessionTransitionException Refusal(FolderSessionState to) =>
        IsCleanupRequested
            ? FolderSessionTransitionException.CleanupRequested(_state, to)
            : new FolderSessionTransitionException(_state, to);
    private void EnsurePreparing()
    {
        // Also refused after a cleanup request, although a finished session can't be Preparing
        // anyway.
        if (_state != FolderSessionState.Preparing || IsCleanupRequested)
            throw new InvalidOperationException(
                "A folder session's repositories change only while it is being prepared.");
    }
    private static void ValidateIdentity(
        Guid id, Guid folderId, string displayName, string workspaceRoot)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("A folder session needs an id.", nameof(id));
        if (folderId == Guid.Empty)
            throw new ArgumentException(
                "A folder session belongs to a folder.", nameof(folderId));
        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException(
                "A folder session needs a name to show.", nameof(displayName));
        // Measured after trimming, matching the trimmed name that is stored. A 200-character name
        // with surrounding spaces passes.
        if (displayName.Trim().Length > MaxDisplayNameLength)
            throw new ArgumentException(
                $"A folder session's name is at most {MaxDisplayNameLength} characters.",
                nameof(displayName));
        if (string.IsNullOrWhiteSpace(workspaceRoot)
            || !Path.IsPathRooted(workspaceRoot))
            throw new ArgumentException(
                "A folder session's workspace is identified by its full path.",
                nameof(workspaceRoot));
    }
    private static void ValidateLinkPaths(
        string sourceRelativePath, string sourceRepositoryPath, string commonGitDir,
        string sessionWorktreePath, string sessionBranch)
    {
        // StructuralReason returns a message when the relative path breaks a folder rule, and that
        // message becomes the exception text.
        if (FolderPathRules.StructuralReason(sourceRelativePath) is { } reason)
            throw new ArgumentException(reason, nameof(sourceRelativePath));
        if (string.IsNullOrWhiteSpace(sourceRepositoryPath)
            || !Path.IsPathRooted(sourceRepositoryPath))
            throw new ArgumentException(
                "The original checkout is identified by its full path.",
                nameof(sourceRepositoryPath));
        if (string.IsNullOrWhiteSpace(commonGitDir) || !Path.IsPathRooted(commonGitDir))
            throw new ArgumentException(
                "The repository's git directory is identified by its full path.",
                nameof(commonGitDir));
        if (string.IsNullOrWhiteSpace(sessionWorktreePath)
            || !Path.IsPathRooted(sessionWorktreePath))
            throw new ArgumentException(
                "A worktree is identified by its full path.", nameof(sessionWorktreePath));
        // SourceBranch and BaselineCommit are not checked here.
        if (string.IsNullOrWhiteSpace(sessionBranch))
            throw new ArgumentException(
                "A session worktree works on a branch.", nameof(sessionBranch));
    }
    private static void ValidateRecordedState(
        FolderSessionState state,
        FolderSessionState? applyingFrom,
        FolderSessionState? recoveryFrom,
        FolderSessionRecoveryReason? recoveryReason,
        DateTime? cleanupRequestedAt)
    {
        // Rejects numeric values that aren't a defined FolderSessionState member.
        if (!Enum.IsDefined(state))
            throw new ArgumentException(
                "The recorded state is not one a folder session can be in.",
                nameof(state));
        var isRecovery = state == FolderSessionState.NeedsRecovery;
        // Both recovery fields must be present exactly in NeedsRecovery. For example, Review with
        // a recorded reason fails, and so does NeedsRecovery without RecoveryFrom.
        if (isRecovery != recoveryFrom.HasValue
            || isRecovery != recoveryReason.HasValue)
            throw new ArgumentException(
                "Recovery details are recorded exactly when a folder session " +
                "needs recovery.", nameof(recoveryFrom));
        if (recoveryFrom == FolderSessionState.NeedsRecovery)
            throw new ArgumentException(
                "A folder session can't need recovery from needing recovery.",
                nameof(recoveryFrom));
        // ApplyingFrom must be present exactly in Applying, and may only be Review or Running.
        if ((state == FolderSessionState.Applying)
            != applyingFrom.HasValue)
            throw new ArgumentException(
                "Where a folder session returns to is recorded exactly while " +
                "it is applying.", nameof(applyingFrom));
        if (applyingFrom is not (null or FolderSessionState.Review
            or FolderSessionState.Running))
            throw new ArgumentException(
                "A folder session applies only from review or while its agent runs.",
                nameof(applyingFrom));
        // A cleanup time is allowed only for Completed or Discarded, the same rule RequestCleanup
        // enforces.
        if (cleanupRequestedAt.HasValue && !IsFinishedState(state))
            throw new ArgumentException(
                "Only a completed or discarded folder session can be waiting for removal.",
                nameof(cleanupRequestedAt));
    }
}
