using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Parameters for reading persisted local history. Kept as DTOs; no Anthropic,
/// AWS, or EF symbols enter the application layer.
/// </summary>
public sealed record HistoryReadRequest(IReadOnlyList<string> ClaudeConfigDirectories)
{
    /// <summary>
    /// An empty directory list; what the reader does with no directories is decided by the reader,
    /// not here.
    /// </summary>
    public static HistoryReadRequest Default { get; } =
        new(Array.Empty<string>());
}

/// <summary>
/// Result of opening the configured local history sources: a deferred-read
/// callback (so the sources open on a boundary thread), the sources that were
/// read and the sources that were missing, and whether any record line could
/// not be read.
/// </summary>
public sealed record HistoryReadSnapshot(
    Func<CancellationToken, IEnumerable<HistoryPrompt>> ReadPass,
    ImmutableArray<string> SourcesRead,
    ImmutableArray<string> SourcesMissing)
{
    /// <summary>
    /// True once this snapshot's pass has skipped at least one record line.
    /// </summary>
    public bool SkippedLines { get; set; }
}
