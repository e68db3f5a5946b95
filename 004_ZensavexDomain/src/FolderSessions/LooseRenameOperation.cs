namespace Zensavex.Domain.FolderSessions;

/// <summary>
/// How a loose rename lands in the folder. The engine picks the candidate; the
/// map collapses it into whichever operation the platform can express.
/// </summary>
public enum LooseRenameOperation
{
    /// <summary>Delete the old name and write the new one.</summary>
    DeleteAndWrite = 0,

    /// <summary>Rename only letter case — the platform forbids the pair together.</summary>
    RenameCaseOnly = 1
}
