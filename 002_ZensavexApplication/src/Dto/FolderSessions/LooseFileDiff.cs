using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Application-level representation of a preview file diff (§11.23).
/// </summary>
public sealed record LooseFileDiff(
    LooseFileDiffKind Kind,
    string? Patch,
    FolderObjectType OldType,
    FolderObjectType NewType,
    long? OldSize,
    long? NewSize,
    string? OldSha256,
    string? NewSha256,
    string? OldBlobId,
    string? NewBlobId,
    string? OldLinkTarget,
    string? NewLinkTarget,
    string? Message);
