namespace Zensavex.Domain.Dto.Catalog;

/// <summary>A commit's full file tree (1.9.0 catalog v2): every object's path, type, mode, and blob size. <c>Truncated</c> is true when GitHub could
/// not return the whole tree (over its request limits); the caller then falls back to list-only caps rather than content diffs.</summary>
public sealed record GitHubTree(string Sha, IReadOnlyList<GitHubTreeEntry> Entries, bool Truncated);
