/*
 * Looks up how the workspace at a given path should be launched by reading the harness settings
 * stored on its worktree row. It returns them as a WorkspaceLaunchSpec, or null when nothing is
 * configured.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

/// <inheritdoc />
public partial class WorkspaceLaunchService : IWorkspaceLaunchService
{
    private readonly ZensavexDbContext _db;

    public WorkspaceLaunchService(ZensavexDbContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<WorkspaceLaunchSpec?> GetAsync(string worktreePath, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace paths return null without touching the database.
        if (string.IsNullOrWhiteSpace(worktreePath)) return null;

        // Only the four launch fields are projected, and tracking is skipped because the row is
        // only read.
        var worktree = await _db.Worktrees
            .AsNoTracking()
            .Where(w => w.Path == worktreePath)
            .Select(w => new { w.HarnessKind, w.HarnessCommand, w.CloudSessionId, w.ClaudeProfileId })
            .FirstOrDefaultAsync(cancellationToken);

        // No worktree at this path: look for a folder session workspace instead.
        if (worktree is null) return await GetFolderSessionAsync(worktreePath, cancellationToken);

        // An empty string counts the same as null here, so a worktree with all four fields unset
        // has no launch settings and yields null.
        if (string.IsNullOrEmpty(worktree.HarnessKind) &&
            string.IsNullOrEmpty(worktree.HarnessCommand) &&
            string.IsNullOrEmpty(worktree.CloudSessionId) &&
            worktree.ClaudeProfileId is null)
        {
            return null;
        }

        return new WorkspaceLaunchSpec(
            worktree.HarnessKind,
            worktree.HarnessCommand,
            worktree.CloudSessionId,
            worktree.ClaudeProfileId);
    }
}
