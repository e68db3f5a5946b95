using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// Moves a workflow to Zensavex's trash : the one way a workflow in the shared library is removed
/// here. Deleting a file outright is the person's own act, in the folder, never one a person
/// does by accident in an app, where a single click would otherwise do it.
/// </summary>
public sealed class WorkflowRemovalService : IWorkflowRemovalService
{
    private readonly IRecycleBin _recycleBin;
    private readonly IWorkflowLibrary _library;
    private readonly Zensavex.Domain.Interfaces.IFolderFileSystem _fileSystem;
    private readonly ISettingsService _settings;

    /// <summary>Creates the service for the library used to remove a workflow.</summary>
    public WorkflowRemovalService(
        IRecycleBin recycleBin,
        IWorkflowLibrary library,
        Zensavex.Domain.Interfaces.IFolderFileSystem fileSystem,
        ISettingsService settings)
    {
        _recycleBin = recycleBin;
        _library = library;
        _fileSystem = fileSystem;
        _settings = settings;
    }

    /// <inheritdoc />
    public async Task<WorkflowRemovalResult> RemoveAsync(string id)
    {
        // An id that fails the pattern or names a reserved file is refused before any path is
        // built, so GetPath never sees one.
        if (!WorkflowSlug.IsValidId(id))
        {
            return new WorkflowRemovalResult(
                WorkflowRemovalOutcome.Failed,
                null,
                "Zensavex does not remove a file with this name. Remove it in the folder.");
        }

        string path = _library.GetPath(id);
        WorkflowFileProbe? probe;
        Zensavex.Domain.Enums.FolderObjectType kind;
        try
        {
            // Both reads share one catch, so a failure of either reports that nothing was deleted
            // before anything was touched.
            probe = _library.Probe(id);
            kind = _fileSystem.Lstat(path).Kind;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return new WorkflowRemovalResult(
                WorkflowRemovalOutcome.Failed,
                null,
                "Zensavex could not read the workflow library. Nothing was deleted.");
        }

        // The link check comes before the missing check, so a link is refused whatever its target,
        // and the trash is never asked to move one.
        if (kind is Zensavex.Domain.Enums.FolderObjectType.Symlink
            or Zensavex.Domain.Enums.FolderObjectType.WindowsLink)
        {
            return new WorkflowRemovalResult(
                WorkflowRemovalOutcome.Link,
                null,
                "This workflow is a link, which Zensavex does not change. Remove it in the folder.");
        }

        // A file already gone still has its run settings reset, so a second removal clears a
        // leftover settings entry and reports Missing rather than failing.
        if (probe is null)
        {
            await ResetRunSettingsAsync(id);
            return new WorkflowRemovalResult(WorkflowRemovalOutcome.Missing, null, null);
        }

        // No cancellation token is passed, so once the move starts it is never abandoned halfway.
        TrashResult trashed = await _recycleBin.MoveToTrashAsync(
            path,
            CancellationToken.None);
        switch (trashed.Outcome)
        {
            case TrashOutcome.Trashed:
                // Settings are reset only after the file is confirmed in the trash; on any other
                // outcome the entry stays with the file that still exists.
                await ResetRunSettingsAsync(id);
                return new WorkflowRemovalResult(
                    WorkflowRemovalOutcome.Trashed,
                    trashed.TrashedPath,
                    null);

            // A volume without trash is reported apart from a plain failure, since the only way on
            // would be a permanent delete, which this service never does.
            case TrashOutcome.NoTrashOnVolume:
                return new WorkflowRemovalResult(
                    WorkflowRemovalOutcome.NoTrashOnVolume,
                    null,
                    "This drive has no trash, so the file would have been deleted for good. "
                    + "Nothing was deleted.");

            default:
                return new WorkflowRemovalResult(
                    WorkflowRemovalOutcome.Failed,
                    null,
                    "Zensavex couldn't move the workflow to the trash. Nothing was deleted.");
        }
    }

    /// <summary>
    /// Sends a removed workflow's Run settings back to their defaults : the settings file
    /// keeps one entry for it, and leaving that entry only grows the file with a row that
    /// belongs to nothing. Best-effort, since the removal itself already happened and must
    /// not be reported as failed on account of it.
    /// </summary>
    private async Task ResetRunSettingsAsync(string id)
    {
        try
        {
            // Cancellation still propagates; every other exception is swallowed so the result
            // reports only the removal.
            await WorkflowLibraryService.ResetRunSettingsAsync(_settings, id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }
}
