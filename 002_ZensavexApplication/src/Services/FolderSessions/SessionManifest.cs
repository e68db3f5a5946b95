namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// One repository's fields as recorded in the session manifest - the authority the cleanup
/// paths reconcile against (PRD section 4). The undo (<c>Step = WorktreeAdded</c>) rule
/// unregisters the session's worktree and removes <see cref="PlannedWorktreePath"/> only when
/// <c>RepositoryId.HasValue</c> is false (the repo was not registered before - PRD inline 7),
/// and deletes <see cref="SessionBranch"/> only when <see cref="BranchPreexisted"/> is false.
/// </summary>
internal sealed record ManifestRepository
{
    /// <summary>Relative path of the repository under the source folder; '/' separators.</summary>
    public required string RelativePath { get; init; }

    /// <summary>The resolved source checkout's working-tree path on this machine.</summary>
    public required string SourceCheckoutPath { get; init; }

    /// <summary>Canonical git-dir path of the source checkout - the registry's
    /// content-independent key.</summary>
    public required string RegistrationPath { get; init; }

    /// <summary>The source repository's common git dir, scrubbed (PRD section 4).</summary>
    public required string CommonGitDirectory { get; init; }

    /// <summary>True when the source checkout is itself a linked worktree; the undo sequence's
    /// Git 2.50 <c>--lock</c> guard (PRD section 3, inline 12b).</summary>
    public required bool IsLinkedWorktreeSource { get; init; }

    /// <summary>The session branch this repository's worktree is checked out on.</summary>
    public required string SessionBranch { get; init; }

    /// <summary>The planned worktree path, reserved in SQLite from the manifest write before
    /// anything is created at it - so undo knows which worktree is the session's to remove at
    /// every partial state (PRD section 3, inline 12c).</summary>
    public required string PlannedWorktreePath { get; init; }

    /// <summary>The last completed preparation step; <c>WorktreeAdded</c> is fully prepared
    /// (PRD section 4, inline 0g, 12b).</summary>
    public required FolderRepoPreparationStep Step { get; init; }

    /// <summary>The repository's Zensavex id, scrubbed when the repository is removed from the app.
    /// <c>null</c> with <see cref="RegisteredBySession"/> <c>true</c> means registered but not
    /// yet written back during preparation (PRD section 5).</summary>
    public Guid? RepositoryId { get; init; }

    /// <summary>The repository's registry canonical path, recorded when the row is written back.</summary>
    public string? RepositoryCanonicalPath { get; init; }

    /// <summary><c>true</c> when preparation registered a repository Zensavex did not already know;
    /// <c>null</c> until that decision is made (inline 7 - <c>false</c> and <c>null</c> both
    /// block checkpoint and checkout).</summary>
    public bool? RegisteredBySession { get; init; }

    /// <summary>The source worktree row's id, for prepared sources only; the discard's Step 7
    /// repair point (PRD section 6).</summary>
    public Guid? SourceCheckoutWorktreeId { get; init; }

    /// <summary><c>true</c> when the session branch already existed when preparation checked it;
    /// <c>null</c> when the branch decision has not been observed yet (inline 7, 0g).</summary>
    public bool? BranchPreexisted { get; init; }

    /// <summary>The commit the branch pointed at when preparation first observed it - rollback of
    /// a mid-preparation failure resets to this commit, or deletes the branch when
    /// <see cref="BranchPreexisted"/> is <c>false</c>; <c>null</c> before that observation.</summary>
    public string? BaselineCommit { get; init; }

    /// <summary>The source checkout's branch at creation - knowable even when the worktree add
    /// fails at a step the undo rule would otherwise give up on (PRD section 4, inline 1b).</summary>
    public string? SourceBranch { get; init; }

    /// <summary>True when the source checkout had uncommitted or untracked changes when the
    /// session was created; drives the apply handoff's source-dirt sub-note - finding changed
    /// paths is a status query, never stored (PRD section 5).</summary>
    required public bool SourceWasDirty { get; init; }

    /// <summary>The real worktree path under <c>&lt;DataPath&gt;/Sessions/&lt;SessionId&gt;/...</c>,
    /// manifest first (inline 12c); <c>null</c> until the worktree-add step commits it.</summary>
    public string? SessionWorktreePath { get; init; }

