using Zensavex.Application.Dto.Automation;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Application.Services.Automation.Triggers;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// The app's one way to remove a workflow. The designer's title-bar remove button, a manage
/// window's delete control, and the <c>remove</c> command all come here. Only the app decides when a file
/// leaves the folder, and it always goes to the machine's recycle bin — never the system calls that
/// delete outright — so a workflow removed by mistake can be restored.
/// </summary>
/// <remarks>
/// Removal never touches the run-history rows.
/// </remarks>
public sealed class WorkflowRemovalService : IWorkflowRemovalService
{
    private readonly IRecycleBin _recycleBin;
    private readonly IWorkflowLibrary _library;
    private readonly IFolderFileSystem _fileSystem;
    private readonly ISettingsService _settings;
    private readonly TriggerBindingStore? _bindings;

    /// <param name="recycleBin">The machine's recycle bin — the platform's, not the storage folder the app keeps
    /// its own files in.</param>
    /// <param name="fileSystem">Reads whether <c>id</c> is a real file or a link, so a link is never trashed.</param>
    /// <param name="bindings">The trigger binding catalogue; prunes this workflow's bindings once the file is
    /// recoverable so a trigger cannot match the absent file. Optional for tests that don't exercise the
    /// reconciliation.</param>
    public WorkflowRemovalService(IRecycleBin recycleBin, IWorkflowLibrary library, IFolderFileSystem fileSystem, ISettingsService settings, TriggerBindingStore? bindings = null)
    {
        _recycleBin = recycleBin;
        _library = library;
        _fileSystem = fileSystem;
        _settings = settings;
        _bindings = bindings;
    }

    public async Task<WorkflowRemovalResult> RemoveAsync(string id)
    {
        // A name that is not a safe file path is refused before anything is read: its path would step out
        // of the folder, where the required extension no longer pins what gets removed.
        if (!WorkflowSlug.IsValidId(id))
        {
            return new WorkflowRemovalResult(
                WorkflowRemovalOutcome.Failed, null, Reason: "Zensavex does not remove a file with this name. Remove it in the folder.");
        }

        // The path is taken before the probe so the link check below reads the entry itself, not
        // what it points at.
        string path = _library.GetPath(id);
        WorkflowFileProbe? probe;
        FolderObjectType kind;

        // A file system that refuses the read throws rather than reporting a kind, and that is no reason
        // for the remove to throw an unhandled exception instead of reporting that nothing was removed.
        try
        {
            probe = _library.Probe(id);
            // Lstat reports the entry at the path rather than following it, which is what lets a
            // link be told apart from its target.
            kind = _fileSystem.Lstat(path).Kind;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return new WorkflowRemovalResult(
                WorkflowRemovalOutcome.Failed, null, Reason: "Zensavex could not read the workflow library. Nothing was deleted.");
        }

        // A symbolic link is only ever a pointer. Whatever it points at lives where it lives, so trashing the
        // link is refused and reported rather than done.
        if (kind is FolderObjectType.Symlink or FolderObjectType.Junction)
        {
            return new WorkflowRemovalResult(
                WorkflowRemovalOutcome.Link, null, Reason: "This workflow is a link, which Zensavex does not change. Remove it in the folder.");
        }

        // Nothing stands at the path — gone already or never made here. Either way there is nothing to move
        // to the bin, so only the reconciliation runs: drop the run settings and bindings the id still has.
        if (probe is null)
        {
            // Running the reconciliation here makes a repeated remove of the same id harmless: the
            // second call finds no file and only clears what is left.
            await ResetRunSettingsAsync(id);
            _bindings?.RemoveWorkflow(id);
            return new WorkflowRemovalResult(WorkflowRemovalOutcome.Missing, null, null);
        }

        // An ordinary file goes to the recycle bin, never a system call that would delete for good.
        TrashResult trashed = await _recycleBin.MoveToTrashAsync(path, CancellationToken.None);
        switch (trashed.Outcome)
        {
            case TrashOutcome.Trashed:
                // Once the file is recoverable, put the run settings it had into their defaults — the next
                // file that chooses this name must not inherit how this one ran.
                await ResetRunSettingsAsync(id);
                // And drop its bindings: a binding to an absent workflow must not fire in the meantime.
                _bindings?.RemoveWorkflow(id);
                // The path in the bin is returned so a caller can point at where the file can be
                // restored from.
                return new WorkflowRemovalResult(WorkflowRemovalOutcome.Trashed, trashed.TrashedPath, null);

            case TrashOutcome.NoTrashOnVolume:
                // Refused rather than deleted for good: a file on a drive without a trash cannot be moved to
                // a bin, and this remove would delete it with no way to recover it.
                return new WorkflowRemovalResult(
                    WorkflowRemovalOutcome.NoTrashOnVolume, null,
                    Reason: "This drive has no trash, so the file would have been deleted for good. Nothing was deleted.");

            default:
                // Any other outcome: nothing was removed.
                return new WorkflowRemovalResult(
                    WorkflowRemovalOutcome.Failed, null, Reason: "Zensavex couldn't move the workflow to the trash. Nothing was deleted.");
        }
    }

    /// <summary>
    /// Drops <paramref name="id"/> from the settings' map of per-workflow run settings, so the old file
    /// does not hand its run settings to whatever new file chooses the name. Best-effort: a failed write
    /// must not undo or misreport the removal.
    /// </summary>
    private async Task ResetRunSettingsAsync(string id)
    {
        // Cancellation is let through so a shutdown is not swallowed; any other failure leaves the
        // settings as they were and the result unchanged.
        try { await WorkflowLibraryService.ResetRunSettingsAsync(_settings, id); }
        catch (Exception error) when (error is not OperationCanceledException) { }
    }
}
