namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Names how a shortcut creation failed, with enough context to fix it. The message a
/// user reads comes from <see cref="Message"/>; the kind decides what else the app offers,
/// such as a profile picker or opening the persisted response file.
/// </summary>
/// <param name="Kind">The category of failure.</param>
/// <param name="Message">The human-readable reason.</param>
public sealed record SetupFailure(SetupFailureKind Kind, string Message)
{
    /// <summary>The engine the caller asked to drive the analysis.</summary>
    public string? Engine { get; init; }

    /// <summary>The Claude account the caller asked to run as.</summary>
    public string? ProfileName { get; init; }

    /// <summary>
    /// The configuration directory of the Claude account that was used or attempted.
    /// </summary>
    public string? ClaudeConfigDir { get; init; }

    /// <summary>Another account the caller may retry against.</summary>
    public string? Alternative { get; init; }

    /// <summary>How a retry goes on; null retries the failed step.</summary>
    public SetupRetry? Retry { get; init; }
}

/// <summary>How a retry goes on after a failure.</summary>
public enum SetupRetry
{
    /// <summary>Run the failed step again.</summary>
    Again,

    /// <summary>Nothing of the failed run is worth keeping: start over.</summary>
    StartOver,
}
