using System.Collections.Generic;

namespace Zensavex.Domain.Dto.Catalog;

/// <summary>
/// One server listing from the upstream directory.
/// </summary>
public sealed record DirectoryServerListing(
    string Id,
    string Name,
    string Description,
    string Author,
    string ServerLabel,
    string? ClaudeCodeCommand,
    int? PopularityRank,
    long? PopularityScore,
    string VerifiedTier,
    IReadOnlyList<string> WorksWith,
    string DocumentationUrl,
    int Order);
