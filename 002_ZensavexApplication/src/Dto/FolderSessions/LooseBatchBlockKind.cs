/*
 * Reasons a loose batch is blocked, numbered explicitly zero to five.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum LooseBatchBlockKind
{
    SourceRootMissing = 0, SourceRootMoved = 1, SourceRootUnreadable = 2, SourceRootNotWritable = 3,
    ManifestUnreadable = 4, WorkspaceUnreadable = 5
}
