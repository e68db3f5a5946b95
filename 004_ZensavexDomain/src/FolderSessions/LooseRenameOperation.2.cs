namespace Zensavex.Domain.FolderSessions;

/// <summary>
/// DeleteAndWrite is zero, so the safe default is the full rewrite and not a case-only rename.
/// </summary>
public enum LooseRenameOperation
{
    /// <summary>Write the destination from the session, restore the source from the session, then remove the destination.</summary>
    DeleteAndWrite = 0,

    /// <summary>Same portable identity and differing only by case: one reversible case rename, never pretending case-only is safe.</summary>
    RenameCaseOnly = 1,
}
