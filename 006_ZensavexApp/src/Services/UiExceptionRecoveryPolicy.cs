using System.Runtime.InteropServices;

namespace Zensavex.App.Services;

/// <summary>
/// Decides whether to swallow an exception the global UI handlers caught, or to let the dedicated crash path run.
/// </summary>
/// <remarks>
/// <para>Swallowing is the whole point of the feature — the app keeps running — but it is the one decision here that is irreversible in a bad way, so
/// <b>every uncertain case errs toward crashing</b>:</para>
/// <list type="bullet">
/// <item><description>fatal process conditions (OOM, stack overflow,
/// <see cref="AccessViolationException"/>) — the process is corrupt or about to die, and any UI work scheduled afterwards would run on a compromised
/// runtime,</description></item>
/// <item><description>an exception before startup has completed — there is no running shell to return to, so the dedicated crash path must
/// run,</description></item>
/// <item><description>a storm of repeats — more than <see cref="MaxRecoveries"/> in <see cref="StormWindow"/> means whatever keeps
/// faulting is not going to stop, and a livelocking window that never crashes is worse than one that crashes loudly.</description></item>
/// </list>
///
/// One event shows one notice: the Dispatcher handler, the AppDomain handler, and the faulted-Task path can all see the same exception, and
/// <see cref="TryClaimNotice"/> makes sure the user is interrupted once. The notice is also held back while another dialog is already open (the dialog
/// service would silently drop it), which is checked at show time by the caller rather than here.
/// </remarks>
internal sealed class UiExceptionRecoveryPolicy
{
    internal const int MaxRecoveries = 3;
    internal static readonly TimeSpan StormWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// At most one notice per this interval. The storm cap bounds recoveries, not notices; this cap is what keeps one storm to a handful of visible
    /// notices.
    /// </summary>
    internal static readonly TimeSpan NoticeInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Exception chains longer than this are treated as fatal instead of being walked further.
    /// </summary>
    private const int MaxChainDepth = 32;

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Queue<long> _recoveries = new();
    private long? _lastNotice;
    /// <summary>
    /// This is an int instead of a bool so Volatile can publish it to handlers on other threads.
    /// </summary>
    private int _startupCompleted;

    public UiExceptionRecoveryPolicy(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>True once the main window is open and the dedicated crash path can render into it.</summary>
    public bool StartupCompleted => Volatile.Read(ref _startupCompleted) != 0;

    public void MarkStartupCompleted() => Volatile.Write(ref _startupCompleted, 1);

    /// <summary>Recoveries inside the current storm window. Exposed for tests; not a telemetry surface.</summary>
    public int RecentRecoveries
    {
        get
        {
            lock (_gate)
            {
                Prune(_time.GetTimestamp());
                return _recoveries.Count;
            }
        }
    }

    public UiExceptionVerdict Decide(Exception exception)
    {
        if (IsFatal(exception))
        {
            return UiExceptionVerdict.CrashFatal;
        }

        // Fatal checks come first, so a fatal exception is reported as fatal even during startup.
        if (!StartupCompleted)
        {
            return UiExceptionVerdict.CrashBeforeStartup;
        }

        lock (_gate)
        {
            var now = _time.GetTimestamp();
            Prune(now);
            // The fourth fault within StormWindow crashes; a crash verdict is not recorded, so the
            // count stays at MaxRecoveries.
            if (_recoveries.Count >= MaxRecoveries)
            {
                return UiExceptionVerdict.CrashStorm;
            }
            _recoveries.Enqueue(now);
            return UiExceptionVerdict.Recover;
        }
    }

    /// <summary>
    /// Claims the right to show the notice for the current occurrence. An exception can reach all three global handlers (and an unobserved task), and
    /// the user should hear about one fault once.
    /// </summary>
    /// <returns>False when a notice was already claimed within <see cref="NoticeInterval"/>.</returns>
    public bool TryClaimNotice()
    {
        lock (_gate)
        {
            var now = _time.GetTimestamp();
            if (_lastNotice is { } last && _time.GetElapsedTime(last, now) < NoticeInterval)
            {
                return false;
            }
            // The claim is stamped when it is granted, so a notice that later fails to render
            // still blocks others for NoticeInterval.
            _lastNotice = now;
            return true;
        }
    }

    /// <summary>
    /// True for conditions where the process must not be trusted to keep running: memory exhaustion, stack overflow, and corruption. This walks the
    /// whole <see cref="Exception.InnerException"/> chain because these conditions are frequently *wrapped* — for example a native access violation
    /// surfacing as an inner exception.
    /// </summary>
    public static bool IsFatal(Exception exception)
    {
        // Iterative and depth-bounded (not recursive): a malicious or cyclic chain must cost bounded stack and always answer "fatal".
        var pending = new Stack<Exception>();
        pending.Push(exception);
        var visited = 0;
        while (pending.Count > 0)
        {
            // The counter counts every exception popped, including aggregate siblings, so a wide
            // aggregate also hits the limit and reads as fatal.
            if (++visited > MaxChainDepth)
            {
                return true;
            }
            var current = pending.Pop();
            if (current is OutOfMemoryException or InsufficientExecutionStackException
                or AccessViolationException or SEHException
                or InvalidProgramException or BadImageFormatException or TypeInitializationException
                // A deliberate test crash is never swallowed: the automation gate reads the crash report it produces, and a recovery here would make
                // crash-gate.mjs hang instead of fail loudly.
                or ForcedCrashException)
            {
                return true;
            }

            // An AggregateException carries its cause in InnerExceptions, not InnerException, so walking only the latter would let a wrapped OOM
            // be treated as recoverable.
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    pending.Push(inner);
                }
            }
            else if (current.InnerException is { } inner)
            {
                pending.Push(inner);
            }
        }
        return false;
    }

    private void Prune(long now)
    {
        // Timestamps are enqueued in time order, so pruning from the head drops exactly the
        // entries older than StormWindow.
        while (_recoveries.Count > 0 && _time.GetElapsedTime(_recoveries.Peek(), now) >= StormWindow)
        {
            _recoveries.Dequeue();
        }
    }
}
