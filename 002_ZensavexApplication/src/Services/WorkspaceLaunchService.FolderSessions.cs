using Zensavex.Application.Dto;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

public partial class WorkspaceLaunchService
{
    /// <summary>
    /// The launch settings of the folder session whose workspace is at <paramref name="workspacePath"/>;
    /// null when there is none or it stores none. A folder session has no cloud session.
    /// </summary>
    private async Task<WorkspaceLaunchSpec?> GetFolderSessionAsync(string workspacePath, CancellationToken cancellationToken)
    {
        var session = await _db.FolderSessions
            .AsNoTracking()
            .Where(s => s.WorkspaceRoot == workspacePath)
            .Select(s => new { s.HarnessKind, s.HarnessCommand, s.ClaudeProfileId })
            .FirstOrDefaultAsync(cancellationToken);
        if (session is null ||
            (string.IsNullOrEmpty(session.HarnessKind) && string.IsNullOrEmpty(session.HarnessCommand) && session.ClaudeProfileId is null))
        {
            return null;
        }

        return new WorkspaceLaunchSpec(session.HarnessKind, session.HarnessCommand, null, session.ClaudeProfileId);
    }
}
