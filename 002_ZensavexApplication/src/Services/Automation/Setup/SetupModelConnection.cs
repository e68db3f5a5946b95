namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>The exact Zensavex numbers resolved for a non-guessing connection creation path.</summary>
/// <param name="Kind">Connection kind.</param>
/// <param name="Reason">Configured reason.</param>
/// <param name="ProjectKey">Verified source project VSID.</param>
/// <param name="SampleIssue">Verified sample issue VSID.</param>
internal sealed record SetupModelConnection(
    string Kind,
    string Reason,
    string ProjectKey,
    string SampleIssue);
