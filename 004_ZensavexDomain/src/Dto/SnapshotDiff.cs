/*
 * Sealed record pairs changed-path entries with a flag marking limited rename detection.
 */
namespace Zensavex.Domain.Dto;

public sealed record SnapshotDiff(IReadOnlyList<ChangedPath> Entries, bool RenameDetectionLimited);
