using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto.FolderSessions;

// the badge next to the Folder Agent: total, or loose + per-repository counts once the Review pass finishes.
public sealed record FolderSessionChangeCount(
    Guid SessionId,
    int Total,
    int? LooseCount,
    bool IsComplete,
    IReadOnlyList<FolderSessionReviewRepository> Repositories
)
{
    // changes in Loose Files that are not conflicted; null while the loose group is not healthy.
    public static int? LooseCountOf(FolderChangeGroup loose) =>
        loose.Health != FolderGroupHealth.Ready
            ? null
            : loose.Changes.Count(c => c.Conflict != FolderChangeConflict.Conflict);
}
