/*
 * Immutable record pairing a tree SHA with its entries and a truncation flag.
 */
namespace Zensavex.Domain.Dto.Catalog;

public sealed record GitHubTree(
    string Sha,
    IReadOnlyList<GitHubTreeEntry> Entries,
    bool Truncated);
