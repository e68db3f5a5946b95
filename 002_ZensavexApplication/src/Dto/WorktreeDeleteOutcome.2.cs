/*
 * Worktree delete outcomes, from Removed to FolderRemains, numbered explicitly.
 */
namespace Zensavex.Application.Dto;

public enum WorktreeDeleteOutcome
{
    Removed = 0,
    ForceRemoved = 1,
    DeletedManually = 2,
    FolderRemains = 3
}
