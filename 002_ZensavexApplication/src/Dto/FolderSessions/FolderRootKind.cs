/*
 * Folder root kinds with explicit values, plain folder through blocked.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum FolderRootKind
{
    PlainFolder = 0, RepositoryRoot = 1, LinkedWorktreeRoot = 2, InsideRepository = 3, AlreadyAdded = 4, Blocked = 5
}
