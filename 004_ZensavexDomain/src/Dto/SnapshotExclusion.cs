/*
 * Sealed record names a relative path and whether it is a directory.
 */
namespace Zensavex.Domain.Dto;

public sealed record SnapshotExclusion(string RelativePath, bool IsDirectory);
