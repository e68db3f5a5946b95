namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// The limits and timings of the external trigger callback. Fixed by design,
/// and kept on the side so they can be overridden in a test.
/// </summary>
public sealed record TriggerCallbackOptions
{
    /// <summary>The most wall-clock one delivery attempt may spend.</summary>
    public TimeSpan AttemptTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>The ceiling on one preflight pass, covering every trigger it checks.</summary>
    public TimeSpan PreflightBudget { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>The window within which a callback is still delivered.</summary>
    public TimeSpan Window { get; init; } = TimeSpan.FromHours(24);

    /// <summary>
    /// The retry steps: 5 seconds, then 5 minutes, 30 minutes, 2 hours,
    /// 5 hours, and 10 hours twice.
    /// </summary>
    public IReadOnlyList<TimeSpan> Schedule { get; init; } =
    [
        TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(2), TimeSpan.FromHours(5), TimeSpan.FromHours(10), TimeSpan.FromHours(10),
    ];

    /// <summary>The most one client step may run.</summary>
    public TimeSpan StepTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The most one extraction command may run.</summary>
    public TimeSpan ExtractionTimeout { get; init; } = ReplyExtractorCommand.DefaultTimeout;

    /// <summary>The longest a step may be paused.</summary>
    public TimeSpan MaxPause { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>How often a run waiting on a callback rechecks.</summary>
    public TimeSpan IdleRecheck { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>The longest a queued or running receipt may stay unfinished.</summary>
    public TimeSpan RecordLifetime { get; init; } = TriggerReceiptStore.NotAcceptedLifetime;
}
