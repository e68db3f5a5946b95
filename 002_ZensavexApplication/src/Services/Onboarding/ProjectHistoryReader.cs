using Zensavex.Application.Dto.FolderSessions;

namespace Zensavex.Application.Services.Onboarding;

/// <summary>
/// Where the assistant tools keep their transcript logs, and how many files to read at most.
/// </summary>
public sealed record ProjectHistoryReadRequest(
    IReadOnlyList<string> ClaudeConfigDirectories,
    string CodexHome,
    int MaxFiles);

/// <summary>
/// One recorded working folder the assistant tools name in their own transcript logs. These say
/// where the tool ran; they say nothing about whether that folder had, or today has, source
/// control.
/// </summary>
public sealed record ProjectSighting(string Path, DateTimeOffset? At, ProjectHistoryKind Source);
