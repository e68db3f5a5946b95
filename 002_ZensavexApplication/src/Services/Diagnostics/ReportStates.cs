namespace Zensavex.Application.Services.Diagnostics;

/// <summary>How a staged report item came out of its scrub.</summary>
public enum ReportItemState
{
    /// <summary>Staged and scrubbed; it may be sent.</summary>
    Ready,
    /// <summary>Staged, but the scrub removed more than <see cref="Scrubbing.ScrubStats.UncertainThreshold"/> of its lines; off by default.</summary>
    Uncertain,
    /// <summary>Staging it failed (it couldn't be cleaned safely); it is never sent.</summary>
    Failed,
    /// <summary>The CLI's name for <see cref="Failed"/>.</summary>
    Excluded = Failed,
}

/// <summary>What became of one send.</summary>
public enum ReportSendOutcome
{
    Accepted,
    Duplicate,
    Failed,
    Offline,
    TooLarge,
    RateLimited,
    TooManyRecently,
    IntakeDisabled,
    SendingDisabled,
    UpdateRequired,
    Rejected,
    Canceled,
    Superseded,
}
