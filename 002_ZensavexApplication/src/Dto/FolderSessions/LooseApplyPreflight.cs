using Zensavex.Domain.FolderSessions;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Dto.FolderSessions;

/// <summary>
/// Application-level representation of one apply-preflight item (§11.7,
/// §11.24).
/// </summary>
public sealed record LooseApplyPreflightItem(
    string RelativePath,
    string? OriginalRelativePath,
    Domain.Enums.FolderChangeKind? Kind,
    LooseRenameOperation? RenameOperation,
    LooseConflictVerdict Verdict,
    LooseObjectFingerprint? SourceNow,
    LooseObjectFingerprint? Session,
    string? UnsupportedReason);

/// <summary>
/// Application-level apply-preflight snapshot for a folder session (§11.7).
/// </summary>
public sealed record LooseApplyPreflight(
    Guid SessionId,
    IReadOnlyList<LooseApplyPreflightItem> Items,
    LooseBatchBlock BatchBlock);
