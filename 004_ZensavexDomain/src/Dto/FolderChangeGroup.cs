using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>
/// A folder-like tree, its health, and its changes.
///
/// For a Send tree the change groups are its repositories. For a Receive
/// tree they are its top-level folders, which are the folders Zensavex syncs.
///
/// <see cref="DisplayPath"/> is display-only. Selection, apply and response
/// matching all go through the owner's path identity instead.
/// </summary>
public sealed record FolderChangeGroup(
    FolderChangeOwner Owner,
    FolderTransferMode Transfer,
    string DisplayPath,
    FolderGroupHealth Health,
    string? BlockedReason,
    IReadOnlyList<FolderChange> Changes,
    Sha? Baseline,
    int CommitCount,
    int UncommittedCount,
    bool RenameDetectionLimited,
    FolderChangeApplyState GroupApply);
