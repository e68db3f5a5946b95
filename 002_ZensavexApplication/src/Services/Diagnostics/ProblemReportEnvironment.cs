namespace Zensavex.Application.Services.Diagnostics;

/// <summary>The testable seam boundary for everything <see cref="ProblemReportService"/> touches that is not pure computation, persistence, or the network transport. The parameterless constructor fills in the production system facts, crash report directories and random source; all members are <c>init</c>-only.</summary>
internal sealed record ProblemReportEnvironment {
    /// <summary>
    /// Values are read once, at construction; object initializers run afterward and can replace any
    /// of them.
    /// </summary>
    public ProblemReportEnvironment() {
        System = SystemFacts.Current();
        CrashReportDirectories = MacCrashReportReader.DefaultDirectories();
        // Yields values in [0, 1).
        NextUnit = Random.Shared.NextDouble;
    }
    public SystemFacts System { get; init; }
    public IReadOnlyList<string> CrashReportDirectories { get; init; }
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; }
    public Func<double> NextUnit { get; init; }
}
