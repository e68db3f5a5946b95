/*
 * Drives conflict resolution for one worktree by turning a worktree id into its path and passing
 * that path to the Git conflict backend. Reads return the merge state, the conflicted files, the
 * text of one stage or the working copy, and writing a resolution also stages the file. Continue
 * and abort read the merge state again so that the Git command matching the operation in progress
 * is chosen, and they record the outcome in the event log.
 */
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

public sealed class ConflictService : IConflictService
{
    private readonly IGitContextResolver _context;
    private readonly IGitConflicts _git;
    private readonly IEventLogService _eventLog;

    public ConflictService(IGitContextResolver context, IGitConflicts git, IEventLogService eventLog)
    {
        _context = context;
        _git = git;
        _eventLog = eventLog;
    }

    /// <summary>
    /// Merge state and the conflicted file list come from two separate calls, so the snapshot pairs
    /// two reads of the repository rather than one atomic view.
    /// </summary>
    public async Task<ConflictSnapshot> LoadAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        var state = await _git.GetMergeStateAsync(wt.Path, cancellationToken);
        var files = await _git.GetConflictedFilesAsync(wt.Path, cancellationToken);

        return new ConflictSnapshot(state, files);
    }

    public async Task<string> GetStageAsync(Guid worktreeId, string relativePath, ConflictStage stage, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        return await _git.GetConflictStageAsync(wt.Path, relativePath, stage, cancellationToken);
    }

    public async Task<string> ReadWorkingFileAsync(Guid worktreeId, string relativePath, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        return await _git.ReadConflictWorkingFileAsync(wt.Path, relativePath, cancellationToken);
    }

    public async Task WriteResolvedAsync(Guid worktreeId, string relativePath, string content, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        // The file must be written before it is marked, so that what gets staged is the new
        // content.
        await _git.WriteResolvedConflictAsync(wt.Path, relativePath, content, cancellationToken);
        // The interface's contract: the written file is staged, which marks it resolved.
        await _git.MarkResolvedAsync(wt.Path, [relativePath], cancellationToken);
    }

    /// <summary>
    /// The operation is looked up here rather than passed in, so a caller needs only the worktree
    /// id. Rebase and InteractiveRebase share one continue command, and each branch logs only after
    /// its Git call returns, so a failed continue leaves no log entry.
    /// </summary>
    public async Task ContinueAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        var state = await _git.GetMergeStateAsync(wt.Path, cancellationToken);

        switch (state.Operation)
        {
            case InProgressOperation.Merge:
                await _git.ContinueMergeAsync(wt.Path, cancellationToken);
                _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Information", $"[Conflict] Merge continued in {wt.Path}", null));
                break;

            case InProgressOperation.Rebase:
            case InProgressOperation.InteractiveRebase:
                await _git.RebaseContinueAsync(wt.Path, cancellationToken);
                _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Information", $"[Conflict] Rebase continued in {wt.Path}", null));
                break;

            case InProgressOperation.CherryPick:
                await _git.CherryPickContinueAsync(wt.Path, cancellationToken);
                _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Information", $"[Conflict] Cherry-pick continued in {wt.Path}", null));
                break;

            case InProgressOperation.Revert:
                await _git.RevertContinueAsync(wt.Path, cancellationToken);
                _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Information", $"[Conflict] Revert continued in {wt.Path}", null));
                break;

            // Reached when the state reports no supported operation, including when nothing is in
            // progress; no Git command runs and nothing is logged.
            default:
                throw new InvalidOperationException("No operation in progress to continue.");
        }
    }

    /// <summary>
    /// Mirrors ContinueAsync, but logs once after the switch using the operation's enum name, e.g.
    /// "Aborted Merge in &lt;path&gt;". The default case throws before that point, so an idle
    /// worktree is never logged as aborted.
    /// </summary>
    public async Task AbortAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var wt = await _context.ResolveWorktreeAsync(worktreeId, cancellationToken);
        var state = await _git.GetMergeStateAsync(wt.Path, cancellationToken);

        switch (state.Operation)
        {
            case InProgressOperation.Merge:
                await _git.AbortMergeAsync(wt.Path, cancellationToken);
                break;

            case InProgressOperation.Rebase:
            case InProgressOperation.InteractiveRebase:
                await _git.RebaseAbortAsync(wt.Path, cancellationToken);
                break;

            case InProgressOperation.CherryPick:
                await _git.CherryPickAbortAsync(wt.Path, cancellationToken);
                break;

            case InProgressOperation.Revert:
                await _git.RevertAbortAsync(wt.Path, cancellationToken);
                break;

            default:
                throw new InvalidOperationException("No operation in progress to abort.");
        }

        _eventLog.Append(new EventLogEntry(DateTimeOffset.UtcNow, "Information", $"[Conflict] Aborted {state.Operation} in {wt.Path}", null));
    }
}
