namespace Zensavex.Domain.Exceptions;

/// <summary>
/// Thrown when the git spawn fails because the path is not accessible —
/// e.g. a protected macOS folder (Desktop, Documents, Downloads) where the
/// process has TCC denied, or the path does not exist at all. The UI layer
/// can catch this separately to ask the user for folder access instead of
/// treating it as a hard error.
/// </summary>
public class GitAccessDeniedException : InvalidOperationException
{
    /// <summary>
    /// The message is passed through unchanged; the path is kept separately so the UI can name the
    /// exact folder to request access for.
    /// </summary>
    public GitAccessDeniedException(string path, string message)
        : base(message)
    {
        Path = path;
    }

    /// <summary>Canonical path that could not be accessed.</summary>
    public string Path { get; }
}

/// <summary>
/// Thrown when a repository row is bare and has no recorded main worktree to act as the
/// operating checkout. Raised at the seam where the command processor retargets a request to
/// the repo's main worktree (<c>IRepositoryPathResolver.ResolveMainWorktreePath</c>), so a
/// tool call or navigation against a bare-with-no-checkout repo fails explicitly instead of
/// running against the bare directory — where git isn't allowed to run. The recovery is to add
/// a worktree on the repository's default branch.
/// </summary>
public class NoMainCheckoutException : InvalidOperationException
{
    /// <summary>
    /// The message is built here from the path alone, so every throw site reports the same recovery
    /// advice.
    /// </summary>
    public NoMainCheckoutException(string canonicalPath)
        : base(
            $"'{canonicalPath}' is a bare repository with no working checkout, so this command " +
            $"has nothing to run against. Add a worktree on its default branch and try again."
        )
    {
    }
}

/// <summary>
/// Thrown when a merge stops because it can't resolve changes automatically —
/// i.e. the working tree has conflict markers waiting to be fixed. The
/// post-op orchestrator leaves the `.git/MERGE_HEAD` in place and surfaces
/// the condition to the user so they can finish manually or abort.
/// </summary>
public class GitMergeConflictException : InvalidOperationException
{
    /// <summary>Paths reported as conflicted by `git status --porcelain`.</summary>
    public IReadOnlyList<string> ConflictedFiles { get; }
}

/// <summary>
/// Thrown when a rebase stops on a conflict. `.git/rebase-merge/` (or
/// `rebase-apply/`) remains on disk; the UI offers abort / continue.
/// </summary>
public class GitRebaseConflictException : InvalidOperationException
{
    /// <summary>
    /// Lists the files git left conflicted so the UI can show them next to the abort / continue
    /// choice.
    /// </summary>
    public IReadOnlyList<string> ConflictedFiles { get; }
}

/// <summary>
/// Thrown when a cherry-pick stops on a conflict. `.git/CHERRY_PICK_HEAD`
/// remains on disk.
/// </summary>
public class GitCherryPickConflictException : InvalidOperationException
{
    /// <summary>
    /// The commit being picked when the stop happened, so a retry or abort can name it.
    /// </summary>
    public string Sha { get; }
    public IReadOnlyList<string> ConflictedFiles { get; }
}

/// <summary>
/// Thrown when a write operation is rejected because a multi-step git
/// operation is already in progress (merge / rebase / cherry-pick). The UI
/// should surface an actionable error, not a generic spawn failure.
/// </summary>
public class GitOperationInProgressException : InvalidOperationException
{
    /// <summary>
    /// Names which of merge, rebase or cherry-pick holds the repository, so the error can say what
    /// to finish first.
    /// </summary>
    public string OperationName { get; }
}

/// <summary>
/// Thrown when a working-tree write (pull, rebase, cherry-pick) is rejected
/// because tracked files have uncommitted changes. Messages parsed from
/// `error: cannot pull with rebase: you have unstaged changes.`.
/// </summary>
public class GitWorkingTreeDirtyException : InvalidOperationException
{
    /// <summary>
    /// A fixed message; callers catch this type rather than reading git's text, so nothing from the
    /// raw error is carried.
    /// </summary>
    public GitWorkingTreeDirtyException()
        : base("Working tree is not clean. Commit or stash changes before this operation.")
    {
    }
}

/// <summary>
/// Thrown when a pull / fast-forward a local branch is rejected because the
/// local-changes paths the update would overwrite are locally modified
/// (<c>error: Your local changes to the following files would be
/// overwritten by merge: …</c>). Unlike <see cref="GitWorkingTreeDirtyException"/>
/// (a fully dirty tree), this names only the specific conflicting paths, so the
/// UI can list them or offer to stash.
/// </summary>
public class GitLocalChangesWouldBeOverwrittenException : InvalidOperationException
{
    /// <summary>The branch whose update was rejected.</summary>
    public string Branch { get; }

