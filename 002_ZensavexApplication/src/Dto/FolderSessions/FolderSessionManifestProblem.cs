/*
 * Folder session manifest problems, numbered explicitly from Missing at zero.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public enum FolderSessionManifestProblem
{
    Missing = 0, Unreadable = 1, NewerSchema = 2, Foreign = 3, OtherPlatform = 4, Tampered = 5
}
