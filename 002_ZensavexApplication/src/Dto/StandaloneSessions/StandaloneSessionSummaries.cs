namespace Zensavex.Application.Dto.StandaloneSessions;

/// <summary>
/// A standalone session as listed. <see cref="ResumeSessionId"/> is the
/// resume handle, null when none is known; <see cref="FolderId"/> is the
/// folder the row is filed under, null when it sits at root.
/// </summary>
public sealed record StandaloneSessionItem(
    Guid Id,
    string SessionKey,
    string WorkspaceRoot,
    string DisplayName,
    string AgentTitle,
    string PromptTitle,
    string HarnessKind,
    Guid? ClaudeProfileId,
    DateTime CreatedAt,
    Guid? FolderId = null,
    string ResumeSessionId = null)
{
    /// <summary>
    /// Derived, not stored.
    /// </summary>
    public bool IsFolderLink => HarnessKind == "shelling";
}

/// <summary>
/// A one-level peek at a standalone session's workspace folder: what sits
/// inside and whether it holds a repository. The sample is a preview of the
/// immediate contents.
/// </summary>
public sealed record StandaloneSessionContents(
    int FileCount,
    int FolderCount,
    IReadOnlyList<string> Sample,
    bool Complete,
    bool HoldsRepository,
    bool FolderMissing,
    bool CheckFailed)
{
    /// <summary>
    /// True when the peek proved the linked folder exists, completely, and
    /// holds nothing at all: no files, no subfolders, no failed check.
    /// Any doubt - a missing folder, a failed check, an incomplete peek, or a
    /// single entry - means it is not proven empty.
    /// </summary>
    public bool IsProvenEmpty =>
        Complete && !CheckFailed && !FolderMissing && FileCount == 0 && FolderCount == 0;
}
