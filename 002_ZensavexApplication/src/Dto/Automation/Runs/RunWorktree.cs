namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// A worktree the run has established, safety net first then active (spec 306 §5).
/// </summary>
public sealed record RunWorktree(
    string Repository,
    Guid? RepositoryId,
    string Path,
    Guid? WorktreeId,
    string Branch,
    string Mode,
    string? ExecId = null);
