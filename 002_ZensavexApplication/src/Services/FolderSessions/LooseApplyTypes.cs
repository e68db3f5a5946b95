namespace Zensavex.Application.Services.FolderSessions;

using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;

/// <summary>
///     The identity a commit judgement rests on (§15.11.11, §15.11.12), handling
///     manifest/wire nullability so identity assertions do not repeat it.
/// </summary>
internal sealed record LooseApplyIdentity(
    ulong Device,
    ulong Inode,
    long Size,
    DateTime LastWriteUtc)
{
    /// <summary>
    /// Carries the wire identity's four fields over directly, with no normalisation.
    /// </summary>
    public static LooseApplyIdentity Of(AnchoredIdentity identity)
        => new(identity.Device, identity.Inode, identity.Size, identity.LastWriteUtc);

    public static LooseApplyIdentity Of(FolderEntryStat entry)
        => Of(AnchoredIdentity.Of(entry));

    public AnchoredIdentity ToIdentity() => new(Device, Inode, Size, LastWriteUtc);
}

/// <summary>
///     One computed section-17.3 change, with its original index so operation
///     ids keep the manifest's order even after grouping moves.
/// </summary>
internal sealed record LooseApplyPlanItem
{
    /// <summary>
    /// Zero-based position in the manifest, kept so operation ids still follow manifest order after
    /// moves are grouped.
    /// </summary>
    public required int Index { get; init; }
    public required string RelativePath { get; init; }
    public string? OriginalPath { get; init; }
    public required FolderChangeKind Kind { get; init; }
    public required FolderChangeConflict Status { get; init; }
    public required bool Forced { get; init; }

    public string? SessionBlobId { get; init; }
    public required ManifestFingerprint Session { get; init; }
}

/// <summary>
///     One apply operation: the unit of progress journalling (§15.11.14) and of
///     failure accounting. A logical section-17.3 change may expand into several
///     operations when it splits across a phase boundary.
/// </summary>
internal sealed record LooseApplyOp
{
    /// <summary>
    /// Progress journalling and failure accounting are keyed on this id.
    /// </summary>
    public required int OpId { get; init; }
    public required LooseApplyOpPhase Phase { get; init; }
    public required LooseApplyOpKind Kind { get; init; }

    public required string RelativePath { get; init; }
    public string? FromRelativePath { get; init; }

    /// <summary>The source change's index (<see cref="LooseApplyPlanItem.Index"/>);
    /// operations implied by a line (children of a deletion or rename) carry none.</summary>
    public int? Item { get; init; }

    /// <summary>Pre-apply local bytes; <see cref="ManifestFingerprint.Absent"/> for a placement.</summary>
    public required ManifestFingerprint Before { get; init; }

    /// <summary>
    ///     The identity the operation's first in-place commit was judged against —
    ///     the commit's own check (§15.11.13). Its loss is <see cref="ApplyOpState.Lost"/>;
    ///     the operation's own earlier commits remelt this for a later rung.
    /// </summary>
    public LooseApplyIdentity? BeforeIdentity { get; init; }

    /// <summary>What the destination holds once the operation has applied.</summary>
    public required ManifestFingerprint After { get; init; }

    /// <summary>The create/replace commit's mode, where the manifest records one.</summary>
    public int? Mode { get; init; }

    /// <summary>For the replace commit: the verified blob's temporary name in the parent.</summary>
    public string? TempName { get; init; }

    /// <summary>For a remove: park the old bytes on a free recovery name rather
    /// than unlinking them (clobbering a concurrent editor's file).</summary>
    public required bool RecoveryCopy { get; init; }

    /// <summary>True when the change did not itself request the operation: a
    /// contained child of a deleted directory, or of a moved one (§15.11.9),
    /// whose refusal is non-fatal and covered by relocation recovery.</summary>
    public required bool Implicit { get; init; }

    /// <summary>The destination's parent folder path ("" for a root-level entry).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ParentPath => ParentOf(RelativePath);

    /// <summary>
    /// Only '/' is a separator. "a/b/c" gives "a/b", and "c" gives "", which is the root.
    /// </summary>
    internal static string ParentOf(string relativePath)
    {
        // A path without '/' gives -1 here, which routes it to the root parent.
        var end = relativePath.LastIndexOf('/');
        return end < 0 ? "" : relativePath[..end];
    }

    /// <summary>
    /// Counts components as separators plus one: "a/b/c" is 3 and "c" is 1. An empty path also
    /// counts as 1, so the root never appears as depth 0.
    /// </summary>
    internal static int DepthOf(string relativePath)
        => relativePath.Count(static c => c == '/') + 1;
}
