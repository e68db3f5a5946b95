using System.Linq;
using System.Runtime.CompilerServices;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain;

namespace Zensavex.App.Services;

/// <summary>
/// Wiring-free core of the crash hooks: the three .NET-level handlers and the
/// UI-thread recovery policy, each taking its input as a parameter and doing
/// work only in its body. <see cref="CrashHooks"/> registers the real handlers;
/// tests invoke them directly. Every handler swallows its own failures.
/// </summary>
internal sealed class CrashCapture(
    CrashRecorder recorder,
    Func<Serilog.ILogger> log,
    Action flush,
    UiExceptionRecoveryPolicy? recovery = null)
{
    /// <summary>
    /// Set once to 1 and never cleared; nonzero means a terminating unhandled exception reached
    /// this instance, and the session ledger is stamped with that at process exit.
    /// </summary>
    private int _crashed;

    // Volatile: written by whichever thread calls EnableUiRecovery, read by the
    // dispatcher hook.
    private UiExceptionNotice? _notice;
    private Func<IEnumerable<Avalonia.Layout.Layoutable>>? _layoutRoots;
    /// <summary>
    /// Weak tables key on exception identity without keeping the exception alive, so marking an
    /// exception costs nothing once it is collected.
    /// </summary>
    private readonly ConditionalWeakTable<Exception, object> _logged = new();
    // Exceptions the dispatcher hook saw and did not recover — a later crash record
    // for one of them names the dispatcher as its entry point.
    private readonly ConditionalWeakTable<Exception, object> _dispatcherSeen = new();
    // Exceptions the policy recovered by swallowing them — if a
    // task later fails with one, UnobservedTaskException must not also warn.
    private readonly ConditionalWeakTable<Exception, object> _recovered = new();
    /// <summary>
    /// Holds hashes of type name plus message, not exceptions, so two distinct failures with the
    /// same text count as one kind; guarded by locking on itself because the GC can raise the event
    /// from any thread.
    /// </summary>
    private readonly HashSet<int> _unobservedSeen = [];
    private static readonly object Seen = new();

    public UiExceptionRecoveryPolicy Recovery { get; } = recovery ?? new(TimeProvider.System);

    public UiExceptionNotice? Notice
    {
        get => Volatile.Read(ref _notice);
        set => Volatile.Write(ref _notice, value);
    }

    public Func<IEnumerable<Avalonia.Layout.Layoutable>>? LayoutRoots
    {
        get => Volatile.Read(ref _layoutRoots);
        set => Volatile.Write(ref _layoutRoots, value);
    }

    public bool Crashed => Volatile.Read(ref _crashed) != 0;

    // Volatile: installed by StartSessionLedger (or not at all, on a start failure) while
    // every exit-path read may be in flight. A stale-null read only skips one stamp.
    public SessionLedger? Ledger
    {
        get => Volatile.Read(ref _ledger);
        set => Volatile.Write(ref _ledger, value);
    }
    private SessionLedger? _ledger;

    /// <summary>
    /// AppDomain.CurrentDomain.UnhandledException,
    /// handler signature <c>(object? sender, UnhandledExceptionEventArgs e)</c>
    /// — the core takes <c>e.ExceptionObject</c> and <c>e.IsTerminating</c>.
    /// </summary>
    public void OnUnhandledException(object? exceptionObject, bool isTerminating)
    {
        // Set before any recording so a logger or recorder throw cannot leave the exit path
        // reporting a clean run.
        if (isTerminating) Interlocked.Exchange(ref _crashed, 1);
        var duplicate = false;
        try
        {
            if (exceptionObject is Exception ex)
            {
                // An exception the dispatcher hook saw and declined to recover is recorded as
                // entering via the dispatcher even though the AppDomain event delivers it.
                var entryPoint = _dispatcherSeen.TryGetValue(ex, out _) ? "dispatcher" : "appdomain";
                recorder.TryRecord(ex, entryPoint, isTerminating);
                if (WasLogged(ex))
                {
                    // An in-app surface already logged it. Re-logging it as a second
                    // fatal line would make one failure look like two.
                    duplicate = true;
                }
                else
                {
                    // Marked before logging so a re-entrant raise of the same exception during
                    // logging is treated as a duplicate.
                    MarkLogged(ex);
                    log().Fatal(ex, "Zensavex is closing after an unhandled exception");
                }
            }
            else
            {
                log().Fatal("Zensavex is closing after an unhandled non-exception object ({Type})",
                    exceptionObject?.GetType().FullName);
            }
        }
        catch
        {
            // Recording must never throw from here.
        }

        // Flush the file sinks before the runtime stops — but only while still
        // inside the crashed session. A non-terminating event is recoverable, and
        // once disposed Zensavex's file logging never recovers.
        if (!isTerminating || duplicate) return;
        // Skipped on a duplicate because the surface that logged it first owns the flush; closing
        // the logger twice is not attempted.
        try { flush(); } catch { }
    }

    /// <summary>
    /// A UI-thread exception: decide whether it is recoverable and note which way.
    /// Returns the recoverable verdict so the dispatcher hook knows to mark the
    /// event handled, refresh presentation, and show the notice.
    /// </summary>
    public bool OnDispatcherUnhandledException(Exception exception, bool handled)
    {
        UiExceptionVerdict verdict;
        try
        {
            // Something else already handled it — typically a library handling
            // its own dispatcher events. Recording or reporting it here as
            // "Zensavex kept running" would be wrong.
            if (handled) return false;

            // Decide first so the log line can say what the policy chose.
            verdict = Recovery.Decide(exception);
            // Recovered exceptions go to one table and unrecovered ones to another, so each later
            // handler sees only the side it cares about.
            if (verdict == UiExceptionVerdict.Recover) _recovered.AddOrUpdate(exception, Seen);
            else _dispatcherSeen.AddOrUpdate(exception, Seen);
        }
        catch
        {
            // The policy exists to keep Zensavex alive — a throw inside it must
            // not propagate out of an Avalonia exception hook. Never posts.
            return false;
        }

        try
        {
            if (verdict == UiExceptionVerdict.Recover)
            {
                // The 3 is only the figure written into the log text; the actual limit is whatever
                // the policy enforces.
                log().Error(exception,
                    "Zensavex kept running after an unhandled exception on the UI thread " +
                    "({Count} of at most {Max} a minute)",
                    Recovery.RecentRecoveries, 3);
            }
            else
            {
                log().Warning(
                    "An unhandled exception on the UI thread was not recovered ({Verdict})", verdict);
            }
        }
        catch
        {
            // A logger throw must not stop the recovery path below.
        }

        // Reached even when logging threw, so a logger failure never turns a recoverable verdict
        // into a closing one.
        return verdict == UiExceptionVerdict.Recover;
    }

    /// <summary>
    /// Repaint after swallowing a UI-thread exception, then show the notice.
    /// </summary>
    public void PostAfterRecovery(Avalonia.Threading.Dispatcher dispatcher)
    {
        try
        {
            // Re-run layout on every root at render priority.
            var roots = LayoutRoots;
            if (roots is not null)
            {
                // Posted rather than run inline because the dispatcher is still inside the failing
                // frame; roots are enumerated only when the post runs, and copied to an array so
                // layout changes cannot alter the sequence mid-loop.
                dispatcher.Post(() =>
                {
                    foreach (var root in roots().ToArray()) root.UpdateLayout();
                }, Avalonia.Threading.DispatcherPriority.Render);
            }
        }
        catch
        {
            // Must never throw from inside the dispatcher's own exception hook.
        }

        try
        {
            // Background priority: the exception is still unwinding the current
            // message frame; the notice shows once that frame completes.
            var notice = Notice;
            if (notice is not null)
            {
                // Posted below Render so the repaint above runs before the notice appears.
                dispatcher.Post(() => notice.ShowAsync(), Avalonia.Threading.DispatcherPriority.Background);
            }
        }
        catch
        {
            // Recovery must never crash the app — the notice is best-effort.
        }
    }

    /// <summary>
    /// TaskScheduler.UnobservedTaskException,
    /// handler signature <c>(object? sender, UnobservedTaskExceptionEventArgs e)</c>
    /// — the core takes <c>e.Exception</c>. This signal is GC-driven: it fires late
    /// or never and never marks the event handled.
    /// </summary>
    public void OnUnobservedTaskException(AggregateException exception)
    {
        // Duplicate failures are the normal shape, not the exception. An uncapped
        // warning each would bury whatever else the GC reports. Twenty distinct kinds
        // per run is a ceiling no healthy session approaches.
        try
        {
            // A single inner exception is unwrapped so it can match the instance the dispatcher
            // policy recovered; with several, the aggregate itself is the key.
            var representative = exception.InnerExceptions.Count == 1
                ? exception.InnerExceptions[0]
                : exception;
            // If UiExceptionRecoveryPolicy swallowed the same exception as a recovered
            // dispatcher crash, this task failure should not also be reported.
            if (_recovered.TryGetValue(representative, out _)) return;
            var type = representative.GetType();
            var kind = HashCode.Combine(type.FullName, representative.Message);
            int distinctBefore;
            lock (_unobservedSeen)
            {
                // Once 20 distinct kinds are stored, every further failure, new or repeated, is
                // dropped silently.
                if (_unobservedSeen.Count >= MaxUnobservedWarnings) return;
                if (!_unobservedSeen.Add(kind)) return;
                // The count after adding, so the first warning reads 1 of 20 and the last 20 of
                // 20.
                distinctBefore = _unobservedSeen.Count;
            }
            log().Warning(exception, "A background task failed and nothing observed it " +
                                     "({Count} of at most {Max} logged this run)",
                distinctBefore, MaxUnobservedWarnings);
        }
        catch
        {
            // GC finalization context — there is nothing to recover here.
        }
    }

    internal const int MaxUnobservedWarnings = 20;

    public void OnProcessExit()
    {
        // Runs on every exit, clean or crashed; Crashed tells the ledger which. A null ledger,
        // from a failed or not-yet-finished start, skips the stamp.
        try { Ledger?.OnProcessExit(Crashed); }
        catch { /* the ledger's own contract, but a handler must not assume it */ }
    }

    /// <summary>
    /// Marks an exception as already accounted for, so the unhandled-exception
    /// hook does not log a second fatal line for one a handler caught, logged and
    /// deliberately swallowed.
    /// </summary>
    public void MarkLogged(Exception exception) => _logged.AddOrUpdate(exception, Seen);

    private bool WasLogged(Exception exception) => _logged.TryGetValue(exception, out _);
}
