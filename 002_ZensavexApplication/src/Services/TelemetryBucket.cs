namespace Zensavex.Application.Services;

/// <summary>Which part of a session a Claude API request is attributed to (see <see cref="ClaudeTelemetryBuckets.Classify"/>).</summary>
public enum TelemetryBucket
{
    Main,
    Subagents,
    Workflows,
    Auxiliary
}
