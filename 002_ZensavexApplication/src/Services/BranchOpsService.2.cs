/*
 * Runs merge, rebase, cherry-pick and revert on one worktree, guarded and logged. Each of these
 * resolves the worktree, then calls EnsureCleanAndIdleAsync, which throws if another git operation
 * is in progress or the tree is not clean. Only then does it call the git engine. On success it
 * appends an Information entry to the event log. If the engine throws the conflict exception
 * caught for that operation, it appends a Warning and rethrows. Any other exception passes up with
 * no log entry. GetMergeStateAsync only reads state and skips the guard.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// Implementation of <see cref="IBranchOpsService"/>. Enforces the app-level safety checks (clean + idle working tree) before each
/// destructive operation.
/// </summary>
public sealed class BranchOpsService : IBranchOpsService
{
    private readonly IGitContextResolver _context;
    private readonly IGitEngine _git;
    /// <summary>
    /// Gets one entry per completed or conflicted operation; each entry names the worktree path,
    /// not its id.
    /// </summary>
    private readonly IEventLogService _eventLog;

    /// <summary>Initialises the service.</summary>
    public BranchOpsService(IGitContextResolver context, IGitEngine git, IEventLogService eventLog)
    {
        _context = context;
        _git = git;
        _eventLog = eventLog;
    }

    /// <inheritdoc/>
    public async Task MergeAsync(Guid worktreeId, string sourceRef, MergeMode mode, string? message, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        // The guard runs outside the try, so a refused operation writes nothing to the log and
        // never reaches the engine.
        await EnsureCleanAndIdleAsync(wt.Path, cancellationToken);
        try
        {
            await _git.MergeAsync(wt.Path, sourceRef, new MergeOptions(mode, message), cancellationToken);
            // This is logged only after the engine call returns; if the call throws, no
            // Information entry is written.
            _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Information", $"[Merge] Completed merge of {sourceRef} into worktree {wt.Path}", null, null));
        }
        catch (GitMergeConflictException)
        {
            _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Warning", $"[Merge] Conflict merging {sourceRef} into worktree {wt.Path}", null, null));
            // A bare throw keeps the original exception and stack trace for the caller after the
            // Warning is logged.
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task RebaseAsync(Guid worktreeId, string ontoRef, RebaseOptions options, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        await EnsureCleanAndIdleAsync(wt.Path, cancellationToken);
        try
        {
            await _git.RebaseAsync(wt.Path, ontoRef, options, cancellationToken);
            _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Information", $"[Rebase] Completed rebase onto {ontoRef} in worktree {wt.Path}", null, null));
        }
        catch (GitRebaseConflictException)
        {
            _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Warning", $"[Rebase] Conflict rebasing onto {ontoRef} in worktree {wt.Path}", null, null));
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task CherryPickAsync(Guid worktreeId, IReadOnlyList<string> shas, bool noCommit, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        await EnsureCleanAndIdleAsync(wt.Path, cancellationToken);
        try
        {
            await _git.CherryPickAsync(wt.Path, shas, noCommit, cancellationToken);
            // The count comes from the input list, not from the engine: passing three shas logs
            // "Applied 3 commit(s)".
            _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Information", $"[CherryPick] Applied {shas.Count} commit(s) in worktree {wt.Path}", null, null));
        }
        catch (GitCherryPickConflictException)
        {
            _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Warning", $"[CherryPick] Conflict in worktree {wt.Path}", null, null));
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task RevertAsync(Guid worktreeId, IReadOnlyList<string> shas, bool noCommit, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        await EnsureCleanAndIdleAsync(wt.Path, cancellationToken);
        try
        {
            await _git.RevertAsync(wt.Path, shas, noCommit, cancellationToken);
            _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Information", $"[Revert] Reverted {shas.Count} commit(s) in worktree {wt.Path}", null, null));
        }
        catch (GitMergeConflictException)
        {
            _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Warning", $"[Revert] Conflict in worktree {wt.Path}", null, null));
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task<MergeState> GetMergeStateAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        // There is no guard here, so the state can be read while an operation is in progress.
        return await _git.GetMergeStateAsync(wt.Path, cancellationToken);
    }

    /// <summary>
    /// The in-progress check runs before the clean check, so a blocked tree reports the running
    /// operation instead of a dirty-tree error. Both checks are reads; the method changes nothing.
    /// </summary>
    private async Task EnsureCleanAndIdleAsync(string worktreePath, CancellationToken cancellationToken)
    {
        var state = await _git.GetMergeStateAsync(worktreePath, cancellationToken);
        if (state.Operation != InProgressOperation.None)
        {
            // The operation's enum name is passed to the exception, which tells the caller which
            // operation blocks the request.
            throw new GitOperationInProgressException(state.Operation.ToString());
        }
        if (!await _git.IsWorkingTreeCleanAsync(worktreePath, cancellationToken))
        {
            throw new GitWorkingTreeDirtyException();
        }
    }
}
