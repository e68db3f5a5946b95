/*
 * Immutable records that hold a folder session's recorded state: a root snapshot, an apply in
 * progress, each applied change with the fingerprint of its result, and loose baseline entries
 * under a header. ManifestFingerprint converts between the domain LooseObjectFingerprint and these
 * records, in both directions.
 */
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

internal sealed record ManifestRootSnapshot
{
    public required string GitDir { get; init; }

    public required string BaselineCommit { get; init; }

    public required string InitialBranch { get; init; }

    public required DateTime CreatedAt { get; init; }
}

internal sealed record ManifestActiveApply
{
    public required Guid ApplyId { get; init; }

    public required FolderSessionApplyKind Kind { get; init; }

    public string? RepositoryKey { get; init; }

    public required DateTime StartedAt { get; init; }

    /// <summary>
    /// RepositoryKey and OpCount are optional and may be left null, while every required member
    /// must be set when the record is created.
    /// </summary>
    public int? OpCount { get; init; }

    public required FolderSessionState From { get; init; }
}

internal sealed record ManifestAppliedChange
{
    public required Guid ApplyId { get; init; }

    public required string RelativePath { get; init; }

    public string? OriginalPath { get; init; }

    public required FolderChangeKind Kind { get; init; }

    public required ManifestAppliedResult Result { get; init; }

    public required bool Forced { get; init; }

    /// <summary>
    /// Built with ManifestFingerprint.From, so the stored fingerprint carries the same five values
    /// as the domain object it came from.
    /// </summary>
    public required ManifestFingerprint ResultFingerprint { get; init; }

    public string? SessionBlobId { get; init; }

    public required DateTime At { get; init; }
}

internal sealed record ManifestFingerprint
{
    public required FolderObjectType Type { get; init; }

    public required long Size { get; init; }

    public string? Sha256 { get; init; }

    public int? Mode { get; init; }

    public string? LinkTarget { get; init; }

    /// <summary>
    /// Copies each field one to one; the domain's UnixMode is kept under the name Mode, and
    /// ToFingerprint passes these same values back in constructor order.
    /// </summary>
    public static ManifestFingerprint From(LooseObjectFingerprint fingerprint)
        => new()
        {
            Type = fingerprint.Type,
            Size = fingerprint.Size,
            Sha256 = fingerprint.Sha256,
            Mode = fingerprint.UnixMode,
            LinkTarget = fingerprint.LinkTarget,
        };

    public LooseObjectFingerprint ToFingerprint()
        => new(Type, Size, Sha256, Mode, LinkTarget);
}

internal sealed record LooseBaselineEntry(
    string RelativePath,
    Domain.ValueObjects.LooseObjectFingerprint Fingerprint,
    DateTime LastWriteUtc);

internal sealed record LooseBaselineHeader(int SchemaVersion, Guid SessionId);
