using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>Health of a single worktree within a repository.</summary>
public sealed record WorktreeHealthItem(
    Guid WorktreeId,
    string Path,
    bool IsPrimary,
    bool PathMissing,
    WorktreeHealth? Health);
