namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Reasons a folder is refused; values are explicit, so renumbering changes stored meanings.
/// </summary>
public enum FolderRejection
{
    Missing = 0, NotADirectory = 1, Unreadable = 2, FileSystemRoot = 3, ContainsZensavexData = 4,
    InsideZensavexData = 5, GitEntryUnrecognized = 6, InsideGitDir = 7, Ambiguous = 8,
    // Read by the GUI's add-folder flow: the folder changed between the user's consent and the add; the add's facts came back incomplete.
    AddConsentMismatch = 9, MissingFilesystemFacts = 10
}
