/*
 * Removes one worktree, found by id or branch name, by first asking the GUI over IPC and falling
 * back to the local worktree service when that call returns null. Both paths reduce to a
 * folder-removed flag and an optional detail string, and these drive a warning in text output and
 * a field in JSON output. The work runs inside CommandGuard.Guarded, which is passed 2 as its
 * second argument.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Cli.Output;
using Zensavex.Cli.Resolution;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Handles <c>zensavex worktree rm &lt;name&gt;</c>. Resolves the worktree by id or branch name.
///
/// Relays the removal to the GUI over IPC when it is running; otherwise removes it locally.
/// </summary>
internal static class WorktreeRmHandler
{
    public static async Task<int> RunAsync(
        IServiceScopeFactory scopeFactory,
        IGuiClient guiClient,
        string name,
        bool deleteBranch,
        bool json,
        bool verbose,
        CancellationToken ct)
    {
        using IServiceScope scope = scopeFactory.CreateScope();
        IEntityResolutionService resolver = scope.ServiceProvider.GetRequiredService<IEntityResolutionService>();
        IWorktreeService worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

        return await CommandGuard.Guarded(async () =>
        {
            // The worktree is resolved before either path runs, so its branch and path are still
            // available for the output line after removal.
            WorktreeListItem wt = await resolver.ResolveWorktreeByNameAsync(name, ct);

            IpcWorktreeRmResult? guiResult = await guiClient.InvokeAsync<IpcWorktreeRmResult>(
                "worktree.rm",
                new IpcWorktreeRmParams(wt.Id, deleteBranch),
                ct);

            bool folderRemoved;
            string? detail;
            if (guiResult is not null)
            {
                CliOutput.Trace(verbose, "GUI detected — relayed via IPC");
                folderRemoved = guiResult.FolderRemoved;
                detail = guiResult.Detail;
            }
            else
            {
                CliOutput.Trace(verbose, "GUI not running — executing locally");
                // The local path always passes forceBranchDelete as false.
                WorktreeDeleteResult local = await worktrees.DeleteWorktreeAsync(wt.Id, deleteBranch, forceBranchDelete: false, ct);
                folderRemoved = local.FolderRemoved;
                detail = local.Detail;
            }

            string line = $"removed  {wt.BranchName ?? "(detached)"}  {wt.Path}";
            // The warning is added only when the folder is still on disk, and the detail is shown
            // in parentheses when one was given.
            if (!folderRemoved)
            {
                line += "\nwarning: the folder could not be deleted and is still on disk"
                    + (detail is null ? "" : $" ({detail})");
            }

            // In JSON mode, ok is true whenever removal completed, and folder_removed carries
            // whether the folder itself was deleted.
            CliOutput.Write(json ? (object)new { ok = true, folder_removed = folderRemoved, worktree_id = wt.Id, path = wt.Path } : line, json);
            return 0;
        }, 2);
    }
}
