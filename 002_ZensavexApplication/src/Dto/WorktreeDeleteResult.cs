namespace Zensavex.Application.Dto;

/// <summary>Outcome of an adopt / release / delete worktree operation.</summary>
public sealed record WorktreeDeleteResult(
    WorktreeDeleteOutcome Outcome,
    string? Detail = null)
{
    /// <summary>
    /// Every outcome except FolderRemains counts as removed, including any added later.
    /// </summary>
    public bool FolderRemoved => Outcome != WorktreeDeleteOutcome.FolderRemains;
}
