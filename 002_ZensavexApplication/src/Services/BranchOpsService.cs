using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// Application service that owns merge / rebase / cherry-pick / revert against
/// a registered worktree. It bundles the two preconditions every
/// op shares — no in-progress operation and a clean working tree — and
/// appends a parseable entry to the event log for each completed or
/// conflicted op, rethrowing the conflict exception to the caller.
/// </summary>
/// <remarks>
/// The init / neutral --abort / continue lifecycle and the conflicted-file
/// listing stay on <see cref="IInProgressOperationService"/>; this service
/// owns only the high-level ops that *start* from a clean state. Cleanliness
/// is delegated to <see cref="IGitWorkingCopy.IsWorkingTreeCleanAsync(string,CancellationToken)"/>,
/// whose semantics are unchanged.
/// </remarks>
public sealed class BranchOpsService : IBranchOpsService
{
    private const string Information = "Information";
    private const string Warning = "Warning";

    private readonly IGitContextResolver _context;
    private readonly IGitEngine _git;
    private readonly IEventLogService _eventLog;

    public BranchOpsService(
        IGitContextResolver context,
        IGitEngine git,
        IEventLogService eventLog)
    {
        _context = context;
        _git = git;
        _eventLog = eventLog;
    }

    /// <inheritdoc />
    public async Task MergeAsync(
        Guid worktreeId,
        string sourceRef,
        MergeMode mode,
        string message,
        CancellationToken cancellationToken = default)
    {
        var worktree = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        // The preconditions are checked before the merge starts, so a refused merge leaves no log
        // entry and changes nothing.
        await EnsureCleanAndIdleAsync(worktree.Path, cancellationToken).ConfigureAwait(false);

        try
        {
            await _git.MergeAsync(worktree.Path, sourceRef, new MergeOptions(mode, message), cancellationToken)
                .ConfigureAwait(false);
            _eventLog.Append(Entry($"[Merge] Completed merge of {sourceRef} into worktree {worktree.Path}"));
        }
        catch (GitMergeConflictException)
        {
            _eventLog.Append(Entry($"[Merge] Conflict merging {sourceRef} into worktree {worktree.Path}", Warning));
            throw;
        }
    }

    /// <inheritdoc />
    public async Task RebaseAsync(
        Guid worktreeId,
        string ontoRef,
        RebaseOptions options,
        CancellationToken cancellationToken = default)
    {
        var worktree = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        await EnsureCleanAndIdleAsync(worktree.Path, cancellationToken).ConfigureAwait(false);

        try
        {
            await _git.RebaseAsync(worktree.Path, ontoRef, options, cancellationToken).ConfigureAwait(false);
            _eventLog.Append(Entry($"[Rebase] Completed rebase onto {ontoRef} in worktree {worktree.Path}"));
        }
        catch (GitRebaseConflictException)
        {
            _eventLog.Append(Entry($"[Rebase] Conflict rebasing onto {ontoRef} in worktree {worktree.Path}", Warning));
            throw;
        }
    }

    /// <inheritdoc />
    public async Task CherryPickAsync(
        Guid worktreeId,
        IReadOnlyList<string> shas,
        bool noCommit,
        CancellationToken cancellationToken = default)
    {
        var worktree = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        await EnsureCleanAndIdleAsync(worktree.Path, cancellationToken).ConfigureAwait(false);

        try
        {
            await _git.CherryPickAsync(worktree.Path, shas, noCommit, cancellationToken).ConfigureAwait(false);
            // The count is the number of shas requested, not a count read back from git.
            _eventLog.Append(Entry($"[CherryPick] Applied {shas.Count} commit(s) in worktree {worktree.Path}"));
        }
        catch (GitCherryPickConflictException)
        {
            _eventLog.Append(Entry($"[CherryPick] Conflict in worktree {worktree.Path}", Warning));
            throw;
        }
    }

    /// <inheritdoc />
    public async Task RevertAsync(
        Guid worktreeId,
        IReadOnlyList<string> shas,
        bool noCommit,
        CancellationToken cancellationToken = default)
    {
        var worktree = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        await EnsureCleanAndIdleAsync(worktree.Path, cancellationToken).ConfigureAwait(false);

        try
        {
            await _git.RevertAsync(worktree.Path, shas, noCommit, cancellationToken).ConfigureAwait(false);
            _eventLog.Append(Entry($"[Revert] Reverted {shas.Count} commit(s) in worktree {worktree.Path}"));
        }
        catch (GitMergeConflictException)
        {
            // A conflicted revert surfaces as a conflicted merge in progress.
            _eventLog.Append(Entry($"[Revert] Conflict in worktree {worktree.Path}", Warning));
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<MergeState> GetMergeStateAsync(
        Guid worktreeId,
        CancellationToken cancellationToken = default)
    {
        var worktree = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken).ConfigureAwait(false);
        return await _git.GetMergeStateAsync(worktree.Path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every op starts from the same two preconditions as the original Merge
    /// route: no in-progress operation, and a clean working tree.
    /// </summary>
    private async Task EnsureCleanAndIdleAsync(string worktreePath, CancellationToken cancellationToken)
    {
        var state = await _git.GetMergeStateAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        // Any in-progress merge, rebase, cherry-pick or revert blocks a new op; the exception
        // carries the enum name of the operation found.
        if (state.Operation != InProgressOperation.None)
        {
            throw new GitOperationInProgressException(state.Operation.ToString());
        }

        // Cleanliness is checked only after the idle check, so a tree halfway through a conflicted
        // op reports in-progress rather than dirty.
        var clean = await _git.IsWorkingTreeCleanAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        if (!clean)
        {
            throw new GitWorkingTreeDirtyException();
        }
    }

    /// <summary>
    /// Entries are stamped with the time of logging, after the git call finishes, not when the
    /// operation started.
    /// </summary>
    private static EventLogEntry Entry(string message, string level = Information) =>
        new(DateTimeOffset.UtcNow, level, message, null, null);
}
