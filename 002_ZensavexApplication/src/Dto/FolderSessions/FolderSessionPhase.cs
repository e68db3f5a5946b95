/*
 * Folder session phases, from Verifying at zero to CleaningUp at five.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum FolderSessionPhase
{
    Verifying = 0, Copying = 1, RegisteringRepositories = 2, CreatingWorktrees = 3, Finishing = 4, CleaningUp = 5
}
