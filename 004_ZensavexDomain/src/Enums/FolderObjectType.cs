namespace Zensavex.Domain.Enums;

/// <summary>
/// What sits at a folder entry. Loose because only rows carry an entry: a
/// directory that stayed in place is never recorded, and a record with no
/// modes has nothing to say about the object.
/// </summary>
public enum FolderObjectType
{
    /// <summary>Nothing there, or not inspected.</summary>
    None = 0,

    /// <summary>A regular file that is not executable.</summary>
    File = 1,

    /// <summary>A regular file with any execute bit set.</summary>
    ExecutableFile = 2,

    /// <summary>A link that survived the walk's containment check.</summary>
    Symlink = 3,

    /// <summary>
    /// Directory has no summary. A directory that stayed in place is never recorded, per the
    /// summary above.
    /// </summary>
    Directory = 4,

    /// <summary>A gitlink — copied as recorded, never recursed into.</summary>
    Submodule = 5,

    /// <summary>A directory link whose escape holder could not be opened.</summary>
    Junction = 6,

    /// <summary>Anything else — FIFOs, sockets, devices.</summary>
    Other = 7
}
