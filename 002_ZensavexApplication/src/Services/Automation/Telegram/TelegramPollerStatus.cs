namespace Zensavex.Application.Services.Automation.Telegram;

/* What the conversation says about its own poll — an immutable record the desktop window can
   keep its own copy of. */
public sealed record TelegramPollerStatus(
    TelegramPollerState State,
    string Detail,
    DateTimeOffset At,
    DateTimeOffset? RetryAt = null)
{
    /// <summary>
    /// The Detail is null here despite the non-nullable type; readers comparing Detail must allow
    /// for it, and Set compares with string.Equals, which accepts null.
    /// </summary>
    public static TelegramPollerStatus NotRunning { get; } =
        new(TelegramPollerState.NotRunning, null!, DateTimeOffset.MinValue);

    /* Still trying on its own — shown as a reading, not as a verdict on the connection */
    public bool IsReading => State is TelegramPollerState.Offline or TelegramPollerState.RateLimited;
}

/* The current poller status, kept here so a window opened after the event already fired can
   still print what the poller said. Changed fires only when the state or its detail moves. */
public sealed class TelegramPollerStatusBoard
{
    /// <summary>
    /// Reads go through Volatile.Read so a window thread sees the status another thread exchanged
    /// in.
    /// </summary>
    private TelegramPollerStatus _current = TelegramPollerStatus.NotRunning;

    /* The last status posted — NotRunning until the first post */
    public TelegramPollerStatus Current => Volatile.Read(ref _current);

    /* Fires only when a status actually moves, carrying no payload: readers take Current */
    public event EventHandler? Changed;

    public void Set(TelegramPollerStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Swapping atomically means two concurrent posts each compare against what they actually
        // replaced, so neither change is missed.
        var previous = Interlocked.Exchange(ref _current, status);
        // Only State and Detail decide; a new At or RetryAt alone updates Current but raises no
        // event, so a window refreshing on Changed can show a stale retry time.
        if (previous.State != status.State || !string.Equals(previous.Detail, status.Detail, StringComparison.Ordinal))
            Changed?.Invoke(this, EventArgs.Empty);
    }
}
