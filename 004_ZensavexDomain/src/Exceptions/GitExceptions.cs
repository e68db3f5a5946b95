namespace Zensavex.Domain.Exceptions;

/// <summary>
/// The request's ref to push has no upstream branch configured.
/// </summary>
public class GitNoUpstreamException : InvalidOperationException
{
    /// <summary>
    /// The branch name is placed into the suggested command as given, so a branch "feature/x"
    /// yields "git push --set-upstream origin feature/x".
    /// </summary>
    public GitNoUpstreamException(string branch)
        : base($"Branch '{branch}' has no upstream. Set one with: git push --set-upstream origin {branch}")
    {
    }
}

/// <summary>
/// The remote rejected the request on credentials (authentication or authorization).
/// </summary>
public class GitAuthException : InvalidOperationException
{
    /// <summary>
    /// The remote name and the detail text are only folded into the message; neither is kept as a
    /// property, so callers can't branch on them.
    /// </summary>
    public GitAuthException(string remote, string detail)
        : base($"Authentication failed for remote '{remote}': {detail}")
    {
    }
}

/// <summary>
/// Cloning a remote failed on credentials, carrying which remote and which acquisition failure, so the member can supply or fix exactly what is missing.
/// </summary>
public class GitCloneAuthException : GitAuthException
{
    public GitCloneAuthException(string remote, GitAuthFailure failure, string detail)
        : base(remote, detail)
    {
        Remote = remote;
        Failure = failure;
    }

    /// <summary>
    /// Remote is read-only and nothing shown assigns it, so it reads null unless set by a
    /// constructor.
    /// </summary>
    public string Remote { get; }

    /// <summary>
    /// Failure lets the caller choose between prompting for new credentials and fixing existing
    /// ones without parsing the message text.
    /// </summary>
    public GitAuthFailure Failure { get; }
}

/// <summary>
/// Access to a repository path was denied.
/// </summary>
public class GitAccessDeniedException : InvalidOperationException
{
    /// <summary>
    /// The message is taken as given and the path is kept apart, so callers can show the path
    /// without extracting it from text.
    /// </summary>
    public GitAccessDeniedException(string path, string message)
        : base(message)
    {
        Path = path;
    }

    public string Path { get; }
}

/// <summary>
/// The repository is bare and has no working checkout to run the command against.
/// </summary>
public class NoMainCheckoutException : InvalidOperationException
{
    /// <summary>
    /// The path is named canonicalPath because the message echoes it back verbatim to the member.
    /// </summary>
    public NoMainCheckoutException(string canonicalPath)
        : base($"'{canonicalPath}' is a bare repository with no working checkout, so this command has nothing to run against. Add a worktree on its default branch and try again.")
    {
    }
}

/// <summary>
/// A merge stopped on conflicts; the working tree holds conflict markers and the merge is in progress (not aborted), so the member can resolve it or abort.
/// </summary>
public class GitMergeConflictException : InvalidOperationException
{
    public GitMergeConflictException(IReadOnlyList<string> conflictedFiles)
        : base("The merge stopped on conflicts in " + conflictedFiles.Count + " file(s). Resolve them, or abort the merge.")
    {
        ConflictedFiles = conflictedFiles;
    }

    /// <summary>
    /// The list names the files holding conflict markers; since the merge is left in progress,
    /// these are the files to resolve before continuing or aborting.
    /// </summary>
    public IReadOnlyList<string> ConflictedFiles { get; }
}

/// <summary>
/// A rebase stopped on conflicts; the rebase is in progress, the working tree holds conflict markers, so the member can resolve it or abort.
/// </summary>
public class GitRebaseConflictException : InvalidOperationException
{
    public GitRebaseConflictException(IReadOnlyList<string> conflictedFiles)
        : base("The rebase stopped on conflicts in " + conflictedFiles.Count + " file(s). Resolve them, or abort the rebase.")
    {
        ConflictedFiles = conflictedFiles;
    }

    /// <summary>
    /// As with merges, the rebase is not aborted, so these files still hold markers when this is
    /// raised.
    /// </summary>
    public IReadOnlyList<string> ConflictedFiles { get; }
}

