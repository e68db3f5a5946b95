using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Avalonia.Threading;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain;
using Serilog;

namespace Zensavex.App.Services;

/// <summary>
/// Wires <see cref="CrashRecorder"/> to the three .NET death points and to the Avalonia UI
/// thread. Kept out of <see cref="CrashRecorder"/> so the recorder is testable without
/// installing handlers on the test host (<c>INVARIANTS.md</c> §1.7.4).
///
/// Every handler here is fail-silent both ways: a recorder failure must not mask the original
/// crash, and a diagnostics bug must not crash the app.
/// </summary>
internal static class CrashHooks
{
    private static CrashCapture? _capture;
    private static int _dispatcherHookInstalled;

    /// <summary>
    /// True once a process-fatal handler has fired this run. Backs the
    /// <c>LastShutdownWasClean</c> marker, which must not be set by orderly code paths.
    /// </summary>
    public static bool Crashed => _capture?.Crashed ?? false;

    /// <summary>
    /// Installs the process-level hooks. The work lives in <see cref="CrashCapture"/> where it
    /// is exercisable without a real dying process.
    /// </summary>
    public static void InstallProcessHooks(string dataRoot, string appVersion, string build)
    {
        if (_capture != null) return; // idempotent for a single process

        var recorder = new CrashRecorder(
            DataRootLayout.Crashes(dataRoot), appVersion, build, TimeProvider.System);
        var capture = new CrashCapture(recorder, () => Log.Logger, Log.CloseAndFlush);
        _capture = capture;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            capture.OnUnhandledException(e.ExceptionObject, e.IsTerminating);

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            capture.OnUnobservedTaskException(e.Exception);

        AppDomain.CurrentDomain.ProcessExit += (_, _) => capture.OnProcessExit();
    }

    /// <summary>
    /// Wires the recorder to the Avalonia UI thread. Separate from
    /// <see cref="InstallProcessHooks"/> because the recorder is constructed before Avalonia
    /// has a dispatcher, so there is nothing to subscribe to at that point; the dispatcher
    /// must be reached only once it really exists. Idempotent.
    /// </summary>
    public static void InstallDispatcherHook()
    {
        var capture = _capture;
        if (capture is null || Interlocked.Exchange(ref _dispatcherHookInstalled, 1) == 1)
            return;

        Dispatcher.UIThread.UnhandledException += (_, e) =>
            capture.OnDispatcherUnhandledException(e.Exception, e.Handled);
    }

    /// <summary>
    /// Opens this run's session ledger (<c>INVARIANTS.md</c> §1.7.7) and starts answering
    /// classification queries. Strictly additive: a failure here must degrade silently so
    /// diagnostics can never take the app down at launch, which is why the recorder and this
    /// ledger are separate subsystems.
    /// </summary>
    public static (SessionLedger? Ledger, Exception? Error) StartSessionLedger(
        string dataRoot, string appVersion, string build)
    {
        try
        {
            var ledger = new SessionLedger(
                DataRootLayout.Sessions(dataRoot),
                DataRootLayout.Crashes(dataRoot),
                appVersion,
                build,
                TimeProvider.System,
                ProcessIdentity.Probe);

            // Snapshot before writing our own marker: generation assessment must never
            // consider — and MUST NOT delete — this process's own marker.
            ledger.TakeSnapshot();
            var wrote = ledger.WriteOwn();

            // Only once the snapshot has been taken, so the predecessor set used for
            // reconciliation cannot include this process's own marker.
            if (_capture != null) _capture.Ledger = ledger;

            return (ledger, wrote
                ? null
                : new IOException("Could not write a session marker under " + ledger.SessionsFolder));
        }
        catch (Exception ex)
        {
            // Additive and degradable: with no ledger the app still runs exactly as before.
            return (null, ex);
        }
    }

    /// <summary>
    /// Marks an exception as already handled once by Zensavex's own <c>ExceptionLogger</c>.
    /// Only call for exceptions a user was actually told about — see
    /// <see cref="CrashCapture.MarkLogged"/>.
    /// </summary>
    public static void MarkLogged(Exception exception) => _capture?.MarkLogged(exception);

    /// <summary>The app version stamped into crash records; shared with the window title so
    /// the two can never disagree.</summary>
    public static string CurrentAppVersion() => BuildInfo.Version;

    /// <summary>
    /// Throws an unhandled exception after the UI has shown, to prove the crash recorder and
    /// the localized user-facing message work end to end on a real run. Debug builds only —
    /// never compiled into Release.
    /// </summary>
    [Conditional("DEBUG")]
    public static void ForceCrashIfRequested()
    {
#if DEBUG
        if (Environment.GetEnvironmentVariable("ZENSAVEX_FORCE_CRASH") != null)
            throw new InvalidOperationException("ZENSAVEX_FORCE_CRASH simulated failure");
#endif
    }
}
