namespace Zensavex.Application.Dto;

/// <summary>How the worktree folder's deletion went.</summary>
public enum WorktreeDeleteOutcome
{
    /// <summary>Removed by git.</summary>
    Removed,

    /// <summary>Git refused because the tree was dirty; removed with --force.</summary>
    ForceRemoved,

    /// <summary>
    /// The folder is gone, but by neither of the git removals above.
    /// </summary>
    DeletedManually,

    /// <summary>Nothing removed; the folder stays where it is.</summary>
    FolderRemains,
}
