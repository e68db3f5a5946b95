namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Input of <see cref="Operations.FolderSessions.CreateFolderSessionOperation"/>.
/// </summary>
public sealed record CreateFolderSessionRequest(
    Guid FolderId,
    FolderScanResult Scan,
    string? DisplayName,
    bool ContinueFromCommittedHead,
    bool SizeConfirmed,
    string? HarnessKind,
    string? HarnessCommand,
    Guid? ClaudeProfileId,
    string? InitialPrompt,
    Guid? ReservedSessionId = null);
