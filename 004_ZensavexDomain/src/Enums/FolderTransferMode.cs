namespace Zensavex.Domain.Enums;

/// <summary>
/// GitIntegrate is zero, so it is the default mode.
/// </summary>
public enum FolderTransferMode
{
    /// <summary>
    /// The repository's campaign mode: the pending net changes are copied into
    /// the folder, with deletions, types, and modes.
    /// </summary>
    GitIntegrate = 0,

    /// <summary>No repository involved — copied through the file boundary.</summary>
    FilesystemOverwrite = 1
}
