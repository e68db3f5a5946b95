namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Size limits for a rendered history digest: how many of each section it keeps, how long a
/// quoted prompt may be, and the character ceiling of the whole text.
/// </summary>
public sealed record HistoryDigestBudget(
    int Projects,
    int Clusters,
    int ExamplesPerCluster,
    int ExampleChars,
    int Openers,
    int OpenersPerProject,
    int OpenerChars,
    int Decisions,
    int Sequences,
    int Hosts,
    int TotalChars)
{
    /// <summary>The budget a first read uses.</summary>
    public static HistoryDigestBudget Default { get; } = new(
        Projects: 12,
        Clusters: 24,
        ExamplesPerCluster: 3,
        ExampleChars: 280,
        Openers: 12,
        OpenersPerProject: 3,
        OpenerChars: 200,
        Decisions: 12,
        Sequences: 10,
        Hosts: 12,
        TotalChars: 32_000);

    /// <summary>
    /// The reduced budget a retry uses after the model could not take the first digest: no openers,
    /// one shortened example per cluster, and half the characters.
    /// </summary>
    public HistoryDigestBudget Shrink() => this with
    {
        ExamplesPerCluster = 1,
        ExampleChars = ExampleChars / 2,
        Openers = 0,
        OpenersPerProject = 0,
        TotalChars = TotalChars / 2,
    };
}
