/*
 * Input for a scan: a root path, paths to exclude, and the repository mode flag.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public sealed record FolderScanRequest(
    string RootPath,
    IReadOnlyList<string> Exclusions,
    bool UseFolderModeInsideRepository);
