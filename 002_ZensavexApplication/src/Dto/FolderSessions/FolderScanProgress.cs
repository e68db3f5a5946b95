/*
 * A snapshot of running scan counters for the current phase and path.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public sealed record FolderScanProgress(
    FolderScanPhase Phase,
    int DirectoriesVisited,
    int FilesSeen,
    long BytesSeen,
    int RepositoriesFound,
    string CurrentRelativePath);
