using System;
using System.Collections.Generic;

namespace Zensavex.Domain.Dto.Catalog;

/// <summary>The full local snapshot: aggregate metadata plus the per-plugin map.</summary>
public sealed record PluginStatsSnapshot(
    DateTimeOffset? GeneratedAt,
    DateTimeOffset? InstallsGeneratedAt,
    IReadOnlyDictionary<string, PluginStats> ByPluginKey);

/// <summary>
/// Telemetry counters for a single plugin.
/// </summary>
public sealed record PluginStats(
    long? UniqueInstalls,
    int? AlwaysOnTokens,
    DateTimeOffset? LastUpdated,
    int Skills,
    int Commands,
    int Agents,
    int Hooks,
    int McpServers,
    int LspServers);
