namespace Zensavex.Application.Dto.FolderSessions;

using Zensavex.Domain.Enums;

/// <summary>
/// Apply the Loose changes the user ticked, after the confirmation dialog. Each entry carries the status the
/// user confirmed and, when generated &quot;-1&quot;-suffixed copies of existing files cannot resolve (a file
/// that releases no duplicate resource), whether to overwrite instead. On-disk state since confirmation is re-checked.
/// </summary>
public sealed record LooseApplyRequest(Guid SessionId, IReadOnlyList<LooseApplyRequestItem> Items);

/// <summary>
/// One Loose selection, with the confirmed disk status.
/// </summary>
/// <param name="ForceOverwrite">Overwrite even when unavoidable generated &quot;-1&quot; copies of existing files
/// would otherwise be added (e.g. a file that releases no duplicate resource); re-checked per target.</param>
/// <param name="ConfirmedKind">Only meaningful for a staged entry: how the
/// selection is applied — <see cref="FolderChangeKind.StagedAsModified"/> overwrites the tracked resource in
/// place, <see cref="FolderChangeKind.StagedAsNew"/> suffixes it as new content. Null elsewhere.</param>
public sealed record LooseApplyRequestItem(
    LooseApplySelection Selection,
    FolderChangeConflict ConfirmedStatus,
    bool ForceOverwrite = false,
    FolderChangeKind? ConfirmedKind = null);
