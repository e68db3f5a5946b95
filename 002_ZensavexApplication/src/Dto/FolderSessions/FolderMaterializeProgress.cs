namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Progress the materializer reports while copying.
/// </summary>
public sealed record FolderMaterializeProgress(
    long FilesDone,
    long FilesExpected,
    long BytesDone,
    long BytesExpected,
    string CurrentRelativePath);
