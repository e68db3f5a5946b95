using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>One app/service the digest mentions across projects.</summary>
public sealed record HistoryDigestSystem(
    string System,
    int Mentions,
    int Sessions,
    int Days,
    ImmutableArray<string> Projects,
    ImmutableArray<string> Hosts,
    string Strength);