    /// <summary>Repo-relative paths git says would be overwritten.</summary>
    public IReadOnlyList<string> Paths { get; }
}

/// <summary>
/// Thrown when refusing a mutation that would repoint a branch another worktree has checked out
/// — reset / fast-forward / rebase on the org-prefixed branch that names a synced PR contribution
/// while its date view holds it (or the bare branch named in git's
/// <c>used by worktree at '&lt;path&gt;'</c> rejection).
/// </summary>
public class GitBranchCheckedOutElsewhereException : InvalidOperationException
{
    /// <summary>Branch refused — either a date-view contribution name or the underlying bare branch.</summary>
    public string Branch { get; }

    /// <summary>Owning worktree path git names, or the mapped user-visible worktree when known.</summary>
    public string WorktreePath { get; }
}

/// <summary>
/// Thrown when a mutating git verb was invoked while the repository is locked against git
/// traffic — typically during a migration window. The caller should surface "Migration in
/// progress" instead of the raw exception. The <see cref="Reason"/> carries the same string
/// the user-facing banner shows.
/// </summary>
public class MigrationBlockedException : InvalidOperationException
{
    /// <summary>
    /// Nullable: when null the banner has no specific reason text to show.
    /// </summary>
    public string? Reason { get; }
}

/// <summary>
/// Thrown by write operations against a remote provider (creating a review,
/// posting a comment, or one of the six review actions) when the provider
/// rejected the request or the response could not be parsed. Distinct from
/// <see cref="ProviderReadException"/> because the success-code mapping is
/// per-verb (e.g. GitHub returns 201 on submit but 200 on merge) and the
/// UI surfaces these inline next to the action.
/// </summary>
public class ProviderWriteException : InvalidOperationException
{
    /// <summary>
    /// Carries no status code, unlike ProviderReadException, since the meaning of a code differs
    /// per verb.
    /// </summary>
    public ProviderWriteException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Thrown by a provider client's <c>FetchChangedPrAsync</c> (and other
/// async-fetch entry points) when the underlying HTTP request returns a
/// non-success status that isn't one of the modeled "not found" / "filtered"
/// outcomes. Carries the HTTP status so the UI can render a proper error
/// badge instead of the generic "loading…" placeholder that silence the
/// failures used to leave behind.
/// </summary>
public class ProviderReadException : Exception
{
    /// <summary>
    /// The status code is optional; it stays null when the failure happened before any HTTP
    /// response was read.
    /// </summary>
    public ProviderReadException(string message, int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        // Stored as given; IsNotFound depends on it being the raw HTTP status.
        StatusCode = statusCode;
    }

    public int? StatusCode { get; }
    /// <summary>
    /// Only an exact 404 counts; a null status code, meaning no response, is never treated as not
    /// found.
    /// </summary>
    public bool IsNotFound => StatusCode == 404;
}

/// <summary>
/// Thrown by a provider client's HTTP surface when the provider has throttled
/// the request (HTTP 429, or an equivalent quota response such as Jira's
/// cost-budget 400). <see cref="RetryAfter"/> carries the provider's
/// advertised cooldown — from <c>Retry-After</c> or the reset header — when
/// one was present; <c>null</c> means no cooldown was advertised.
/// </summary>
/// <remarks>
/// <para>The synchroniser uses this to distinguish <i>rate-limited this cycle</i>
/// from a genuine fetch failure, so a rate-limited repository is skipped
/// without advancing its backoff and the cooldown hint is honoured.</para>
/// <para>Triage callers (URL recognition, single-issue detection) let this
/// propagate rather than probing on unknown repo hints — see the recognition
/// services' file-level docs.</para>
/// </remarks>
public class ProviderRateLimitedException : InvalidOperationException
{
    /// <summary>
    /// A null retryAfter means the provider advertised no cooldown, not that retrying at once is
    /// allowed.
    /// </summary>
    public ProviderRateLimitedException(string message, TimeSpan? retryAfter = null, Exception? inner = null)
        : base(message, inner)
    {
        // Kept as the provider stated it; the synchroniser relies on this hint rather than its own
        // backoff.
        RetryAfter = retryAfter;
    }

    /// <summary>The provider's advertised cooldown, or <c>null</c> when none
    /// was present on the response.</summary>
    public TimeSpan? RetryAfter { get; }
}
