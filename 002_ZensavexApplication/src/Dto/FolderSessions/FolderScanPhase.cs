/*
 * Folder scan phases with explicit values zero through two.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum FolderScanPhase
{
    Walking = 0, CheckingRepositories = 1, Finishing = 2
}