    /// <summary>The worktree row's Zensavex id once the Step 5 rename moves the provisional row to
    /// the session, turning the worksheet-owned safety net into the undo rule (PRD inline 12c);
    /// <c>null</c> until preparation reaches the rename.</summary>
    public Guid? WorktreeId { get; init; }

    /// <summary>The git worktree lock reason applied to this repository's worktree so Git refuses
    /// the exact loose-clutter class the session's inline 2b checkpoint sweep is defending
    /// against, and so an agent in another tool can see the worktree is a live session.
    /// <c>null</c> when no reason was recorded. It is a reason, not a credential - only
    /// <c>git worktree unlock</c> releases it.</summary>
    public string? LockReason { get; init; }

    /// <summary>Relative paths the initial drop placed into this repository's worktree - the
    /// agents worksheet's files traveling into live work. Recorded after a successful copy; the
    /// checkpoint filter (PRD inline 17) excludes them from checkpoints while PRD inline 19's
    /// ledger explainability still names them. The list lives only in the manifest, distinct
    /// from <see cref="LockReason"/>, which is a Git lock note.</summary>
    public IReadOnlyList<string> CarriedFiles { get; init; }

    /// <summary>The durable record of an in-progress explicit apply merge for this repository;
    /// the reconcile in <see cref="FolderSessionService"/>'s open pass
    /// reads it to finish, abort, or roll forward an interrupted apply. <c>null</c> when no apply
    /// is underway.</summary>
    public ManifestPendingMerge? PendingMerge { get; init; }

    /// <summary>Every integration this session has made into this repository's source branch,
    /// oldest first. JSON-serialized in the manifest:
    /// no new table (PRD inline 28).</summary>
    required public IReadOnlyList<ManifestIntegration> Integrations { get; init; }
}

/// <summary>The in-progress explicit apply merge, recorded in the manifest so the reconcile in
/// <see cref="FolderSessionService"/>'s open pass finds it (PRD inline 17, 28).</summary>
internal sealed record ManifestPendingMerge
{
    /// <summary>The apply id - the reconcile's decision key.</summary>
    public required Guid ApplyId { get; init; }

    /// <summary>The session tip's commit id captured at merge start - <c>MERGE_HEAD</c> must
    /// still match it for a resume.</summary>
    public required string SessionTip { get; init; }

    /// <summary>UTC instant the merge began.</summary>
    public required DateTime StartedAt { get; init; }
}

/// <summary>One entry of a repository's integration stack.</summary>
internal sealed record ManifestIntegration
{
    /// <summary>Round trip id joining the row to the merge's checkpoint commits; may repeat across
    /// repository stacks (one apply merges several repos with one id).</summary>
    public required Guid ApplyId { get; init; }

    /// <summary>The row's kind.</summary>
    required public ManifestIntegrationKind Kind { get; init; }

    /// <summary><c>ok</c>, <c>reverted</c>, <c>conflicted</c>, etc.</summary>
    required public string Outcome { get; init; }

    /// <summary>UTC instant the step resolved.</summary>
    required public DateTime At { get; init; }

    /// <summary>Session tip at integration time.</summary>
    required public string SessionTip { get; init; }

    /// <summary>Commit that landed on the source branch when present.</summary>
    public string? MergeCommit { get; init; }

    /// <summary>Source branch the integration targeted.</summary>
    public string? TargetBranch { get; init; }

    /// <summary>Pull request link, when the integration has one.</summary>
    public string? PullRequestUrl { get; init; }
}

/// <summary>The loose-ref baseline a checkpoint-deadlock recovery took before repacking (PRD
/// section 12 item 16).</summary>
internal sealed record ManifestLooseBaseline
{
    /// <summary>Bundle file name inside the session's folder.</summary>
    public required string File { get; init; }

    /// <summary>SHA-256 of the bundle, lowercase hex - the recorded pair restore verifies.</summary>
    public required string Sha256 { get; init; }

    /// <summary>Number of entries the baseline captured.</summary>
    public required long EntryCount { get; init; }

    /// <summary>Total payload bytes the baseline covers.</summary>
    public required long TotalBytes { get; init; }

    /// <summary>UTC instant the baseline was written.</summary>
    public required DateTime WrittenAt { get; init; }
}
