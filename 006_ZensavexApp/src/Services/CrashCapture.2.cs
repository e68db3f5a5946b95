using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Zensavex.Application.Services.Diagnostics;
using Serilog;

namespace Zensavex.App.Services;

/// <summary>
/// The death-point handlers, factored out of <see cref="CrashHooks"/> so one per-run crash
/// record and one per-process ledger outcome hold across every handler (at minimum:
/// <c>UnhandledException</c>, <c>ProcessExit</c>) and so the behavior is exercisable without
/// installing handlers on, or dying inside, the test host
/// (<c>INVARIANTS.md</c> §1.7.4, §1.7.5).
///
/// A single shared instance is load-bearing: if each handler owned its own flag, lifecycle
/// detection would break whenever more than one death point ran — e.g. recording first, then
/// firing <c>ProcessExit</c> within the same run.
/// </summary>
internal sealed class CrashCapture
{
    /// <summary>Caps the <c>UnobservedTaskException</c> warnings logged per run; repeats of
    /// the same failure are logged only once.</summary>
    internal const int MaxUnobservedWarnings = 20;

    /// <summary>
    /// One recorder for every handler, so each run has one crash record source and one output
    /// location.
    /// </summary>
    private readonly CrashRecorder _recorder;
    private readonly Func<ILogger> _log;
    private readonly Action _flush;
    /// <summary>
    /// Set to 1 only by a terminating unhandled exception and never cleared; read through Volatile
    /// and written with Interlocked because handlers run on arbitrary threads.
    /// </summary>
    private int _crashed;
    private SessionLedger? _ledger;

    // Exceptions Zensavex's own ExceptionLogger.Log(ex, ...) has already reported, matched by
    // reference so only that exact instance is suppressed.
    private readonly ConditionalWeakTable<Exception, object> _logged = new();

    // Exceptions an Avalonia Dispatcher.UIThread.UnhandledException left unhandled, so the
    // AppDomain path (which fires for the same exception when the process dies) can attribute
    // its record to the dispatcher.
    private readonly ConditionalWeakTable<Exception, object> _dispatcherSeen = new();
    /// <summary>
    /// Holds hashes of type name plus message, so two distinct failures that collide on the hash
    /// count as one and the second is not logged.
    /// </summary>
    private readonly HashSet<int> _unobservedSeen = new();

    public CrashCapture(CrashRecorder recorder, Func<ILogger> log, Action flush)
    {
        _recorder = recorder;
        _log = log;
        _flush = flush;
    }

    /// <summary>True once a process-fatal handler has fired this run.</summary>
    public bool Crashed => Volatile.Read(ref _crashed) != 0;

    /// <summary>
    /// The session ledger, assigned once it exists. <c>UnhandledException</c> and
    /// <c>ProcessExit</c> can fire before this is set, in which case that handler simply has
    /// nothing to interpret — the same behavior as a failed ledger start.
    /// </summary>
    public SessionLedger? Ledger { get => Volatile.Read(ref _ledger); set => Volatile.Write(ref _ledger, value); }

    public void OnUnhandledException(object exceptionObject, bool isTerminating)
    {
        // Marked before any recording so that Crashed is already true if a later step throws or
        // ProcessExit runs concurrently.
        if (isTerminating) Interlocked.Exchange(ref _crashed, 1);

        var handledByExceptionLogger = false;
        try
        {
            if (exceptionObject is Exception ex)
            {
                // Record regardless: the one exception Zensavex's own dialog showed the user
                // now also leaves a crash record.
                var source = _dispatcherSeen.TryGetValue(ex, out _) ? "dispatcher" : "appdomain";
                _recorder.TryRecord(ex, source, isTerminating);
                if (WasLogged(ex))
                {
                    handledByExceptionLogger = true;
                }
                else
                {
                    // Marked before logging so a second pass over the same instance, from another
                    // death point, records but does not log it again.
                    MarkLogged(ex);
                    _log().Fatal(ex, "Zensavex is closing after an unhandled exception");
                }
            }
            else
            {
                _log().Fatal(
                    "Zensavex is closing after an unhandled non-exception object ({Type})",
                    exceptionObject?.GetType().FullName);
            }
        }
        catch
        {
            // The original exception is more valuable than a handler failure.
        }

        // Only the first report of a terminating exception flushes; when ExceptionLogger already
        // reported it the flush is skipped, and non-terminating calls never flush.
        if (!isTerminating || handledByExceptionLogger) return;
        try { _flush(); }
        catch { }
    }

    /// <summary>
    /// Avalonia's dispatcher surfaces UI-thread exceptions through its own
    /// <c>Dispatcher.UIThread</c> handler. One it leaves unhandled is remembered, so the
    /// AppDomain path that records it can attribute the record to the dispatcher.
    /// </summary>
    public void OnDispatcherUnhandledException(Exception exception, bool handled)
    {
        try
        {
            // Handled exceptions are not remembered, since they never reach the AppDomain path;
            // the weak table lets them be collected either way.
            if (!handled) _dispatcherSeen.AddOrUpdate(exception, Seen);
        }
        catch { }
    }

    /// <summary>A faulted task nobody observed. Logged — never recorded as a crash — since an
    /// unobserved task exception cannot fail the process in modern .NET. Rate-limited per
    /// distinct failure; a task nobody observed can retry indefinitely, and this handler
    /// shares the exception-log funnel with everything else (§1.7.9).</summary>
    public void OnUnobservedTaskException(AggregateException exception)
    {
        try
        {
            // A single inner exception is unwrapped so its type and message form the key; with
            // several, the AggregateException itself is keyed.
            var inner = exception.InnerExceptions.Count == 1
                ? exception.InnerExceptions[0] : exception;
            var key = HashCode.Combine(inner.GetType().FullName, inner.Message);
            int count;
            lock (_unobservedSeen)
            {
                // Once 20 distinct keys are stored, every later failure is dropped, new or not;
                // Add returning false drops repeats.
                if (_unobservedSeen.Count >= MaxUnobservedWarnings || !_unobservedSeen.Add(key)) return;
                // Read inside the lock so the count in the message matches this entry's position,
                // from 1 to MaxUnobservedWarnings.
                count = _unobservedSeen.Count;
            }

            _log().Warning(exception,
                "A background task failed and nothing observed it ({Count} of at most {Max} logged this run)",
                count, MaxUnobservedWarnings);
        }
        catch { }
    }

    /// <summary>
    /// The normal termination path, reached only when the process is already exiting — see
    /// <see cref="SessionLedger.OnProcessExit"/> for the precise guarantee.
    /// </summary>
    public void OnProcessExit()
    {
        // Ledger may still be null here if ProcessExit fires before StartSessionLedger assigns it.
        try { Ledger?.OnProcessExit(Crashed); }
        catch { }
    }

    /// <summary>
    /// Marks an exception as already reported through Zensavex's own log window, so the
    /// AppDomain handler still records it but does not log it a second time.
    /// Holds weakly; only call for exceptions a user was actually told about
    /// (<c>INVARIANTS.md</c> §1.7.4, §1.9.1).
    /// </summary>
    public void MarkLogged(Exception exception) => _logged.AddOrUpdate(exception, Seen);

    private bool WasLogged(Exception exception) => _logged.TryGetValue(exception, out _);

    private static readonly object Seen = new();
}
