using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain;
using Serilog;

namespace Zensavex.App.Services;

/// <summary>
/// Process- and dispatcher-level crash capture plus the recovery policy that
/// keeps a stray UI-thread exception from closing Zensavex.
/// </summary>
internal static class CrashHooks
{
    private static CrashCapture? _capture;
    private static int _dispatcherHookInstalled;

    public static bool Crashed => _capture?.Crashed ?? false;

    public static void InstallProcessHooks(string dataRoot, string appVersion, string build)
    {
        if (_capture is not null) return;

        var instance = new CrashCapture(
            new CrashRecorder(DataRootLayout.Crashes(dataRoot), appVersion, build, TimeProvider.System),
            log: () => Serilog.Log.Logger,
            flush: Serilog.Log.CloseAndFlush);
        _capture = instance;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            instance.OnUnhandledException(e.ExceptionObject, e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) => instance.OnUnobservedTaskException(e.Exception);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => instance.OnProcessExit();
    }

    /// <summary>
    /// Hooks the dispatcher's <c>UnhandledException</c> event — signature
    /// <c>(object? sender, DispatcherUnhandledExceptionEventArgs e)</c>. Handling
    /// the event here prevents Avalonia's desktop lifetime treating the exception
    /// as session-fatal. Call after <c>BuildAvaloniaApp().SetupWithoutStarting()</c>.
    /// </summary>
    public static void InstallDispatcherHook()
    {
        if (_capture is not { } capture) return;
        if (Interlocked.Exchange(ref _dispatcherHookInstalled, 1) == 1) return;

        Attach(Avalonia.Threading.Dispatcher.UIThread, capture);
    }

    /// <summary>
    /// The hook body, parameterised over the dispatcher so it can be exercised
    /// without a global hook install. Records, then — for a recoverable verdict — marks the
    /// event handled, schedules the post-recovery view refresh, and shows the
    /// notice. Recorder or policy failures must never throw on the dispatcher.
    /// </summary>
    internal static IDisposable Attach(Avalonia.Threading.Dispatcher dispatcher, CrashCapture capture)
    {
        void Handler(object? _, Avalonia.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (!capture.OnDispatcherUnhandledException(e.Exception, e.Handled)) return;
            e.Handled = true;
            capture.PostAfterRecovery(dispatcher);
        }

        dispatcher.UnhandledException += Handler;
        return new Detach(() => dispatcher.UnhandledException -= Handler);
    }

    private sealed class Detach(Action detach) : IDisposable
    {
        private Action? _detach = detach;
        public void Dispose() => Interlocked.Exchange(ref _detach, null)?.Invoke();
    }

    /// <summary>
    /// Wires the recoverable-exception notice once the modal layer exists.
    /// </summary>
    public static void EnableUiRecovery(
        IDialogService? dialogs,
        Func<Task> openReport,
        Func<IEnumerable<Avalonia.Layout.Layoutable>>? layoutRoots,
        Func<bool>? noticeHeld = null)
    {
        try
        {
            var instance = _capture;
            if (instance is null) return;

            instance.LayoutRoots ??= layoutRoots;
            if (dialogs is not null && instance.Notice is null)
            {
                instance.Notice = new UiExceptionNotice(
                    dialogs, openReport, instance.Recovery, log: () => Serilog.Log.Logger,
                    held: noticeHeld);
            }
            instance.Recovery.MarkStartupCompleted();
        }
        catch
        {
            // Hook wiring must never throw into its caller.
        }
    }

    /// <summary>
    /// Starts this run's <see cref="SessionLedger"/>: snapshot the other still-alive
    /// session markers, write our own, and hand the ledger to the capture instance
    /// so the in-process exit paths stamp it. Returns the error when anything failed
    /// to start; the error is null on a clean start.
    /// </summary>
    public static (SessionLedger? Ledger, Exception? Error) StartSessionLedger(string dataRoot, string appVersion, string build)
    {
        try
        {
            var ledger = new SessionLedger(
                DataRootLayout.Sessions(dataRoot), DataRootLayout.Crashes(dataRoot),
                appVersion, build, TimeProvider.System, ProcessIdentity.Probe);
            ledger.TakeSnapshot();
            var wrote = ledger.WriteOwn();
            if (_capture is not null) _capture.Ledger = ledger;
            return (ledger, wrote ? null : new IOException("Could not write a session marker under " + ledger.SessionsFolder));
        }
        catch (Exception ex)
        {
            return (null, ex);
        }
    }

    /// <summary>
    /// Marks an exception as already logged so the unhandled-exception hook does not
    /// log it a second time — for handlers that catch, log, and deliberately swallow.
    /// </summary>
    public static void MarkLogged(Exception exception) => _capture?.MarkLogged(exception);

    /// <summary>
    /// The concrete app version reported on crashes. <see cref="BuildInfo.Version"/>
    /// already resolves it: the Velopack release version when one is installed,
    /// otherwise the project version — it never returns a compiler placeholder.
    /// </summary>
    public static string CurrentAppVersion() => BuildInfo.Version;

    /// <summary>
    /// Forces an unhandled exception so the resulting crash file and notice can be
    /// verified by hand. Debug-only: the call and the follow-up read are stripped
    /// from Release builds, so the environment variable cannot do anything there.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public static void ForceCrashIfRequested()
    {
#if DEBUG
        if (Environment.GetEnvironmentVariable("ZENSAVEX_DEBUG_FORCE_CRASH") != "1") return;
        // An AppDomain-level throw: some UI-thread sites are Avalonia sync-context
        // posts, which the dispatcher hook recovers from — this path always closes.
        ThreadPool.QueueUserWorkItem(_ => throw new ForcedCrashException("Forced crash for testing."));
#endif
    }
}

/// <summary>Thrown by <see cref="CrashHooks.ForceCrashIfRequested"/>.</summary>
internal sealed class ForcedCrashException(string message) : Exception(message);