/// <summary>
/// A cherry-pick stopped on conflicts; the pick is in progress, the working tree holds conflict markers, so the member can resolve it or abort.
/// </summary>
public class GitCherryPickConflictException : InvalidOperationException
{
    public GitCherryPickConflictException(string sha, IReadOnlyList<string> conflictedFiles)
        : base("The cherry-pick of " + sha + " stopped on conflicts in " + conflictedFiles.Count + " file(s). Resolve them, or abort the cherry-pick.")
    {
        Sha = sha;
        ConflictedFiles = conflictedFiles;
    }

    /// <summary>
    /// Sha identifies the commit being picked, so a resume or abort can name which pick stopped.
    /// </summary>
    public string Sha { get; }

    public IReadOnlyList<string> ConflictedFiles { get; }
}

/// <summary>
/// Another git operation is already in progress in the repository, so this request is refused.
/// </summary>
public class GitOperationInProgressException : InvalidOperationException
{
    public GitOperationInProgressException(string operationName)
        : base("A " + operationName + " is in progress. Finish or abort it first.")
    {
        OperationName = operationName;
    }

    /// <summary>
    /// OperationName tells the member which operation must finish or be aborted before this request
    /// can run.
    /// </summary>
    public string OperationName { get; }
}

/// <summary>
/// The working tree has staged or unstaged changes, so the operation is refused rather than risk the member losing work.
/// </summary>
public class GitWorkingTreeDirtyException : InvalidOperationException
{
    /// <summary>
    /// Staged and unstaged changes both count, so this is raised even when every change is already
    /// staged.
    /// </summary>
    public GitWorkingTreeDirtyException()
        : base("Working tree is not clean. Commit or stash changes before this operation.")
    {
    }
}

/// <summary>
/// Git refused a checkout of <see cref="Branch"/> because local changes to <see cref="Paths"/> would be overwritten.
/// </summary>
public class GitLocalChangesWouldBeOverwrittenException : InvalidOperationException
{
    public GitLocalChangesWouldBeOverwrittenException(string branch, IReadOnlyList<string> paths)
        : base("Switching to " + branch + " would overwrite local changes to " + paths.Count + " file(s). Commit or stash them first.")
    {
        Branch = branch;
        Paths = paths;
    }

    /// <summary>
    /// The branch whose checkout was refused.
    /// </summary>
    public string Branch { get; }

    /// <summary>
    /// The paths whose local changes would be overwritten.
    /// </summary>
    public IReadOnlyList<string> Paths { get; }
}

/// <summary>
/// Git refused a checkout of <see cref="Branch"/> because that branch is already checked out in another worktree at <see cref="WorktreePath"/>.
/// </summary>
public class GitBranchCheckedOutElsewhereException : InvalidOperationException
{
    public GitBranchCheckedOutElsewhereException(string branch, string worktreePath)
        : base("Branch " + branch + " is already checked out in the worktree at " + worktreePath + ".")
    {
        Branch = branch;
        WorktreePath = worktreePath;
    }

    /// <summary>
    /// The branch whose checkout was refused.
    /// </summary>
    public string Branch { get; }

    /// <summary>
    /// The absolute path of the worktree that currently has the branch checked out.
    /// </summary>
    public string WorktreePath { get; }
}

/// <summary>
/// Raised when a migration is blocked; <see cref="Reason"/> says why.
/// </summary>
public class MigrationBlockedException : InvalidOperationException
{
    /// <summary>
    /// Reason carries the cause separately from the message, so callers can show it on its own.
    /// </summary>
    public string Reason { get; }
}

/// <summary>
/// Distinguishes how a credential for a linked account could not be had, so the caller can prompt to connect or reconnect differently depending on the cause.
/// </summary>
public sealed class LinkedCredentialUnavailableException : Exception
{
    /// <summary>
    /// The source is stored as SourceName, which is nullable even though the constructor parameter
    /// is not.
    /// </summary>
    public LinkedCredentialUnavailableException(LinkedCredentialFailure failure, string source, string message)
        : base(message)
    {
        // Failure drives whether the caller prompts to connect or to reconnect.
        Failure = failure;
        SourceName = source;
    }

    /// <summary>
    /// Failure is always set by the only constructor.
    /// </summary>
    public LinkedCredentialFailure Failure { get; }

    /// <summary>
    /// Gets the name of the credential source.
    /// </summary>
    public string? SourceName { get; }
}
