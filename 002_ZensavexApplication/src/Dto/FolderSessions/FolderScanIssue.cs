/*
 * One scan finding with its severity and message; related paths default to null when not given.
 */
namespace Zensavex.Application.Dto.FolderSessions;

public sealed record FolderScanIssue(
    FolderScanIssueKind Kind,
    FolderScanIssueSeverity Severity,
    string RelativePath,
    string Message,
    bool CanBeExcluded,
    IReadOnlyList<string>? RelatedPaths = null);
