using System.Text.Json.Nodes;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>One parsed <c>.ips</c> crash report: <c>Header</c> is JSON line one, <c>Body</c> everything after (<see cref="Body"/> may be <c>null</c>).</summary>
internal sealed record IpsReport(string Path, JsonObject Header, JsonObject? Body, DateTimeOffset TimestampUtc) {
    /// <summary>How many reports share this report's <see cref="Signature"/>; 1 by default.</summary>
    public int Occurrences { get; init; } = 1;

    /// <summary>The deduplication signature this report collapsed into, or <c>""</c> when deduplication hasn't run.</summary>
    public string Signature { get; init; } = "";
}
