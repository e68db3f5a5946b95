using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// One persisted line of the loose-file baseline: a file's path together with its fingerprint fields
/// (type/size/sha256/mode/link target) and last-write time. Converts to and from <see cref="LooseBaselineEntry"/>
/// via <see cref="From"/> and <see cref="ToEntry"/>.
/// </summary>
internal sealed record FolderLooseBaselineLine
{
    public required string Path { get; init; }

    public required FolderObjectType Type { get; init; }

    public required long Size { get; init; }

    public string? Sha256 { get; init; }

    /// <summary>
    /// Carries the fingerprint's UnixMode, stored under a shorter name; null when no mode was
    /// recorded.
    /// </summary>
    public int? Mode { get; init; }

    public string? LinkTarget { get; init; }

    public required DateTime LastWriteUtc { get; init; }

    /// <summary>
    /// Flattens the entry's fingerprint into top-level fields, so each persisted line is one flat
    /// record that ToEntry can rebuild.
    /// </summary>
    public static FolderLooseBaselineLine From(LooseBaselineEntry entry)
    {
        return new FolderLooseBaselineLine
        {
            Path = entry.RelativePath,
            Type = entry.Fingerprint.Type,
            Size = entry.Fingerprint.Size,
            Sha256 = entry.Fingerprint.Sha256,
            Mode = entry.Fingerprint.UnixMode,
            LinkTarget = entry.Fingerprint.LinkTarget,
            LastWriteUtc = entry.LastWriteUtc
        };
    }

    public LooseBaselineEntry ToEntry()
    {
        // Builds the value object from the stored fields in constructor order: type, size, sha256,
        // mode, link target.
        return new LooseBaselineEntry(Path, new Domain.ValueObjects.LooseObjectFingerprint(Type, Size, Sha256, Mode, LinkTarget), LastWriteUtc);
    }
}
