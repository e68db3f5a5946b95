namespace Zensavex.Application.Services.FolderSessions;

/// <summary>Running totals during the snapshot walk, for the dialog's progress bar.</summary>
internal sealed record FolderSnapshotProgress(
    int FilesDone,
    int FilesTotal,
    long BytesDone,
    long BytesTotal);
