namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Inputs to the materializer.
/// </summary>
public sealed record FolderMaterializeRequest(
    string SourceRoot,
    string WorkspaceRoot,
    IReadOnlyList<string> RepositoryRelativePaths,
    IReadOnlyList<string> Exclusions,
    bool SourceCaseSensitive,
    bool SessionCaseSensitive,
    FolderSizeEstimate Expected);
