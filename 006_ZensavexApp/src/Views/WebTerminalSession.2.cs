/*
 * Hosts an interactive shell in a pseudo-terminal and shows it in a native web view running
 * xterm.js, moving bytes both ways. A read loop copies pty output into a single-reader channel,
 * and a consumer batches it into base64 write scripts run on the UI thread. Page messages decoded
 * from JSON carry keystrokes, resizes, paste requests and links back to the pty. Startup can type
 * a launch command, watch the output for marker byte sequences that complete one-shot task
 * sources, and only then type and maybe submit a prompt after checking its echo and which process
 * owns the terminal. A dead page is reloaded with rate limiting while both loops pause,
 * navigations away from the page become inserted paths or pasted text, and Dispose cancels the
 * shared token, completes the channel and kills the pty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform;
using Avalonia.Threading;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Platform;
using Zensavex.App.Services;
using Zensavex.Domain;
using Porta.Pty;
using Serilog;

namespace Zensavex.App.Views;

/// <summary>
///     Renders a pty-backed interactive terminal inside a platform web view, using xterm.js for the
///     emulation. The xterm.js assets ship as application resources and are inlined into a single HTML
///     document, which is loaded via <see cref="NativeWebView.NavigateToString"/> — no filesystem or
///     web-server dependency. The pty itself runs entirely in-process via Porta.Pty.
/// </summary>
internal sealed class WebTerminalSession : IDisposable
{
    /// <summary>
    /// Base address the generated page is loaded under; ClassifyNavigation allows an http(s)
    /// navigation only when it equals this exact URI, so any other web address is cancelled and
    /// pasted as text.
    /// </summary>
    static readonly Uri BaseUri = new("https://zensavex.terminal.local/");

    /// <summary>
    /// Upper bound for one consumer batch: parts are taken while the running total is below 262144
    /// bytes, so with reads of at most 16384 bytes a batch can end up to 16383 bytes over.
    /// </summary>
    private const int MaxBatchBytes = 262144;
    /// <summary>
    /// Escape followed by carriage return, sent by BuildTypedInput in place of each line break so
    /// typed text carries no bare carriage return of its own.
    /// </summary>
    private const string MetaEnter = "\u001B\r";
    /// <summary>
    /// Consecutive InvokeScript failures post a recovery request at every multiple of the threshold
    /// (3, 6, 9 …), a warning is logged on the first failure and every 25th, and at most 3 reloads
    /// are allowed within RecoveryWindow.
    /// </summary>
    internal const int InvokeFailureRecoveryThreshold = 3;
    internal const int InvokeFailureLogEvery = 25;
    internal const int MaxRecoveryAttempts = 3;
    /// <summary>
    /// Read on each WebView2 environment request; only the exact value "1" turns on offscreen
    /// hosting.
    /// </summary>
    internal const string WebView2OffscreenEnvVar = "ZENSAVEX_WEBVIEW2_OFFSCREEN";
    /// <summary>
    /// Placement text logged when no argument command was offered, so no command-line decision was
    /// made.
    /// </summary>
    internal const string PlainCommandPlacement = "plain command";

    /// <summary>
    /// Marker sequences searched for in raw pty output; each is matched byte for byte, and the scan
    /// tails keep up to seven earlier bytes so a marker split across two reads still matches.
    /// </summary>
    private static readonly byte[] BracketedPasteEnable = { 27, 91, 63, 50, 48, 48, 52, 104 };
    private static readonly byte[] BracketedPasteDisable = { 27, 91, 63, 50, 48, 48, 52, 108 };
    private static readonly byte[] AlternateScreenEnter = { 27, 91, 63, 49, 48, 52, 57, 104 };
    private static readonly byte[] AlternateScreenLeave = { 27, 91, 63, 49, 48, 52, 57, 108 };
    /// <summary>
    /// UTF-8 text whose appearance in output after launch stamps _harnessQuestionTicks, which
    /// delays or blocks typing and submitting the startup prompt.
    /// </summary>
    private static readonly byte[] HarnessQuestionMarker = "Trust and continue"u8.ToArray();
    /// <summary>
    /// Timing thresholds for the startup sequence; most are compared with differences of
    /// Environment.TickCount64 values in milliseconds, while several bound the races in
    /// WaitOrTimeoutAsync.
    /// </summary>
    private static readonly TimeSpan FirstOutputTimeout = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan HarnessUpTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ResizeQuietWindow = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan MinSettleDelay = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Hard cap used by DecidePaste: once this much time has passed since a wait began, the wait
    /// ends even if output or resizes never go quiet.
    /// </summary>
    private static readonly TimeSpan IdleCap = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PasteIdlePollInterval = TimeSpan.FromMilliseconds(40);
    private static readonly TimeSpan InputReadyTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan InputSettleDelay = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan CommandSubmitSettleDelay = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan DeliveryEchoTimeout = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan DeliveryEchoPollInterval = TimeSpan.FromMilliseconds(40);
    private static readonly TimeSpan LaunchGeometryTimeout = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan LaunchResizeQuietWindow = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Shell-prompt detection reports NotSeen after ShellPromptTimeout, and a prompt counts as
    /// quiet only after ShellQuietWindow without output.
    /// </summary>
    internal static readonly TimeSpan ShellPromptTimeout = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan ShellQuietWindow = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan ShellProbeSpacing = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan TerminalSizedTimeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// A reload counts against MaxRecoveryAttempts for RecoveryWindow; a pending reload blocks new
    /// ones and pauses the pty loops for at most RecoveryPendingTimeout.
    /// </summary>
    internal static readonly TimeSpan RecoveryWindow = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan RecoveryPendingTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RecoveryPausePollInterval = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan RecoveryRetryMargin = TimeSpan.FromSeconds(1);
    /// <summary>
    /// How long the one-row-off size is held before RestoreSizeAfterNudgeAsync puts the real size
    /// back.
    /// </summary>
    internal static readonly TimeSpan RepaintNudgeHold = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// A lone carriage return, the submit keystroke sent by SubmitEnter, SubmitAfterSettleAsync and
    /// the startup sequence.
    /// </summary>
    internal static readonly byte[] EnterBytes = { 13 };

    /// <summary>
    /// Program names treated as something the user works through rather than the launched harness;
    /// a foreground process matching one means the harness does not own the terminal or has
    /// returned to a shell. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> InteractiveShellsAndRelays = new(StringComparer.OrdinalIgnoreCase)
    {
        "sh", "dash", "fish", "nu", "tcsh", "csh", "elvish", "xonsh", "tmux", "screen", "zellij", "ssh", "mosh",
        "mosh-client", "docker", "podman", "nix", "nix-shell", "poetry"
    };

    /// <summary>
    /// Variable names removed from this process by RemoveInheritedEnvironment and blanked to empty
    /// strings in every spawned pty environment.
    /// </summary>
    internal static readonly string[] RunMarkers = { "ZENSAVEX_RUN_ID", "ZENSAVEX_RUN_EXEC", "ZENSAVEX_RUN_TOKEN", "ZENSAVEX_RUN_OUTBOX" };

    /// <summary>
    /// Resolved on first use, only when BuildPtyOptions is called without an explicit sessions
    /// root.
    /// </summary>
    private static readonly Lazy<string> DefaultFolderSessionsRoot =
        new(() => AgentGitEnvironment.SessionsRootFor(PlatformPaths.GetDefaultDataRoot()));

    /// <summary>
    /// Full page text, built once per process by BuildHtml and reused for every session and every
    /// reload.
    /// </summary>
    private static string? _htmlCache;

    private readonly NativeWebView _web;
    private readonly string _workingDir;
    /// <summary>
    /// Each is trimmed, or null when blank; a null startup command makes the startup sequence
    /// return without doing anything.
    /// </summary>
    private readonly string? _startupCommand;
    private readonly string? _startupArgumentCommand;
    private readonly string? _startupPrompt;
    private readonly bool _submitTypedPrompt;
    /// <summary>
    /// Multicast callback slot, swapped to null when fired so each registered handler runs once;
    /// changed only through AddCallback and FireOnce.
    /// </summary>
    private Action? _harnessStarted;
    private readonly Func<string, Task>? _openUrl;
    private readonly string? _windowsShell;
    private readonly string? _tabId;
    private readonly string? _claudeConfigDir;

    /// <summary>
    /// Cancelled by Dispose; the delays and both pty loops observe it, so disposal ends the
    /// background work.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Carries pty output from ReadLoopAsync, its only writer, to ConsumeOutputAsync, its only
    /// reader; being unbounded, TryWrite fails only once the writer has been completed.
    /// </summary>
    private readonly Channel<byte[]> _output =
        Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    /// <summary>
    /// Serializes writes to the pty stream, which come from page messages, drops and the startup
    /// sequence running after ConfigureAwait(false) on pool threads.
    /// </summary>
    private readonly object _writeLock = new();

    /// <summary>
    /// One-shot startup signals, each completed by ObserveStartupSignals or MarkTerminalSized and
    /// never reset; continuations run asynchronously, so completing one from the read loop does not
    /// run awaiting startup code inline.
    /// </summary>
    private readonly TaskCompletionSource _firstOutput = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _shellLineEditorUp = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _harnessAcceptsPaste = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _harnessInputReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _terminalSized = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Trailing bytes of earlier output kept per scanner, so each marker search sees the end of the
    /// previous read joined to the new one.
    /// </summary>
    private byte[] _scanTail = Array.Empty<byte>();
    private byte[] _altScreenScanTail = Array.Empty<byte>();
    private byte[] _shellLineEditorScanTail = Array.Empty<byte>();
    private byte[] _altScreenLeaveScanTail = Array.Empty<byte>();
    private byte[] _harnessQuestionScanTail = Array.Empty<byte>();
    private byte[] _echoScanTail = Array.Empty<byte>();

    /// <summary>
    /// Tick stamps from Environment.TickCount64; zero means the event has not happened yet, which
    /// HarnessAskedSince and MsFromStart rely on.
    /// </summary>
    private long _pasteCueTicks;
    private long _inputReadyTicks;
    /// <summary>
    /// Set once the paste-disable marker has been seen after launch; from then on ScanPasteReady
    /// accepts the enable marker.
    /// </summary>
    private bool _sawPasteDisable;
    private volatile bool _alternateScreenLeft;
    private volatile bool _watchAlternateScreenLeave;
    private long _harnessQuestionTicks;
    private long _userEnterTicks;
    private volatile bool _watchHarnessQuestion;
    private long _lastOutputTicks;
    /// <summary>
    /// Word that ObserveDeliveryEcho looks for in output while VerifyDeliveryAsync waits; null when
    /// no check is running.
    /// </summary>
    private volatile string? _echoNeedle;
    private volatile bool _echoSeen;
    private long _lastResizeTicks;
    private volatile Task<bool>? _promptGate;
    private volatile bool _harnessLaunched;
    /// <summary>
    /// Interlocked flags: _deferredLaunchRequested lets only the first LaunchDeferredAsync run, and
    /// _commandSubmitPending keeps one SubmitCommand in flight until its Enter is sent.
    /// </summary>
    private int _deferredLaunchRequested;
    private int _commandSubmitPending;
    private IPtyConnection? _pty;
    /// <summary>
    /// _navigated limits TryNavigate to one navigation per adapter; _sized records that the pty has
    /// received a real size from the page.
    /// </summary>
    private bool _webView2OffscreenRequested;
    private bool _navigated;
    private bool _sized;
    private bool _consumerStarted;
    private bool _disposed;
    /// <summary>
    /// Web view handle the macOS termination hook was installed on, or zero; released by
    /// UnregisterProcessTerminationHook.
    /// </summary>
    private nint _terminationHookWebView;
    /// <summary>
    /// Set by TriggerRecovery and cleared by OnNavigationCompleted; while set, both pty loops pause
    /// until the reload completes or RecoveryPendingTimeout has passed.
    /// </summary>
    private volatile bool _recoveryPending;
    private long _recoveryPendingSinceTicks;
    /// <summary>
    /// Limits the rate-limit warning to one log line until a reload succeeds again.
    /// </summary>
    private bool _recoveryGivenUp;
    /// <summary>
    /// Tells the next ApplyPtySize to force a size change, so the program in the pty sees a resize
    /// after the page was reloaded.
    /// </summary>
    private volatile bool _repaintNudgePending;
    /// <summary>
    /// Start ticks of recent reloads; trimmed to RecoveryWindow on each TriggerRecovery.
    /// </summary>
    private readonly List<long> _recoveryAttemptTicks = new();
    /// <summary>
    /// Last size sent to the pty, zero before the first resize.
    /// </summary>
    private int _lastPtyCols;
    private int _lastPtyRows;
    /// <summary>
    /// Size reported by the page before the pty was spawned, applied once by ApplyPendingPtySize.
    /// </summary>
    private int _pendingPtyCols;
    private int _pendingPtyRows;
    /// <summary>
    /// Bumped on every real resize, so a delayed nudge restore can tell that a newer resize has
    /// superseded it.
    /// </summary>
    private int _ptyResizeGeneration;

    public event EventHandler? ProcessExited;

    /// <summary>
    ///     Fires on the UI thread when the user types Escape or Ctrl+C into the terminal.
    /// </summary>
    public event EventHandler? InterruptKeyTyped;

    /// <summary>
    /// Normalizes the optional strings, subscribes to the web view's events and starts spawning the
    /// pty without waiting; navigation happens later, once an adapter exists or the control is
    /// loaded.
    /// </summary>
    public WebTerminalSession(NativeWebView web, string workingDir, string? startupCommand = null,
        string? startupPrompt = null, string? windowsShell = null, Func<string, Task>? openUrl = null,
        string? tabId = null, string? claudeConfigDir = null, Action? harnessStarted = null,
        string? argumentCommand = null, bool submitTypedPrompt = false)
    {
        _web = web;
        _workingDir = workingDir;
        _startupCommand = string.IsNullOrWhiteSpace(startupCommand) ? null : startupCommand.Trim();
        _startupArgumentCommand = string.IsNullOrWhiteSpace(argumentCommand) ? null : argumentCommand.Trim();
        _startupPrompt = string.IsNullOrWhiteSpace(startupPrompt) ? null : startupPrompt.Trim();
        _submitTypedPrompt = submitTypedPrompt;
        _harnessStarted = harnessStarted;
        _windowsShell = string.IsNullOrWhiteSpace(windowsShell) ? null : windowsShell.Trim();
        _openUrl = openUrl;
        _tabId = string.IsNullOrWhiteSpace(tabId) ? null : tabId;
        _claudeConfigDir = string.IsNullOrWhiteSpace(claudeConfigDir) ? null : claudeConfigDir.Trim();

        _web.EnvironmentRequested += OnEnvironmentRequested;
        _web.AdapterCreated += OnAdapterCreated;
        _web.AdapterDestroyed += OnAdapterDestroyed;
        _web.Loaded += OnWebLoaded;
        _web.NavigationStarted += OnNavigationStarted;
        _web.NavigationCompleted += OnNavigationCompleted;
        _web.WebMessageReceived += OnWebMessageReceived;

        // Not awaited: a spawn failure inside is turned into ProcessExited rather than propagated.
        _ = InitPtyAsync();
    }

    /// <summary>
    ///     The exact value of <see cref="WebView2OffscreenEnvVar"/> that opts in: any other value —
    ///     including the empty string, and "0" — leaves visual hosting in place.
    /// </summary>
    internal static bool IsWebView2OffscreenRequested(string? value) => value == "1";

    /// <summary>
    /// Runs before the web view's environment is created, so the user-data folder and offscreen
    /// choice have to be set here; non-Windows requests are left untouched.
    /// </summary>
    private void OnEnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        // On Windows, pin WebView2 to a data-root-derived user-data folder so the terminal web view
        // gets its own profile.
        if (e is WindowsWebView2EnvironmentRequestedEventArgs windows)
        {
            try
            {
                string userDataFolder = Path.Combine(PlatformPaths.GetDefaultDataRoot(), "webview2");
                Directory.CreateDirectory(userDataFolder);
                windows.UserDataFolder = userDataFolder;
            }
            catch
            {
                // Leave the runtime's default folder in place.
            }

            // The flag is remembered so OnAdapterCreated can log which hosting mode the package
            // actually chose.
            if (IsWebView2OffscreenRequested(System.Environment.GetEnvironmentVariable(WebView2OffscreenEnvVar)))
            {
                windows.ExperimentalOffscreen = true;
                _webView2OffscreenRequested = true;
            }
        }
    }

    /// <summary>
    /// Runs for each new native adapter, including after one was destroyed; warnings stay off here
    /// because the same two installs are repeated with warnings on after every completed
    /// navigation.
    /// </summary>
    private void OnAdapterCreated(object? sender, WebViewAdapterEventArgs e)
    {
        if (_webView2OffscreenRequested)
        {
            Log.Information(
                "Terminal WebView: {EnvVar}=1 requested WebView2 offscreen hosting; the package chose {Hosting} (runtime {Version})",
                WebView2OffscreenEnvVar, (_web.AdapterInfo as DetailedWebViewAdapterInfo)?.SupportedScenarios,
                _web.AdapterInfo?.Version);
        }

        NeutralizeNativeDragTarget(e.TryGetPlatformHandle(), warnIfUnresolved: false);
        InstallProcessTerminationHook(e.TryGetPlatformHandle(), warnIfUnresolved: false);
        TryNavigate();
    }

    /// <summary>
    ///     Fires when the native adapter is destroyed, for example when the native host is detached
    ///     from the visual tree. Clearing the navigation flag makes the next adapter creation
    ///     re-navigate.
    /// </summary>
    private void OnAdapterDestroyed(object? sender, WebViewAdapterEventArgs e)
    {
        _navigated = false;
        // The native navigation delegate goes away with the adapter; the next adapter re-installs the
        // web-content-process termination hook on its own delegate.
        UnregisterProcessTerminationHook();
        Log.Information("Terminal WebView: native adapter destroyed; the terminal page will be re-navigated when a new adapter appears");
    }

    /// <summary>
    ///     Fires whenever the native web view becomes part of a live visual tree, and retries the
    ///     navigation if it has not happened yet.
    /// </summary>
    private void OnWebLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        TryNavigate();
    }

    /// <summary>
    /// The guard is set before navigating and cleared only on failure, so each adapter gets one
    /// navigation and a failed attempt is retried by the next AdapterCreated or Loaded event.
    /// </summary>
    private void TryNavigate()
    {
        if (_navigated || _disposed)
        {
            return;
        }

        _navigated = true;
        try
        {
            _web.NavigateToString(BuildHtml(), BaseUri);
        }
        catch
        {
            // No native adapter to navigate with yet (the host is not attached or has no stable size).
            // Leave the guard clear so the next AdapterCreated/Loaded attempt retries rather than
            // stranding the tab on an empty web view.
            _navigated = false;
        }
    }

    /// <summary>
    ///     Neutralize the web view's native external-drop handling, so OS drags — files, folders, text,
    ///     web links — land on this terminal view's registered Avalonia drop handler. On Windows this
    ///     disables WebView2's external drop; on macOS it reroutes WKWebView's drag handling.
    /// </summary>
    private void NeutralizeNativeDragTarget(IPlatformHandle? handle, bool warnIfUnresolved)
    {
        if (_disposed)
        {
            return;
        }

        // Windows and macOS each have their own interop; other platforms keep the web view's
        // default drop behaviour.
        if (OperatingSystem.IsWindows())
        {
            DisableWebView2ExternalDrop(handle, warnIfUnresolved);
            return;
        }

        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            var result = MacWebViewDragInterop.NeutralizeDragRouting(handle);
            // A null result means the WKWebView handle could not be resolved; an outcome that
            // changed nothing is not logged.
            if (result is { } outcome)
            {
                if (outcome.HitTestOverridden || outcome.AvaloniaViewTypesRegistered)
                {
                    Log.Information(
                        "Terminal WebView: drop routing neutralized (hitTest override installed: {Override}, {Count} drag types unregistered, OS drag types registered on the Avalonia view: {Ancestor}); OS drags now route to the managed drop handlers",
                        outcome.HitTestOverridden, outcome.Ancestors, outcome.AvaloniaViewTypesRegistered);
                }
            }
            else if (warnIfUnresolved)
            {
                Log.Warning("Terminal WebView: could not resolve the WKWebView native handle; Finder drops onto the terminal may not work");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Terminal WebView: failed to neutralize native drag routing; Finder drops onto the terminal may not work");
        }
    }

    /// <summary>
    ///     Disable WebView2's built-in drag-and-drop of external content on this web view's controller,
    ///     so OS drags — files, folders, text, web links — land on this terminal view's registered
    ///     Avalonia drop handler instead of WebView2 navigating to dropped content.
    /// </summary>
    private void DisableWebView2ExternalDrop(IPlatformHandle? handle, bool warnIfUnresolved)
    {
        try
        {
            var result = WindowsWebViewDragInterop.DisableExternalDrop(handle);
            // Only true counts as success; the warning reports HasValue, which tells a resolved
            // handle with a false result apart from no result at all.
            if (result == true)
            {
                Log.Information(
                    "Terminal WebView: external drops disabled on the WebView2 controller; OS drags now route to the managed drop handlers");
            }
            else if (warnIfUnresolved)
            {
                Log.Warning(
                    "Terminal WebView: could not disable external drops on the WebView2 controller (handle resolved: {Resolved}); file drops fall back to the cancelled-navigation harvest",
                    result.HasValue);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Terminal WebView: failed to disable WebView2 external drops; file drops fall back to the cancelled-navigation harvest");
        }
    }

    /// <summary>
    ///     On macOS, hooks the WKWebView's navigation delegate so a terminated web content process
    ///     reloads the page. Other platforms rely on the output pump's InvokeScript-failure detector.
    /// </summary>
    private void InstallProcessTerminationHook(IPlatformHandle? handle, bool warnIfUnresolved)
    {
        if (!OperatingSystem.IsMacOS() || _disposed)
        {
            return;
        }

        try
        {
            // The callback fires inside the native termination path, so
            // OnWebContentProcessTerminated only posts work to the UI thread.
            var result = MacWebViewProcessTerminationInterop.Install(handle, OnWebContentProcessTerminated);
            if (result is { } hooked)
            {
                var (status, installedWebView) = hooked;
                // A NoDelegate result installed nothing, so its handle is not stored and nothing
                // is unregistered later.
                if (status != MacWebViewProcessTerminationInterop.InstallResult.NoDelegate)
                {
                    _terminationHookWebView = installedWebView;
                }

                switch (status)
                {
                    case MacWebViewProcessTerminationInterop.InstallResult.Installed:
                        Log.Information("Terminal WebView: web-content-process termination hook installed on the navigation delegate; a crashed page now reloads automatically");
                        break;
                    case MacWebViewProcessTerminationInterop.InstallResult.NoDelegate when warnIfUnresolved:
                        Log.Warning("Terminal WebView: the WKWebView has no navigation delegate to hook; a crashed page recovers only via the output-pump detector");
                        break;
                }
            }
            else if (warnIfUnresolved)
            {
                Log.Warning("Terminal WebView: could not resolve the WKWebView native handle; a crashed page recovers only via the output-pump detector");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Terminal WebView: failed to install the web-content-process termination hook; a crashed page recovers only via the output-pump detector");
        }
    }

    /// <summary>
    ///     Releases the stored termination-hook handle. No-op off macOS or when none was installed.
    /// </summary>
    private void UnregisterProcessTerminationHook()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        // The field is cleared before unregistering, so a second call, such as Dispose after
        // OnAdapterDestroyed, finds zero and returns.
        var webView = _terminationHookWebView;
        _terminationHookWebView = IntPtr.Zero;
        if (webView == IntPtr.Zero)
        {
            return;
        }

        try
        {
            MacWebViewProcessTerminationInterop.Unregister(webView);
        }
        catch
        {
            // Best effort — the handle is gone either way.
        }
    }

    /// <summary>
    ///     The web content process backing this web view was terminated; the web view is blank and
    ///     unresponsive while the adapter stays alive, so no adapter-level event fires. Posted to the
    ///     UI thread and routed through the rate-limited recovery reload.
    /// </summary>
    private void OnWebContentProcessTerminated()
    {
        // Post, not Send: let the UI thread finish the current native event before the page is
        // reloaded from inside the native termination callback.
        Dispatcher.UIThread.Post(() => TriggerRecovery("web content process terminated"));
    }

    /// <summary>
    /// Runs on the UI thread and reloads the page unless a reload is already pending or the rate
    /// limit is hit. Example with 3 attempts per 5 minutes: reloads at 0 s, 60 s and 120 s go
    /// ahead, a crash at 180 s counts 3 recent attempts and is refused, and one at 301 s counts 2
    /// and reloads.
    /// </summary>
    private void TriggerRecovery(string reason)
    {
        if (_disposed)
        {
            return;
        }

        long now = Environment.TickCount64;
        // Old attempts are dropped first, so after a reload is added the list holds at most
        // MaxRecoveryAttempts entries.
        _recoveryAttemptTicks.RemoveAll(t => now - t >= (long)RecoveryWindow.TotalMilliseconds);
        switch (DecideRecovery(now, _recoveryAttemptTicks, _recoveryPending,
                    Volatile.Read(ref _recoveryPendingSinceTicks), MaxRecoveryAttempts, RecoveryWindow,
                    RecoveryPendingTimeout))
        {
            case RecoveryDecision.Ignore:
                return;
            case RecoveryDecision.RateLimited:
                // Logged once per run of failures; OnNavigationCompleted clears _recoveryGivenUp
                // after a later successful reload.
                if (!_recoveryGivenUp)
                {
                    _recoveryGivenUp = true;
                    Log.Warning(
                        "Terminal WebView: the terminal page crashed {Count} times within {Window}; giving up automatic recovery ({Reason})",
                        _recoveryAttemptTicks.Count, RecoveryWindow, reason);
                }

                return;
            default:
                // The pending stamp and flag are set before navigating so both pty loops pause at
                // once, and the nudge flag makes the page's next ready message resize the pty even
                // at an unchanged size.
                _recoveryAttemptTicks.Add(now);
                Volatile.Write(ref _recoveryPendingSinceTicks, now);
                _recoveryPending = true;
                _repaintNudgePending = true;
                Log.Warning("Terminal WebView: terminal page is dead ({Reason}); reloading it (attempt {Attempt} of {Max})",
                    reason, _recoveryAttemptTicks.Count, MaxRecoveryAttempts);
                _navigated = false;
                TryNavigate();
                // Passes this attempt's stamp so only this attempt's timer can retry it.
                _ = RetryRecoveryAfterTimeoutAsync(now);
                return;
        }
    }

    /// <summary>
    /// Waits one margin past RecoveryPendingTimeout so DecideRecovery no longer ignores the attempt
    /// as pending; a stamp mismatch means a newer attempt owns the retry, and a cleared flag means
    /// the reload finished.
    /// </summary>
    private async Task RetryRecoveryAfterTimeoutAsync(long pendingSince)
    {
        try
        {
            await Task.Delay(RecoveryPendingTimeout + RecoveryRetryMargin, _cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed || !_recoveryPending)
            {
                return;
            }

            if (Volatile.Read(ref _recoveryPendingSinceTicks) != pendingSince)
            {
                return;
            }

            TriggerRecovery("recovery reload never completed");
        });
    }

    /// <summary>
    /// After every navigation, recovery reloads included, the drag and termination hooks are
    /// reinstalled with warnings on, recovery state is cleared, the output consumer is started, and
    /// the page is focused and refit.
    /// </summary>
    private void OnNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        NeutralizeNativeDragTarget(_web.TryGetPlatformHandle(), warnIfUnresolved: true);
        InstallProcessTerminationHook(_web.TryGetPlatformHandle(), warnIfUnresolved: true);
        if (_recoveryPending)
        {
            _recoveryPending = false;
            _recoveryGivenUp = false;
            Log.Information("Terminal WebView: terminal page reloaded after a crash; output resumes");
        }

        // The consumer writes through window.zensavexTerm, which exists only after the page has
        // loaded, so it starts here or on the page's ready message.
        EnsureConsumerStarted();
        _ = _web.InvokeScript("window.zensavexTerm && window.zensavexTerm.focus()");
        Refit();
    }

    public void Refit()
    {
        if (_disposed)
        {
            return;
        }

        _ = _web.InvokeScript("window.zensavexTerm && window.zensavexTerm.refit && window.zensavexTerm.refit()");
    }

    /// <summary>
    /// Spawns the shell at 80x24 and then applies any size the page reported during the spawn; a
    /// spawn failure is reported as ProcessExited on the UI thread, so owners see the same event
    /// either way.
    /// </summary>
    private async Task InitPtyAsync()
    {
        try
        {
            _pty = await PtyProvider.SpawnAsync(
                BuildPtyOptions(_workingDir, 80, 24, _windowsShell, _tabId, _claudeConfigDir), _cts.Token);
        }
        catch
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed)
                {
                    ProcessExited?.Invoke(this, EventArgs.Empty);
                }
            });
            return;
        }

        // Raised on the UI thread and suppressed once the session is disposed.
        _pty.ProcessExited += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (!_disposed)
            {
                ProcessExited?.Invoke(this, EventArgs.Empty);
            }
        });

        // ApplyPendingPtySize runs on the UI thread, inline when the continuation is already
        // there.
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyPendingPtySize();
        }
        else
        {
            Dispatcher.UIThread.Post(ApplyPendingPtySize);
        }

        // Neither is awaited; the read loop feeds the channel, which ConsumeOutputAsync drains
        // only after the page has loaded.
        _ = ReadLoopAsync(_pty.ReaderStream, _cts.Token);
        _ = RunStartupSequenceAsync();
    }

    private void ApplyPendingPtySize()
    {
        if (_disposed || TakePendingPtySize(ref _pendingPtyCols, ref _pendingPtyRows) is not { } size)
        {
            return;
        }

        var (cols, rows) = size;
        ApplyPtySize(cols, rows);
        _sized = true;
    }

    /// <summary>
    /// Returns the stored size and clears it so it is applied once; a zero or negative dimension
    /// means none was stored. Example: pending 120 and 40 return (120, 40) and leave 0 and 0
    /// behind.
    /// </summary>
    internal static (int Cols, int Rows)? TakePendingPtySize(ref int pendingCols, ref int pendingRows)
    {
        if (pendingCols <= 0 || pendingRows <= 0)
        {
            return null;
        }

        var size = (pendingCols, pendingRows);
        pendingCols = 0;
        pendingRows = 0;
        return size;
    }

    /// <summary>
    /// Returns at once when no reload is pending; otherwise polls every RecoveryPausePollInterval
    /// until the reload completes, the session ends or RecoveryPendingTimeout has passed since the
    /// reload began.
    /// </summary>
    private async Task PauseWhileRecoveryPendingAsync(CancellationToken ct)
    {
        while (_recoveryPending && !_disposed && !ct.IsCancellationRequested &&
               Environment.TickCount64 - Volatile.Read(ref _recoveryPendingSinceTicks) <
               (long)RecoveryPendingTimeout.TotalMilliseconds)
        {
            await Task.Delay(RecoveryPausePollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads pty output into one reused 16 KiB buffer, copies each read into its own array because
    /// the next read overwrites the buffer, stamps the output time, queues the copy and then scans
    /// it for startup markers. A read of zero means the pty closed; completing the writer in
    /// finally lets the consumer drain what is queued and stop.
    /// </summary>
    private async Task ReadLoopAsync(Stream reader, CancellationToken ct)
    {
        var buffer = new byte[16384];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // While a reload is pending nothing is read, so output waits in the pty instead of
                // being written to a dead page.
                await PauseWhileRecoveryPendingAsync(ct).ConfigureAwait(false);
                int read = await reader.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }

                var slice = new byte[read];
                Array.Copy(buffer, slice, read);
                Volatile.Write(ref _lastOutputTicks, Environment.TickCount64);
                // TryWrite on this unbounded channel fails only after completion, which Dispose
                // performs.
                if (!_output.Writer.TryWrite(slice))
                {
                    break;
                }

                // Scanning after queuing means a signal is completed only once the bytes that
                // raised it are already queued.
                ObserveStartupSignals(slice);
            }
        }
        catch
        {
            // The pty closed or the session is being disposed.
        }
        finally
        {
            _output.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Drains the channel in batches, joins each batch into one array and writes it to the page in
    /// a single script call on the UI thread, awaiting each call so batches stay in order. A failed
    /// call drops its batch; the count of consecutive failures drives logging and recovery requests
    /// and resets on the next success.
    /// </summary>
    private async Task ConsumeOutputAsync(CancellationToken ct)
    {
        var reader = _output.Reader;
        int consecutiveInvokeFailures = 0;
        try
        {
            while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                await PauseWhileRecoveryPendingAsync(ct).ConfigureAwait(false);
                int total = 0;
                var parts = new List<byte[]>();
                while (total < MaxBatchBytes && reader.TryRead(out var part))
                {
                    parts.Add(part);
                    total += part.Length;
                }

                if (total == 0)
                {
                    continue;
                }

                // A single part is sent as is, without copying.
                var batch = parts.Count == 1 ? parts[0] : Concat(parts, total);
                string js = BuildWriteScript(batch);
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (!_disposed)
                        {
                            await _web.InvokeScript(js);
                        }
                    }).ConfigureAwait(false);
                    consecutiveInvokeFailures = 0;
                }
                catch (Exception ex)
                {
                    // Failures caused by disposal end the loop quietly instead of counting toward
                    // recovery.
                    if (ct.IsCancellationRequested || _disposed)
                    {
                        return;
                    }

                    consecutiveInvokeFailures++;
                    if (ShouldReportInvokeFailure(consecutiveInvokeFailures, InvokeFailureLogEvery))
                    {
                        Log.Warning(ex,
                            "Terminal WebView: InvokeScript failed ({Count} consecutive); terminal output is being dropped until the page recovers",
                            consecutiveInvokeFailures);
                    }

                    // Example with threshold 3: failures 3, 6 and 9 each post a recovery request,
                    // and TriggerRecovery ignores those arriving while a reload is still pending.
                    if (ShouldTriggerRecoveryFromInvokeFailures(consecutiveInvokeFailures, InvokeFailureRecoveryThreshold))
                    {
                        Dispatcher.UIThread.Post(() => TriggerRecovery("InvokeScript failed repeatedly"));
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Dispatches page messages by type; ParseMessage turns an unreadable body into an empty type,
    /// which matches no case and is ignored like any unknown type.
    /// </summary>
    private void OnWebMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        var message = ParseMessage(e.Body);
        switch (message.Type)
        {
            case "input":
            {
                // Keystrokes arrive base64-encoded; malformed data and failed pty writes are
                // dropped without raising events.
                if (string.IsNullOrEmpty(message.DataB64))
                {
                    return;
                }

                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(message.DataB64);
                }
                catch (FormatException)
                {
                    return;
                }

                if (!WriteInput(bytes))
                {
                    return;
                }

                // Only a chunk that is exactly one escape byte or one Ctrl+C byte raises
                // InterruptKeyTyped; a multi-byte escape sequence such as an arrow key does not.
                if (IsInterruptKey(bytes))
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!_disposed)
                        {
                            InterruptKeyTyped?.Invoke(this, EventArgs.Empty);
                        }
                    });
                }

                // While a harness question is watched, any chunk containing a carriage return
                // counts as the user answering; AwaitHarnessQuestionAnsweredAsync compares this
                // stamp with the question's.
                if (_watchHarnessQuestion && Array.IndexOf(bytes, (byte)13) >= 0)
                {
                    Volatile.Write(ref _userEnterTicks, Environment.TickCount64);
                }

                return;
            }
            case "resize":
                // Zero or negative sizes are ignored; a valid size goes to the pty and also stamps
                // the resize time that the settle waits measure quiet from.
                if (message.Cols > 0 && message.Rows > 0)
                {
                    ApplyPtySize(message.Cols, message.Rows);
                    MarkTerminalSized();
                }

                return;
            case "paste":
                _ = HandlePasteAsync();
                return;
            case "ready":
                OnReady(message.Cols, message.Rows);
                return;
            case "openLink":
            {
                string? url = message.Url;
                // The link opener runs on the UI thread, and its failures are swallowed.
                if (!string.IsNullOrEmpty(url) && _openUrl is { } open)
                {
                    Dispatcher.UIThread.Post(async () =>
                    {
                        try
                        {
                            await open(url);
                        }
                        catch
                        {
                            // Opening a link is best effort.
                        }
                    });
                }

                return;
            }
        }
    }

    /// <summary>
    /// Keeps the web view on the generated page: every navigation ClassifyNavigation does not allow
    /// is cancelled, and a file URL or a foreign http(s) URL becomes terminal input instead.
    /// </summary>
    private void OnNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        var decision = ClassifyNavigation(e.Request, BaseUri);
        if (decision == NavigationDecision.Allow)
        {
            return;
        }

        e.Cancel = true;
        switch (decision)
        {
            case NavigationDecision.CancelAndInsertFilePath:
                // A dropped file's local path is quoted for the host shell and written straight to
                // the pty with a trailing space, so consecutive drops stay separate arguments.
                string quoted = QuotePathForTerminalInsert(e.Request.LocalPath, OperatingSystem.IsWindows());
                WriteInput(Encoding.UTF8.GetBytes(quoted + " "));
                FocusTerminal();
                return;
            case NavigationDecision.CancelAndPasteText:
                // Web addresses go through the page's paste function rather than raw pty input.
                PasteIntoTerminal(e.Request.AbsoluteUri + " ");
                FocusTerminal();
                return;
        }
    }

    /// <summary>
    /// Sends text through the page's paste function on the UI thread; a failed call, such as during
    /// a reload, loses the text.
    /// </summary>
    private void PasteIntoTerminal(string text)
    {
        if (_disposed)
        {
            return;
        }

        string js = BuildPasteScript(text);
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                if (!_disposed)
                {
                    await _web.InvokeScript(js);
                }
            }
            catch
            {
                // The page may be reloading; the paste is dropped.
            }
        });
    }

    /// <summary>
    /// Focuses both the native control and the terminal inside the page, posted to the UI thread so
    /// it also works when called from elsewhere.
    /// </summary>
    private void FocusTerminal()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }

            _web.Focus();
            _ = _web.InvokeScript("window.zensavexTerm && window.zensavexTerm.focus()");
        });
    }

    /// <summary>
    /// Writes the quoted paths straight to the pty as typed input rather than through the page's
    /// paste; an empty list writes nothing.
    /// </summary>
    public void InsertDroppedPaths(IReadOnlyList<string> paths)
    {
        if (_disposed)
        {
            return;
        }

        string insert = BuildDropInsert(paths, OperatingSystem.IsWindows());
        if (insert.Length == 0)
        {
            return;
        }

        WriteInput(Encoding.UTF8.GetBytes(insert));
        FocusTerminal();
    }

    public void InsertDroppedText(string text)
    {
        if (_disposed || string.IsNullOrEmpty(text))
        {
            return;
        }

        PasteIntoTerminal(text);
        FocusTerminal();
    }

    /// <summary>
    /// Returns false when disposed, before the pty exists or when the write fails.
    /// </summary>
    public bool SubmitEnter() => !_disposed && WriteInput(EnterBytes);

    internal bool IsHarnessInputReady => _harnessInputReady.Task.IsCompleted;

    /// <summary>
    /// Types a command into the harness and submits it once the terminal settles. Refuses blank
    /// text, a harness whose input-ready marker has not been seen, and a second command while the
    /// first one's Enter is still pending; the pending flag is released after a failed write or
    /// after the Enter.
    /// </summary>
    public bool SubmitCommand(string command)
    {
        if (_disposed)
        {
            return false;
        }

        string? trimmed = command?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return false;
        }

        if (!IsHarnessInputReady)
        {
            return false;
        }

        if (Interlocked.Exchange(ref _commandSubmitPending, 1) == 1)
        {
            return false;
        }

        // BuildTypedInput turns line breaks into MetaEnter, so the only bare carriage return sent
        // is the separate Enter after the settle delay.
        if (!WriteInput(BuildTypedInput(trimmed)))
        {
            Volatile.Write(ref _commandSubmitPending, 0);
            return false;
        }

        _ = SubmitAfterSettleAsync();
        return true;
    }

    private async Task SubmitAfterSettleAsync()
    {
        try
        {
            // Waits until no resize for ResizeQuietWindow and at least CommandSubmitSettleDelay
            // since typing, or until IdleCap, before sending Enter.
            await WaitForResizeQuietAsync(CommandSubmitSettleDelay).ConfigureAwait(false);
            if (_disposed)
            {
                return;
            }

            WriteInput(EnterBytes);
        }
        finally
        {
            Volatile.Write(ref _commandSubmitPending, 0);
        }
    }

    /// <summary>
    /// Answers the page's paste request: reads clipboard text on the UI thread, then hands it back
    /// to the page's paste function; an empty clipboard or any failure pastes nothing.
    /// </summary>
    private async Task HandlePasteAsync()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            string? text = await Dispatcher.UIThread.InvokeAsync<string?>(async () =>
            {
                var clipboard = TopLevel.GetTopLevel(_web)?.Clipboard;
                return clipboard == null ? null : await clipboard.TryGetTextAsync();
            });
            if (string.IsNullOrEmpty(text) || _disposed)
            {
                return;
            }

            string js = BuildPasteScript(text);
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (!_disposed)
                {
                    await _web.InvokeScript(js);
                }
            });
        }
        catch
        {
            // Clipboard access or the page call failed; the paste is dropped.
        }
    }

    /// <summary>
    /// Handles the page's ready message, sent on each load including reloads. The first valid size
    /// is applied once, and after a reload with a nudge pending it is applied again so ApplyPtySize
    /// can nudge; _sized stays false while the pty is unspawned, because the size was only stored
    /// as pending.
    /// </summary>
    private void OnReady(int cols, int rows)
    {
        if (cols > 0 && rows > 0)
        {
            if (!_sized)
            {
                ApplyPtySize(cols, rows);
                _sized = _pty != null;
            }
            else if (_repaintNudgePending)
            {
                ApplyPtySize(cols, rows);
            }

            MarkTerminalSized();
        }

        // EnsureConsumerStarted is idempotent, so whichever of this message and
        // NavigationCompleted comes first starts the consumer.
        EnsureConsumerStarted();
    }

    /// <summary>
    /// Before the pty exists the size is only stored as pending. Otherwise a pending nudge is
    /// consumed first, repeated sizes without a nudge are skipped, and a nudge resizes to a
    /// neighbouring row count and schedules the real size. Example: last 120x40 and a reload
    /// reports 120x40, so the pty goes to 120x39 and back to 120x40 after RepaintNudgeHold.
    /// </summary>
    private void ApplyPtySize(int cols, int rows)
    {
        if (_pty == null)
        {
            _pendingPtyCols = cols;
            _pendingPtyRows = rows;
            return;
        }

        bool nudge = false;
        if (_repaintNudgePending)
        {
            _repaintNudgePending = false;
            nudge = NeedsRepaintNudge(cols, rows, _lastPtyCols, _lastPtyRows);
        }

        if (IsRedundantPtyResize(nudge, cols, rows, _lastPtyCols, _lastPtyRows))
        {
            return;
        }

        // Taken for both kinds of resize, so any later resize cancels an older nudge's restore.
        int generation = Interlocked.Increment(ref _ptyResizeGeneration);
        try
        {
            if (nudge)
            {
                var (nudgeCols, nudgeRows) = RepaintNudgeSize(cols, rows);
                _pty?.Resize(nudgeCols, nudgeRows);
                Log.Information("Terminal WebView: repaint nudge applied after page reload ({Cols}x{Rows})", cols, rows);
                _ = RestoreSizeAfterNudgeAsync(cols, rows, generation);
            }
            else
            {
                _pty?.Resize(cols, rows);
            }
        }
        catch
        {
            // The pty may have exited.
        }

        // Recorded as the real size even during a nudge or a failed resize, so the next identical
        // report is treated as redundant.
        _lastPtyCols = cols;
        _lastPtyRows = rows;
    }

    /// <summary>
    /// Restores the real size after the hold unless the session ended or another ApplyPtySize has
    /// run since, in which case that later size already stands.
    /// </summary>
    private async Task RestoreSizeAfterNudgeAsync(int cols, int rows, int generation)
    {
        try
        {
            await Task.Delay(RepaintNudgeHold, _cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_disposed || generation != Volatile.Read(ref _ptyResizeGeneration))
        {
            return;
        }

        try
        {
            _pty?.Resize(cols, rows);
        }
        catch
        {
            // The pty may have exited.
        }
    }

    private Task RunStartupSequenceAsync() =>
        RunStartupBodyAsync(_startupCommand, _startupArgumentCommand, _startupPrompt, _submitTypedPrompt, deferred: false);

    /// <summary>
    /// Launches a command in the fresh shell and optionally delivers a prompt to it. In order it
    /// waits for first output, lets the geometry settle, checks on non-Windows that the shell is at
    /// its prompt when the choice matters, picks between the argument command and typing, types the
    /// launch line, waits for the harness cues, then types, verifies and maybe submits the prompt.
    /// Most awaits are followed by a disposal check, and the scan flags are cleared on the way out.
    /// </summary>
    private async Task RunStartupBodyAsync(string? command, string? argumentCommand, string? prompt,
        bool submitTypedPrompt, bool deferred)
    {
        if (command == null)
        {
            return;
        }

        long start = Environment.TickCount64;
        // The result is ignored: after FirstOutputTimeout the sequence goes on without output.
        await WaitOrTimeoutAsync(_firstOutput.Task, FirstOutputTimeout).ConfigureAwait(false);
        if (_disposed)
        {
            return;
        }

        long shellReady = Environment.TickCount64;
        await SettleTerminalGeometryAsync().ConfigureAwait(false);
        if (_disposed)
        {
            return;
        }

        long geometrySettled = Environment.TickCount64;
        bool isWindows = OperatingSystem.IsWindows();
        int shellPid = ShellPid();
        var readiness = ShellReadiness.NotChecked;
        ForegroundProcess? launchForeground = null;
        long shellAtPrompt = 0;
        // Readiness is checked only on non-Windows and only when an argument command may replace
        // typing or a typed prompt may be submitted; otherwise it stays NotChecked.
        if (!isWindows && (argumentCommand != null || (prompt != null && submitTypedPrompt)))
        {
            (readiness, launchForeground) = await AwaitShellAtPromptAsync(shellPid).ConfigureAwait(false);
            if (_disposed)
            {
                return;
            }

            shellAtPrompt = Environment.TickCount64;
            // A line-editor cue carries no foreground process, so one probe is taken here for the
            // command-line decision and the later ownership check.
            if (readiness == ShellReadiness.LineEditor)
            {
                launchForeground = await ProbeForegroundAsync(shellPid).ConfigureAwait(false);
            }

            if (_disposed)
            {
                return;
            }
        }

        string placement = PlainCommandPlacement;
        if (argumentCommand != null)
        {
            // With the argument form the prompt travels on the command line and nothing is typed
            // later; otherwise the harness-started callbacks fire now, before the launch line is
            // typed.
            var decision = DecideCommandLinePrompt(isWindows, shellPid, readiness, launchForeground);
            placement = decision.Description;
            if (decision.UseArgument)
            {
                command = argumentCommand;
                prompt = null;
            }
            else
            {
                NotifyHarnessStarted();
            }
        }

        // From here ObserveStartupSignals stops looking for the shell's line editor and starts the
        // harness scans; the leave and question scans run only when there is a prompt.
        _harnessLaunched = true;
        _watchAlternateScreenLeave = prompt != null;
        _watchHarnessQuestion = prompt != null;
        try
        {
            // On Windows the launch line is prefixed with the shell's clear command, for example
            // "cls & " before the command under cmd.
            WriteInput(BuildLaunchInput(isWindows
                ? WithWindowsClearPrefix(command, TerminalShell.FlavorOf(TerminalShell.ResolveShellApp(_windowsShell)))
                : command));
            long commandTyped = Environment.TickCount64;
            _promptGate = AwaitPromptWindowAsync();
            bool harnessUp = await _promptGate.ConfigureAwait(false);
            if (_disposed)
            {
                return;
            }

            if (prompt == null)
            {
                LogStartup(commandTyped, 0, StartupPromptOutcome.NoPrompt);
                return;
            }

            // No paste-ready cue within HarnessUpTimeout: the prompt is inserted as one line with
            // no carriage return and left unsubmitted.
            if (!harnessUp)
            {
                WriteInput(BuildRawInsert(prompt));
                LogStartup(commandTyped, Environment.TickCount64, StartupPromptOutcome.RawInsert);
                return;
            }

            // Any nonzero stamp means a question was seen since launch; the prompt then waits for
            // the user to answer, and if the harness goes away instead, nothing is typed.
            bool questionUnanswered = HarnessAskedSince(Volatile.Read(ref _harnessQuestionTicks), 0);
            if (questionUnanswered)
            {
                questionUnanswered = !await AwaitHarnessQuestionAnsweredAsync(isWindows, shellPid).ConfigureAwait(false);
            }

            if (questionUnanswered)
            {
                LogStartup(commandTyped, 0,
                    _disposed ? StartupPromptOutcome.Disposed : StartupPromptOutcome.HarnessGone);
                return;
            }

            byte[] typed = BuildTypedPromptInput(prompt);
            long typingStarted = Environment.TickCount64;
            WriteInput(typed);
            long promptTyped = Environment.TickCount64;
            // Only EchoSeen survives the gates below to be submitted: the launch must allow
            // submitting, the harness must still own the terminal, and no question may have
            // appeared since typing began.
            var outcome = await VerifyDeliveryAsync(prompt, typed, typingStarted).ConfigureAwait(false);
            outcome = GateOnSubmitPermission(outcome, submitTypedPrompt);
            ForegroundProcess? enterForeground = null;
            if (ShouldSubmitTypedPrompt(outcome))
            {
                await WaitForResizeQuietAsync(CommandSubmitSettleDelay).ConfigureAwait(false);
                if (!_disposed)
                {
                    var (harnessOwns, foreground) =
                        await HarnessOwnsTerminalNowAsync(isWindows, shellPid, launchForeground).ConfigureAwait(false);
                    enterForeground = foreground;
                    outcome = GateOnHarnessOwnership(outcome, harnessOwns);
                    outcome = GateOnHarnessQuestion(outcome,
                        HarnessAskedSince(Volatile.Read(ref _harnessQuestionTicks), typingStarted));
                }

                if (_disposed)
                {
                    outcome = StartupPromptOutcome.Disposed;
                }
                else if (ShouldSubmitTypedPrompt(outcome))
                {
                    WriteInput(EnterBytes);
                }
            }

            LogStartup(commandTyped, promptTyped, outcome, enterForeground);
        }
        finally
        {
            _watchAlternateScreenLeave = false;
            _watchHarnessQuestion = false;
        }

        // Logs one line of timings measured from the start of this body; stamps that were never
        // set appear as null through MsFromStart.
        void LogStartup(long commandTyped, long promptTicks, StartupPromptOutcome delivery,
            ForegroundProcess? enterForeground = null)
        {
            string description = enterForeground is { } foreground
                ? DescribeStartupPrompt(delivery) + " (foreground at the Enter: " + ProgramName(foreground.Command) + ")"
                : DescribeStartupPrompt(delivery);
            Log.Information(
                "Terminal startup ({Launch}), ms from start: shell ready {ShellMs}, geometry settled {GeometryMs}, shell prompt {PromptReadyMs} ({Readiness}), command typed {CommandMs}, bracketed paste {PasteCueMs}, alternate screen {AltScreenMs}, prompt typed {PromptMs}; {Placement}; delivery: {Delivery}",
                deferred ? "deferred launch" : "launch at spawn",
                shellReady - start,
                geometrySettled - start,
                MsFromStart(shellAtPrompt),
                DescribeShellReadiness(readiness),
                commandTyped - start,
                MsFromStart(Volatile.Read(ref _pasteCueTicks)),
                MsFromStart(Volatile.Read(ref _inputReadyTicks)),
                MsFromStart(promptTicks),
                placement,
                description);
        }

        long? MsFromStart(long ticks) => ticks != 0 ? ticks - start : null;
    }

    /// <summary>
    /// Zero when the pty is missing or its process id cannot be read; callers pass it on to probes
    /// and comparisons unchanged.
    /// </summary>
    private int ShellPid()
    {
        try
        {
            return _pty?.Pid ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Runs the foreground probe on the thread pool instead of on the caller's thread.
    /// </summary>
    private static Task<ForegroundProcess?> ProbeForegroundAsync(int shellPid) =>
        Task.Run(() => TerminalShell.ProbeForeground(shellPid));

    /// <summary>
    /// Windows skips the probe, so ownership there rests on the alternate-screen cues alone.
    /// </summary>
    private async Task<(bool HarnessOwns, ForegroundProcess? Foreground)> HarnessOwnsTerminalNowAsync(
        bool isWindows, int shellPid, ForegroundProcess? launchForeground)
    {
        ForegroundProcess? foreground = isWindows ? null : await ProbeForegroundAsync(shellPid).ConfigureAwait(false);
        return (HarnessOwnsTerminal(isWindows, shellPid, launchForeground?.ProcessGroupId, foreground,
            IsHarnessInputReady, _alternateScreenLeft), foreground);
    }

    /// <summary>
    /// Waits for an Enter typed after the latest question, then for output and resizes to go quiet,
    /// and decides. The answer counts only if the alternate screen was not left, the foreground on
    /// non-Windows is neither the shell itself nor a shell or relay, and no newer question arrived
    /// meanwhile; a newer question loops back to wait for another Enter.
    /// </summary>
    private async Task<bool> AwaitHarnessQuestionAnsweredAsync(bool isWindows, int shellPid)
    {
        while (!_disposed)
        {
            if (Volatile.Read(ref _userEnterTicks) <= Volatile.Read(ref _harnessQuestionTicks))
            {
                try
                {
                    await Task.Delay(PasteIdlePollInterval, _cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }

                continue;
            }

            await WaitForInputIdleAsync(Environment.TickCount64).ConfigureAwait(false);
            if (_disposed || _alternateScreenLeft)
            {
                return false;
            }

            if (!isWindows && await ProbeForegroundAsync(shellPid).ConfigureAwait(false) is { } job &&
                (job.ProcessGroupId == shellPid || IsInteractiveShellOrRelay(job.Command)))
            {
                return false;
            }

            if (Volatile.Read(ref _userEnterTicks) > Volatile.Read(ref _harnessQuestionTicks))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Polls every PasteIdlePollInterval until DecideShellReadiness stops returning Waiting.
    /// Foreground probes are taken only while the line-editor cue is missing and output has been
    /// quiet for ShellQuietWindow, at most one per ShellProbeSpacing.
    /// </summary>
    private async Task<(ShellReadiness Readiness, ForegroundProcess? Foreground)> AwaitShellAtPromptAsync(int shellPid)
    {
        long start = Environment.TickCount64;
        ForegroundProcess? earlier = null;
        long earlierTicks = 0;
        while (!_disposed)
        {
            long now = Environment.TickCount64;
            ForegroundProcess? later = null;
            bool probed = false;
            if (!_shellLineEditorUp.Task.IsCompleted &&
                now - Volatile.Read(ref _lastOutputTicks) >= (long)ShellQuietWindow.TotalMilliseconds)
            {
                // Output at or after the earlier probe means the shell may have changed state
                // since, so that probe no longer counts and the compared pair always brackets a
                // quiet stretch.
                if (earlier.HasValue && Volatile.Read(ref _lastOutputTicks) >= earlierTicks)
                {
                    earlier = null;
                }

                if (now - earlierTicks >= (long)ShellProbeSpacing.TotalMilliseconds)
                {
                    later = await ProbeForegroundAsync(shellPid).ConfigureAwait(false);
                    probed = true;
                    if (_disposed)
                    {
                        break;
                    }
                }
            }

            long decidedAt = Environment.TickCount64;
            var readiness = DecideShellReadiness(_shellLineEditorUp.Task.IsCompleted,
                decidedAt - Volatile.Read(ref _lastOutputTicks), decidedAt - start, shellPid, earlier, later);
            if (readiness != ShellReadiness.Waiting)
            {
                // Only QuietAtPrompt returns a foreground; after a LineEditor result the caller
                // probes on its own.
                return (readiness, readiness == ShellReadiness.QuietAtPrompt ? later : null);
            }

            if (probed)
            {
                earlier = later;
                earlierTicks = now;
            }

            try
            {
                await Task.Delay(PasteIdlePollInterval, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        return (ShellReadiness.NotSeen, null);
    }

    private void NotifyHarnessStarted() => FireOnce(ref _harnessStarted);

    /// <summary>
    /// Adds a handler to the slot; if the session is already disposed, Dispose's own notify may
    /// already have run, so the slot is fired again at once and the handler is not left waiting.
    /// </summary>
    private void AddHarnessStarted(Action callback)
    {
        AddCallback(ref _harnessStarted, callback);
        if (Volatile.Read(ref _disposed))
        {
            NotifyHarnessStarted();
        }
    }

    /// <summary>
    /// Takes the whole delegate out of the slot atomically, so concurrent callers cannot run the
    /// same handlers twice.
    /// </summary>
    internal static void FireOnce(ref Action? slot) => InvokeCallback(Interlocked.Exchange(ref slot, null));

    /// <summary>
    /// Compare-and-swap loop: combines the new handler with the slot's current delegate and retries
    /// when another thread changed the slot in between.
    /// </summary>
    internal static void AddCallback(ref Action? slot, Action callback)
    {
        Action? current;
        Action combined;
        do
        {
            current = Volatile.Read(ref slot);
            combined = current == null ? callback : current + callback;
        } while (Interlocked.CompareExchange(ref slot, combined, current) != current);
    }

    /// <summary>
    /// Runs each handler separately, so one that throws is logged at debug level and the rest still
    /// run.
    /// </summary>
    private static void InvokeCallback(Action? callback)
    {
        if (callback == null)
        {
            return;
        }

        foreach (var handler in callback.GetInvocationList())
        {
            try
            {
                ((Action)handler).Invoke();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Terminal startup: the harness-started callback threw");
            }
        }
    }

    /// <summary>
    /// Waits up to LaunchGeometryTimeout for the first size, then until resizes have been quiet for
    /// LaunchResizeQuietWindow, all within one deadline. Example: sized at 300 ms with a last
    /// resize at 500 ms, the wait ends around 750 ms, while continuous resizing ends it at 1500 ms.
    /// </summary>
    private async Task SettleTerminalGeometryAsync()
    {
        long deadline = Environment.TickCount64 + (long)LaunchGeometryTimeout.TotalMilliseconds;
        await WaitOrTimeoutAsync(_terminalSized.Task, LaunchGeometryTimeout).ConfigureAwait(false);
        while (!_disposed && Environment.TickCount64 < deadline)
        {
            if (Environment.TickCount64 - Volatile.Read(ref _lastResizeTicks) >=
                (long)LaunchResizeQuietWindow.TotalMilliseconds)
            {
                return;
            }

            try
            {
                await Task.Delay(PasteIdlePollInterval, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns whether the paste-ready cue appeared within HarnessUpTimeout, the only part the
    /// caller uses. After a cue it also waits, ignoring timeouts, for the terminal size and the
    /// input-ready cue, then for resizes to settle if input is ready or for output and resizes to
    /// go idle otherwise.
    /// </summary>
    private async Task<bool> AwaitPromptWindowAsync()
    {
        bool harnessUp = await WaitOrTimeoutAsync(_harnessAcceptsPaste.Task, HarnessUpTimeout).ConfigureAwait(false);
        if (_disposed || !harnessUp)
        {
            return harnessUp;
        }

        long harnessUpTicks = Environment.TickCount64;
        await WaitOrTimeoutAsync(_terminalSized.Task, TerminalSizedTimeout).ConfigureAwait(false);
        if (_disposed)
        {
            return harnessUp;
        }

        bool inputReady = await WaitOrTimeoutAsync(_harnessInputReady.Task, InputReadyTimeout).ConfigureAwait(false);
        if (_disposed)
        {
            return harnessUp;
        }

        if (inputReady)
        {
            await WaitForResizeQuietAsync(InputSettleDelay).ConfigureAwait(false);
            return harnessUp;
        }

        await WaitForInputIdleAsync(harnessUpTicks).ConfigureAwait(false);
        return harnessUp;
    }

    /// <summary>
    /// Example with a 300 ms margin: with no resize during the wait it returns at the first poll at
    /// or after 300 ms, a resize at 200 ms pushes the return to 500 ms, and constant resizing still
    /// ends at IdleCap.
    /// </summary>
    private async Task WaitForResizeQuietAsync(TimeSpan margin)
    {
        long start = Environment.TickCount64;
        while (!_disposed)
        {
            if (DecidePaste(Environment.TickCount64, Volatile.Read(ref _lastResizeTicks), start, ResizeQuietWindow,
                    margin, IdleCap) == PasteDecision.Paste)
            {
                return;
            }

            try
            {
                await Task.Delay(PasteIdlePollInterval, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Checks that a word of the prompt came back in the output. Without a usable word the result
    /// is NotVerified; without an echo it reports a question the harness asked since typing began,
    /// or retypes the whole prompt once, and a retyped prompt is never submitted whatever its echo.
    /// </summary>
    private async Task<StartupPromptOutcome> VerifyDeliveryAsync(string prompt, byte[] typed, long typedTicks)
    {
        string? needle = ChooseEchoNeedle(prompt);
        if (needle == null)
        {
            return StartupPromptOutcome.NotVerified;
        }

        // The flag is reset before the needle is published, so an echo from an earlier check
        // cannot count.
        _echoSeen = false;
        _echoNeedle = needle;
        try
        {
            if (await WaitForEchoAsync().ConfigureAwait(false))
            {
                return StartupPromptOutcome.EchoSeen;
            }

            if (_disposed)
            {
                return StartupPromptOutcome.Disposed;
            }

            if (HarnessAskedSince(Volatile.Read(ref _harnessQuestionTicks), typedTicks))
            {
                return StartupPromptOutcome.HarnessAsked;
            }

            Log.Information("Terminal startup prompt was not echoed within {Timeout} — retyping it once", DeliveryEchoTimeout);
            WriteInput(typed);
            if (await WaitForEchoAsync().ConfigureAwait(false))
            {
                return StartupPromptOutcome.RetypedEchoSeen;
            }

            return _disposed ? StartupPromptOutcome.Disposed : StartupPromptOutcome.RetypedNoEcho;
        }
        finally
        {
            // Clearing the needle stops ObserveDeliveryEcho from scanning once the check is over.
            _echoNeedle = null;
        }
    }

    /// <summary>
    /// Polls _echoSeen every DeliveryEchoPollInterval until DeliveryEchoTimeout passes, then checks
    /// once more.
    /// </summary>
    private async Task<bool> WaitForEchoAsync()
    {
        long deadline = Environment.TickCount64 + (long)DeliveryEchoTimeout.TotalMilliseconds;
        while (!_disposed && Environment.TickCount64 < deadline)
        {
            if (_echoSeen)
            {
                return true;
            }

            try
            {
                await Task.Delay(DeliveryEchoPollInterval, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        return !_disposed && _echoSeen;
    }

    /// <summary>
    /// Starts the startup sequence later, with a command supplied now. Only the first call with a
    /// nonblank command runs it; a call on a disposed session, with a blank command or after the
    /// first runs the given callback at once instead.
    /// </summary>
    public Task LaunchDeferredAsync(string command, string prompt, Action? harnessStarted = null,
        string? argumentCommand = null, bool submitTypedPrompt = false)
    {
        if (_disposed || string.IsNullOrWhiteSpace(command) ||
            Interlocked.Exchange(ref _deferredLaunchRequested, 1) == 1)
        {
            InvokeCallback(harnessStarted);
            return Task.CompletedTask;
        }

        if (harnessStarted != null)
        {
            AddHarnessStarted(harnessStarted);
        }

        string? trimmedPrompt = string.IsNullOrWhiteSpace(prompt) ? null : prompt.Trim();
        string? trimmedArgument = string.IsNullOrWhiteSpace(argumentCommand) ? null : argumentCommand.Trim();
        return RunStartupBodyAsync(command.Trim(), trimmedArgument, trimmedPrompt, submitTypedPrompt, deferred: true);
    }

    /// <summary>
    /// Like WaitForResizeQuietAsync, but output also counts as activity and the MinSettleDelay
    /// floor is measured from harnessUpTicks rather than from the call.
    /// </summary>
    private async Task WaitForInputIdleAsync(long harnessUpTicks)
    {
        while (!_disposed)
        {
            long lastActivity = Math.Max(Volatile.Read(ref _lastOutputTicks), Volatile.Read(ref _lastResizeTicks));
            if (DecidePaste(Environment.TickCount64, lastActivity, harnessUpTicks, ResizeQuietWindow, MinSettleDelay,
                    IdleCap) == PasteDecision.Paste)
            {
                return;
            }

            try
            {
                await Task.Delay(PasteIdlePollInterval, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Races the signal against a delay on a token linked to the session's and returns true only if
    /// the signal finished first. Disposal ends the delay early, which counts as a timeout; on
    /// success the delay is cancelled and awaited so its cancellation is observed.
    /// </summary>
    private async Task<bool> WaitOrTimeoutAsync(Task signal, TimeSpan timeout)
    {
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var delay = Task.Delay(timeout, timer.Token);
        if (await Task.WhenAny(signal, delay).ConfigureAwait(false) != signal)
        {
            return false;
        }

        timer.Cancel();
        try
        {
            await delay.ConfigureAwait(false);
        }
        catch
        {
            // The cancelled delay.
        }

        return true;
    }

    /// <summary>
    /// Runs on the read loop for each queued slice and completes the startup signals in stages.
    /// Before launch it only looks for the shell's line editor; after launch it looks for
    /// paste-ready, then the alternate-screen entry, then, when watched, its leave and the harness
    /// question. Each scanner keeps its own tail, and a scan stops once its signal is complete.
    /// </summary>
    private void ObserveStartupSignals(byte[] slice)
    {
        if (slice.Length == 0)
        {
            return;
        }

        _firstOutput.TrySetResult();
        ObserveDeliveryEcho(slice);

        if (!_harnessLaunched && !_shellLineEditorUp.Task.IsCompleted)
        {
            (_shellLineEditorScanTail, bool lineEditorUp) = ScanForMarker(_shellLineEditorScanTail, slice, BracketedPasteEnable);
            if (lineEditorUp)
            {
                _shellLineEditorUp.TrySetResult();
            }
        }

        if (!_harnessLaunched)
        {
            return;
        }

        if (!_harnessAcceptsPaste.Task.IsCompleted)
        {
            (_scanTail, _sawPasteDisable, bool pasteReady) = ScanPasteReady(_scanTail, slice, _sawPasteDisable);
            if (pasteReady)
            {
                Volatile.Write(ref _pasteCueTicks, Environment.TickCount64);
                _harnessAcceptsPaste.TrySetResult();
            }
        }

        if (!_harnessInputReady.Task.IsCompleted)
        {
            (_altScreenScanTail, bool entered) = ScanForMarker(_altScreenScanTail, slice, AlternateScreenEnter);
            if (entered)
            {
                Volatile.Write(ref _inputReadyTicks, Environment.TickCount64);
                _harnessInputReady.TrySetResult();
            }
        }

        // A leave counts only after an entry was seen, so a leave sequence from before the harness
        // drew its screen is ignored.
        if (_watchAlternateScreenLeave && !_alternateScreenLeft && _harnessInputReady.Task.IsCompleted)
        {
            (_altScreenLeaveScanTail, bool left) = ScanAlternateScreenLeave(_altScreenLeaveScanTail, slice);
            if (left)
            {
                _alternateScreenLeft = true;
            }
        }

        if (_watchHarnessQuestion)
        {
            (_harnessQuestionScanTail, bool asked) = ScanHarnessQuestion(_harnessQuestionScanTail, slice);
            if (asked)
            {
                Volatile.Write(ref _harnessQuestionTicks, Environment.TickCount64);
            }
        }
    }

    /// <summary>
    /// Encodes the needle on every slice; the tail keeps needle length minus one bytes so an echo
    /// split across reads still matches.
    /// </summary>
    private void ObserveDeliveryEcho(byte[] slice)
    {
        string? needle = _echoNeedle;
        if (needle == null || _echoSeen)
        {
            return;
        }

        (_echoScanTail, bool found) = ScanForMarker(_echoScanTail, slice, Encoding.UTF8.GetBytes(needle));
        if (found)
        {
            _echoSeen = true;
        }
    }

    /// <summary>
    /// Starts the single channel reader once; later calls from ready messages or navigations do
    /// nothing.
    /// </summary>
    private void EnsureConsumerStarted()
    {
        if (_consumerStarted || _disposed)
        {
            return;
        }

        _consumerStarted = true;
        _ = ConsumeOutputAsync(_cts.Token);
    }

    /// <summary>
    /// Stamps the time before completing the signal, so waiters it releases see a fresh resize
    /// time.
    /// </summary>
    private void MarkTerminalSized()
    {
        Volatile.Write(ref _lastResizeTicks, Environment.TickCount64);
        _terminalSized.TrySetResult();
    }

    /// <summary>
    /// Returns false with no pty, with empty input or when the write fails, and callers use that to
    /// decide whether to follow up. Reading _pty into a local means a concurrent Dispose clearing
    /// the field cannot make it null partway through.
    /// </summary>
    private bool WriteInput(byte[] bytes)
    {
        var pty = _pty;
        if (pty == null || bytes.Length == 0)
        {
            return false;
        }

        try
        {
            lock (_writeLock)
            {
                pty.WriterStream.Write(bytes, 0, bytes.Length);
                pty.WriterStream.Flush();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool IsInterruptKey(ReadOnlySpan<byte> bytes) =>
        bytes.Length == 1 && (bytes[0] == 27 || bytes[0] == 3);

    /// <summary>
    /// A reload still pending within pendingTimeout makes any new request Ignore; after that,
    /// attempts younger than window are counted and a reload happens only below maxAttempts.
    /// Example: pending since 10000, now 20000 and a 15 s timeout gives Ignore; at 26000 with two
    /// recent attempts and a maximum of 3 gives Reload.
    /// </summary>
    internal static RecoveryDecision DecideRecovery(long nowTicks, IReadOnlyList<long> attemptTicks,
        bool recoveryPending, long pendingSinceTicks, int maxAttempts, TimeSpan window, TimeSpan pendingTimeout)
    {
        if (recoveryPending && nowTicks - pendingSinceTicks < (long)pendingTimeout.TotalMilliseconds)
        {
            return RecoveryDecision.Ignore;
        }

        int recent = 0;
        for (int i = 0; i < attemptTicks.Count; i++)
        {
            if (nowTicks - attemptTicks[i] < (long)window.TotalMilliseconds)
            {
                recent++;
            }
        }

        return recent < maxAttempts ? RecoveryDecision.Reload : RecoveryDecision.RateLimited;
    }

    /// <summary>
    /// True on the first failure and every logEvery-th after it: with 25, failures 1, 25, 50 and so
    /// on are logged.
    /// </summary>
    internal static bool ShouldReportInvokeFailure(int consecutiveFailures, int logEvery) =>
        consecutiveFailures == 1 || (consecutiveFailures > 0 && consecutiveFailures % logEvery == 0);

    internal static bool ShouldTriggerRecoveryFromInvokeFailures(int consecutiveFailures, int threshold) =>
        consecutiveFailures > 0 && consecutiveFailures % threshold == 0;

    /// <summary>
    /// A nudge is needed only when a plain resize would change nothing: before any size was sent,
    /// or when the new size equals the last one; a different size resizes the pty anyway.
    /// </summary>
    internal static bool NeedsRepaintNudge(int newCols, int newRows, int lastPtyCols, int lastPtyRows) =>
        (lastPtyCols == 0 && lastPtyRows == 0) || (newCols == lastPtyCols && newRows == lastPtyRows);

    /// <summary>
    /// Moves one row away from the real size, upward only at one row or fewer: 80x24 becomes 80x23
    /// and 80x1 becomes 80x2.
    /// </summary>
    internal static (int Cols, int Rows) RepaintNudgeSize(int cols, int rows) =>
        rows <= 1 ? (cols, rows + 1) : (cols, rows - 1);

    internal static bool IsRedundantPtyResize(bool repaintNudge, int cols, int rows, int lastPtyCols, int lastPtyRows) =>
        !repaintNudge && cols == lastPtyCols && rows == lastPtyRows;

    /// <summary>
    /// The launch line is submitted with a single carriage return.
    /// </summary>
    internal static byte[] BuildLaunchInput(string command) => Encoding.UTF8.GetBytes(command + "\r");

    internal static string WithWindowsClearPrefix(string command, ShellFlavor flavor) => flavor switch
    {
        ShellFlavor.WindowsPowerShell or ShellFlavor.PowerShell => "Clear-Host; " + command,
        ShellFlavor.Cmd => "cls & " + command,
        _ => command,
    };

    /// <summary>
    /// Example: "a\r\nb\rc" becomes a, MetaEnter, b, MetaEnter, c in UTF-8; CRLF is collapsed first
    /// so it yields one MetaEnter, not two.
    /// </summary>
    internal static byte[] BuildTypedInput(string text)
    {
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", MetaEnter);
        return Encoding.UTF8.GetBytes(normalized);
    }

    /// <summary>
    /// Appends one space after the prompt before encoding.
    /// </summary>
    internal static byte[] BuildTypedPromptInput(string prompt) => BuildTypedInput(prompt + " ");

    internal static bool ShouldSubmitTypedPrompt(StartupPromptOutcome outcome) => outcome == StartupPromptOutcome.EchoSeen;

    /// <summary>
    /// These gates only ever downgrade EchoSeen; any other outcome passes through unchanged.
    /// </summary>
    internal static StartupPromptOutcome GateOnSubmitPermission(StartupPromptOutcome outcome, bool submitAllowed) =>
        !ShouldSubmitTypedPrompt(outcome) || submitAllowed ? outcome : StartupPromptOutcome.SubmitNotAllowed;

    internal static StartupPromptOutcome GateOnHarnessOwnership(StartupPromptOutcome outcome, bool harnessOwnsTerminal) =>
        !ShouldSubmitTypedPrompt(outcome) || harnessOwnsTerminal ? outcome : StartupPromptOutcome.NotHarness;

    /// <summary>
    /// Zero means no question was seen; otherwise a question counts when seen at or after
    /// sinceTicks, so a since of 0 accepts any question.
    /// </summary>
    internal static bool HarnessAskedSince(long questionTicks, long sinceTicks) =>
        questionTicks != 0 && questionTicks >= sinceTicks;

    internal static StartupPromptOutcome GateOnHarnessQuestion(StartupPromptOutcome outcome, bool askedSinceTyped) =>
        ShouldSubmitTypedPrompt(outcome) && askedSinceTyped ? StartupPromptOutcome.HarnessAsked : outcome;

    /// <summary>
    /// On non-Windows the shell must have held the foreground at launch or ownership is denied; a
    /// current probe then decides alone, requiring a group other than the shell's and a program
    /// that is not a shell or relay. Without a probe, and on Windows, ownership means the alternate
    /// screen was entered and not left.
    /// </summary>
    internal static bool HarnessOwnsTerminal(bool isWindows, int shellPid, int? launchForegroundGroup,
        ForegroundProcess? foreground, bool alternateScreenEntered, bool alternateScreenLeft)
    {
        if (!isWindows)
        {
            if (launchForegroundGroup != shellPid)
            {
                return false;
            }

            if (foreground is { } process)
            {
                return process.ProcessGroupId != shellPid && !IsInteractiveShellOrRelay(process.Command);
            }
        }

        return alternateScreenEntered && !alternateScreenLeft;
    }

    /// <summary>
    /// A recognised shell flavor, an empty program name or a name from InteractiveShellsAndRelays
    /// all count; for example "/usr/bin/ssh" gives "ssh", which is a relay.
    /// </summary>
    internal static bool IsInteractiveShellOrRelay(string command)
    {
        if (TerminalShell.FlavorOf(command) != ShellFlavor.Unknown)
        {
            return true;
        }

        string program = ProgramName(command);
        return program.Length == 0 || InteractiveShellsAndRelays.Contains(program);
    }

    /// <summary>
    /// The line-editor cue wins outright. Otherwise quiet output plus two probes that both show the
    /// shell's own group running the same command counts as a prompt, except for zsh, which needs
    /// the line-editor cue; until ShellPromptTimeout the answer is Waiting, then NotSeen.
    /// </summary>
    internal static ShellReadiness DecideShellReadiness(bool lineEditorSeen, long quietMs, long waitedMs, int shellPid,
        ForegroundProcess? earlier, ForegroundProcess? later)
    {
        if (lineEditorSeen)
        {
            return ShellReadiness.LineEditor;
        }

        if (quietMs >= (long)ShellQuietWindow.TotalMilliseconds && earlier is { } first && later is { } second &&
            first.ProcessGroupId == shellPid && second.ProcessGroupId == shellPid &&
            string.Equals(first.Command, second.Command, StringComparison.Ordinal) &&
            TerminalShell.FlavorOf(second.Command) != ShellFlavor.Zsh)
        {
            return ShellReadiness.QuietAtPrompt;
        }

        return waitedMs < (long)ShellPromptTimeout.TotalMilliseconds ? ShellReadiness.Waiting : ShellReadiness.NotSeen;
    }

    internal static string DescribeShellReadiness(ShellReadiness readiness) => readiness switch
    {
        ShellReadiness.NotChecked => "not checked",
        ShellReadiness.Waiting => "waiting",
        ShellReadiness.LineEditor => "line editor up",
        ShellReadiness.QuietAtPrompt => "quiet, shell in the foreground",
        ShellReadiness.NotSeen => string.Create(CultureInfo.InvariantCulture,
            $"not seen within {ShellPromptTimeout.TotalSeconds:0.#} s"),
        _ => readiness.ToString(),
    };

    /// <summary>
    /// Windows always takes the argument form. Elsewhere it is used only when the shell was seen at
    /// its prompt, a foreground probe exists, the shell's own group holds the terminal and the
    /// shell is bash, zsh or ksh; each failed check gives its own log description.
    /// </summary>
    internal static CommandLinePromptDecision DecideCommandLinePrompt(bool isWindows, int shellPid,
        ShellReadiness readiness, ForegroundProcess? foreground)
    {
        if (isWindows)
        {
            return new CommandLinePromptDecision(true, "prompt on the command line");
        }

        if (readiness is ShellReadiness.Waiting or ShellReadiness.NotSeen)
        {
            return new CommandLinePromptDecision(false, "prompt typed: shell not seen at its prompt");
        }

        if (foreground is not { } process)
        {
            return new CommandLinePromptDecision(false, "prompt typed: live shell unknown");
        }

        string program = ProgramName(process.Command);
        if (process.ProcessGroupId != shellPid)
        {
            return new CommandLinePromptDecision(false, "prompt typed: " + program + " holds the terminal");
        }

        if (TerminalShell.FlavorOf(process.Command) is not (ShellFlavor.Bash or ShellFlavor.Zsh or ShellFlavor.Ksh))
        {
            return new CommandLinePromptDecision(false, "prompt typed: live shell is " + program);
        }

        return new CommandLinePromptDecision(true, "prompt on the command line, live shell is " + program);
    }

    /// <summary>
    /// Last path segment without a leading dash or a trailing .exe, the extension matched ignoring
    /// case: "-zsh" gives "zsh", "C:\Tools\pwsh.EXE" gives "pwsh", and null gives an empty name.
    /// </summary>
    private static string ProgramName(string? command)
    {
        string name = command?.Trim() ?? "";
        name = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        if (name.StartsWith('-'))
        {
            name = name.Substring(1);
        }

        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^".exe".Length] : name;
    }

    internal static string DescribeStartupPrompt(StartupPromptOutcome outcome) => outcome switch
    {
        StartupPromptOutcome.NoPrompt => "no prompt to type",
        StartupPromptOutcome.RawInsert => "raw insert, no harness cue, left as draft",
        StartupPromptOutcome.NotVerified => "typed, not verified, left as draft",
        StartupPromptOutcome.EchoSeen => "echo seen, submitted",
        StartupPromptOutcome.RetypedEchoSeen => "retyped, echo seen, left as draft",
        StartupPromptOutcome.RetypedNoEcho => "no echo after retype, left as draft",
        StartupPromptOutcome.SubmitNotAllowed => "echo seen, left as draft: the launch does not allow a submit",
        StartupPromptOutcome.NotHarness => "echo seen, but the harness does not own the terminal — left as draft",
        StartupPromptOutcome.HarnessAsked => "the harness asked a question of its own after the prompt was typed — left as draft",
        StartupPromptOutcome.HarnessGone => "the harness asked a question first and quit on the answer — not typed",
        StartupPromptOutcome.Disposed => "disposed",
        _ => outcome.ToString(),
    };

    /// <summary>
    /// Newlines become spaces, so the whole text lands as one line with no carriage return:
    /// "a\r\nb" becomes "a b".
    /// </summary>
    internal static byte[] BuildRawInsert(string text) =>
        Encoding.UTF8.GetBytes(NormalizeNewlinesToCr(text).Replace('\r', ' '));

    private static string NormalizeNewlinesToCr(string text) => text.Replace("\r\n", "\r").Replace('\n', '\r');

    /// <summary>
    /// Null or relative requests and about: or data: URLs pass through; file URLs become path
    /// inserts; http(s) URLs other than the page's own base become pasted text; every other scheme
    /// is just cancelled.
    /// </summary>
    internal static NavigationDecision ClassifyNavigation(Uri? request, Uri baseUri)
    {
        if (request == null || !request.IsAbsoluteUri)
        {
            return NavigationDecision.Allow;
        }

        if (request.Scheme is "about" or "data")
        {
            return NavigationDecision.Allow;
        }

        if (request.IsFile)
        {
            return NavigationDecision.CancelAndInsertFilePath;
        }

        if (request.Scheme is "http" or "https")
        {
            return request == baseUri ? NavigationDecision.Allow : NavigationDecision.CancelAndPasteText;
        }

        return NavigationDecision.CancelOnly;
    }

    /// <summary>
    /// First strips control characters: those below space, DEL and the range 128 to 159. Then it
    /// quotes only when needed, with double quotes on Windows and elsewhere with single quotes,
    /// each embedded quote becoming '\''; for example /tmp/it's becomes '/tmp/it'\''s'.
    /// </summary>
    internal static string QuotePathForTerminalInsert(string path, bool isWindows)
    {
        path = string.Concat(path.Where(c => c >= ' ' && c != 127 && (c < 128 || c > 159)));
        if (isWindows)
        {
            return NeedsQuoting(path, true) ? "\"" + path + "\"" : path;
        }

        return NeedsQuoting(path, false) ? "'" + path.Replace("'", "'\\''") + "'" : path;
    }

    /// <summary>
    /// An empty path needs quotes so it still appears as an argument; otherwise any character
    /// outside letters, digits and % + , - . / : = @ _ ~ needs quotes, with backslash also allowed
    /// on Windows.
    /// </summary>
    private static bool NeedsQuoting(string path, bool isWindows)
    {
        if (path.Length == 0)
        {
            return true;
        }

        foreach (char c in path)
        {
            bool safe = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                or '%' or '+' or ',' or '-' or '.' or '/' or ':' or '=' or '@' or '_' or '~';
            if (!safe && !(isWindows && c == '\\'))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Paths are joined with single spaces and followed by one space; an empty list gives an empty
    /// string, which the caller treats as nothing to insert.
    /// </summary>
    internal static string BuildDropInsert(IReadOnlyList<string> paths, bool isWindows)
    {
        if (paths.Count == 0)
        {
            return string.Empty;
        }

        return string.Join(" ", paths.Select(p => QuotePathForTerminalInsert(p, isWindows))) + " ";
    }

    /// <summary>
    /// Copy when a live terminal exists and the data holds files or text; None otherwise.
    /// </summary>
    internal static DragDropEffects DecideDropEffects(IDataTransfer? data, bool hasLiveTerminal)
    {
        if (!hasLiveTerminal || data == null)
        {
            return DragDropEffects.None;
        }

        if (!data.Contains(DataFormat.File) && !data.Contains(DataFormat.Text))
        {
            return DragDropEffects.None;
        }

        return DragDropEffects.Copy;
    }

    /// <summary>
    /// Paste once idleCap has passed since start, or once activity has been quiet for quietWindow
    /// and at least minSettle has passed. Example with 300 ms quiet and 400 ms settle: start 1000
    /// and last activity 1200 give Wait at 1450, quiet only 250, and Paste at 1550.
    /// </summary>
    internal static PasteDecision DecidePaste(long nowTicks, long lastActivityTicks, long startTicks,
        TimeSpan quietWindow, TimeSpan minSettle, TimeSpan idleCap)
    {
        long elapsed = nowTicks - startTicks;
        if (elapsed >= (long)idleCap.TotalMilliseconds)
        {
            return PasteDecision.Paste;
        }

        if (nowTicks - lastActivityTicks >= (long)quietWindow.TotalMilliseconds &&
            elapsed >= (long)minSettle.TotalMilliseconds)
        {
            return PasteDecision.Paste;
        }

        return PasteDecision.Wait;
    }

    /// <summary>
    /// Looks for the disable marker first and then an enable marker after it; sawDisable carries
    /// across calls, so the two may arrive in different reads. Seven trailing bytes are kept, one
    /// less than the marker length, so a marker split between reads is found once the next slice is
    /// joined to the tail.
    /// </summary>
    internal static (byte[] Tail, bool SawDisable, bool Ready) ScanPasteReady(byte[] tail, byte[] slice, bool sawDisable)
    {
        var data = tail.Length == 0 ? slice : Concat2(tail, slice);
        int from = 0;
        if (!sawDisable)
        {
            int disableAt = IndexOf(data, BracketedPasteDisable, 0);
            if (disableAt < 0)
            {
                return (TrailingBytes(data, 7), false, false);
            }

            sawDisable = true;
            from = disableAt + BracketedPasteDisable.Length;
        }

        bool ready = IndexOf(data, BracketedPasteEnable, from) >= 0;
        return (TrailingBytes(data, 7), sawDisable, ready);
    }

    /// <summary>
    /// Returns the last marker-length-minus-one bytes as the next tail, or all data when it is
    /// shorter; an empty marker never matches and keeps no tail.
    /// </summary>
    internal static (byte[] Tail, bool Found) ScanForMarker(byte[] tail, byte[] slice, byte[] marker)
    {
        if (marker.Length == 0)
        {
            return (Array.Empty<byte>(), false);
        }

        var data = tail.Length == 0 ? slice : Concat2(tail, slice);
        bool found = IndexOf(data, marker, 0) >= 0;
        return (TrailingBytes(data, marker.Length - 1), found);
    }

    internal static (byte[] Tail, bool Found) ScanHarnessQuestion(byte[] tail, byte[] slice) =>
        ScanForMarker(tail, slice, HarnessQuestionMarker);

    internal static (byte[] Tail, bool Found) ScanAlternateScreenLeave(byte[] tail, byte[] slice) =>
        ScanForMarker(tail, slice, AlternateScreenLeave);

    /// <summary>
    /// Scans words from the end and returns the last one of at least five characters without
    /// control characters, cut to 24 characters; a word begins after whitespace or at the prompt's
    /// start, which the loop reaches at -1. Example: "fix the parser bug" skips "bug" and returns
    /// "parser", while a prompt of only short words gives null.
    /// </summary>
    internal static string? ChooseEchoNeedle(string? prompt)
    {
        if (string.IsNullOrEmpty(prompt))
        {
            return null;
        }

        int end = prompt.Length;
        for (int i = prompt.Length - 1; i >= -1; i--)
        {
            if (i >= 0 && !char.IsWhiteSpace(prompt[i]))
            {
                continue;
            }

            int wordStart = i + 1;
            if (end - wordStart >= 5)
            {
                string candidate = prompt.Substring(wordStart, Math.Min(end, wordStart + 24) - wordStart);
                if (!candidate.Any(char.IsControl))
                {
                    return candidate;
                }
            }

            end = i;
        }

        return null;
    }

    /// <summary>
    /// Plain byte-by-byte search from a start clamped to zero; -1 for an empty needle or a haystack
    /// shorter than the needle.
    /// </summary>
    internal static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        if (needle.Length == 0 || haystack.Length < needle.Length)
        {
            return -1;
        }

        int last = haystack.Length - needle.Length;
        for (int i = Math.Max(0, from); i <= last; i++)
        {
            int j = 0;
            while (j < needle.Length && haystack[i + j] == needle[j])
            {
                j++;
            }

            if (j == needle.Length)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the array itself, not a copy, when it is no longer than keep.
    /// </summary>
    private static byte[] TrailingBytes(byte[] data, int keep)
    {
        if (data.Length <= keep)
        {
            return data;
        }

        var trailing = new byte[keep];
        Array.Copy(data, data.Length - keep, trailing, 0, keep);
        return trailing;
    }

    private static byte[] Concat2(byte[] first, byte[] second)
    {
        var combined = new byte[first.Length + second.Length];
        Array.Copy(first, 0, combined, 0, first.Length);
        Array.Copy(second, 0, combined, first.Length, second.Length);
        return combined;
    }

    /// <summary>
    /// Reads the page's JSON message leniently: a null, empty, non-object or malformed body gives
    /// an empty type, and missing or non-integer sizes become 0.
    /// </summary>
    internal static TerminalMessage ParseMessage(string? body)
    {
        var empty = new TerminalMessage(string.Empty, null, 0, 0, null);
        if (string.IsNullOrEmpty(body))
        {
            return empty;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return empty;
            }

            string type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() ?? string.Empty : string.Empty;
            string? dataB64 = root.TryGetProperty("dataB64", out var dataElement) ? dataElement.GetString() : null;
            int cols = root.TryGetProperty("cols", out var colsElement) && colsElement.TryGetInt32(out int c) ? c : 0;
            int rows = root.TryGetProperty("rows", out var rowsElement) && rowsElement.TryGetInt32(out int r) ? r : 0;
            string? url = root.TryGetProperty("url", out var urlElement) ? urlElement.GetString() : null;
            return new TerminalMessage(type, dataB64, cols, rows, url);
        }
        catch (JsonException)
        {
            return empty;
        }
    }

    /// <summary>
    /// Base64 keeps arbitrary output bytes inside a single-quoted JavaScript string, since its
    /// alphabet has no quotes or backslashes.
    /// </summary>
    internal static string BuildWriteScript(byte[] bytes) =>
        "window.zensavexTerm.write('" + Convert.ToBase64String(bytes) + "')";

    /// <summary>
    /// The text is UTF-8 encoded before base64 for the same reason.
    /// </summary>
    internal static string BuildPasteScript(string text) =>
        "window.zensavexTerm.paste('" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "')";

    /// <summary>
    /// Removes the location, tab, CLI, child-marker and run-marker variables from this process's
    /// environment through ProcessEnvironment.
    /// </summary>
    internal static void RemoveInheritedEnvironment()
    {
        foreach (string name in AgentGitEnvironment.LocationVariables)
        {
            ProcessEnvironment.Remove(name);
        }

        ProcessEnvironment.Remove("ZENSAVEX_TAB_ID");
        ProcessEnvironment.Remove("ZENSAVEX_CLI");
        foreach (string name in ClaudeCodeEnvironment.ChildMarkers)
        {
            ProcessEnvironment.Remove(name);
        }

        foreach (string name in RunMarkers)
        {
            ProcessEnvironment.Remove(name);
        }
    }

    /// <summary>
    /// Starts from a copy of this process's environment and layers the terminal's settings over it:
    /// PATH additions, TERM and COLORTERM, the tab id, blanked markers, then the git-environment
    /// and profile overlays. Markers are set to empty strings rather than removed, so inherited
    /// values are overwritten in the child; on non-Windows the shell is started with -l.
    /// </summary>
    internal static PtyOptions BuildPtyOptions(string workingDir, int cols, int rows, string? windowsShell = null,
        string? tabId = null, string? claudeConfigDir = null, string? folderSessionsRoot = null)
    {
        var (shellApp, shellArgs) = ResolveShell(windowsShell);
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Entries whose key or value is not a string are skipped.
            if (entry.Key is string key && entry.Value is string value)
            {
                env[key] = value;
            }
        }

        if (OperatingSystem.IsWindows())
        {
            ApplyAgentSearchPath(env, CliInstaller.BuildAgentSearchPath);
        }

        ApplyBundledCliPath(env, CliInstaller.BundledCliDirectory(), OperatingSystem.IsWindows());
        ApplyZensavexCliPath(env, CliInstaller.BundledCliPath());
        env["TERM"] = "xterm-256color";
        env["COLORTERM"] = "truecolor";
        env["ZENSAVEX_TAB_ID"] = string.Empty;
        if (!string.IsNullOrEmpty(tabId))
        {
            env["ZENSAVEX_TAB_ID"] = tabId;
        }

        foreach (string marker in ClaudeCodeEnvironment.ChildMarkers)
        {
            env[marker] = string.Empty;
        }

        foreach (string marker in RunMarkers)
        {
            env[marker] = string.Empty;
        }

        AgentGitEnvironment.ApplyToPtyOverlay(env, workingDir, folderSessionsRoot ?? DefaultFolderSessionsRoot.Value,
            OperatingSystem.IsWindows());
        ClaudeProfileEnvironment.Apply(env, claudeConfigDir);
        return new PtyOptions
        {
            App = shellApp,
            CommandLine = shellArgs,
            Cwd = workingDir,
            Cols = cols,
            Rows = rows,
            Environment = env,
        };
    }

    /// <summary>
    /// The dictionary compares keys exactly, so the existing PATH entry is found ignoring case, for
    /// example "Path" on Windows, and rewritten under that key instead of adding a second one.
    /// </summary>
    internal static void ApplyAgentSearchPath(IDictionary<string, string> env, Func<string, string> searchPath)
    {
        string key = env.Keys.FirstOrDefault(k => k.Equals("PATH", StringComparison.OrdinalIgnoreCase)) ?? "PATH";
        env.TryGetValue(key, out string? current);
        env[key] = searchPath(current ?? string.Empty);
    }

    /// <summary>
    /// Same key lookup as ApplyAgentSearchPath; a null or empty directory leaves PATH alone.
    /// </summary>
    internal static void ApplyBundledCliPath(IDictionary<string, string> env, string? cliDir, bool isWindows)
    {
        if (string.IsNullOrEmpty(cliDir))
        {
            return;
        }

        string key = env.Keys.FirstOrDefault(k => k.Equals("PATH", StringComparison.OrdinalIgnoreCase)) ?? "PATH";
        env.TryGetValue(key, out string? current);
        env[key] = CliInstaller.EnsureDirectoryOnPathEnv(current ?? string.Empty, cliDir, isWindows);
    }

    /// <summary>
    /// Always sets the variable, to empty when no CLI path is known, so an inherited value is
    /// overwritten.
    /// </summary>
    internal static void ApplyZensavexCliPath(IDictionary<string, string> env, string? cliPath)
    {
        env["ZENSAVEX_CLI"] = string.Empty;
        if (!string.IsNullOrEmpty(cliPath))
        {
            env["ZENSAVEX_CLI"] = cliPath;
        }
    }

    private static (string App, string[] Args) ResolveShell(string? windowsShell = null)
    {
        string app = TerminalShell.ResolveShellApp(windowsShell);
        if (OperatingSystem.IsWindows())
        {
            return (app, WindowsShellArgs(app));
        }

        return (app, new[] { "-l" });
    }

    /// <summary>
    /// Only PowerShell flavors get -NoLogo; cmd and anything else start without arguments.
    /// </summary>
    internal static string[] WindowsShellArgs(string app)
    {
        if (TerminalShell.FlavorOf(app) is not (ShellFlavor.WindowsPowerShell or ShellFlavor.PowerShell))
        {
            return Array.Empty<string>();
        }

        return new[] { "-NoLogo" };
    }

    /// <summary>
    /// Unless "cmd" is preferred, ignoring case, pwsh.exe is tried before powershell.exe; with
    /// neither on PATH, or with cmd preferred, comspec is used, then cmd.exe.
    /// </summary>
    internal static string ResolveWindowsShellApp(string? preference, Func<string, string?> findOnPath, string? comspec)
    {
        if (!string.Equals(preference, "cmd", StringComparison.OrdinalIgnoreCase))
        {
            string? powerShell = findOnPath("pwsh.exe") ?? findOnPath("powershell.exe");
            if (powerShell != null)
            {
                return powerShell;
            }
        }

        return !string.IsNullOrEmpty(comspec) ? comspec : "cmd.exe";
    }

    /// <summary>
    /// Copies the parts in order into one array of the precomputed total length.
    /// </summary>
    private static byte[] Concat(List<byte[]> parts, int total)
    {
        var combined = new byte[total];
        int offset = 0;
        foreach (var part in parts)
        {
            Array.Copy(part, 0, combined, offset, part.Length);
            offset += part.Length;
        }

        return combined;
    }

    /// <summary>
    /// Options inlined into the page; on Windows they name the conpty backend and the OS build
    /// number, for example {"windowsPty":{"backend":"conpty","buildNumber":20000}}.
    /// </summary>
    internal static string BuildHostOptionsJson(bool isWindows, int osBuildNumber)
    {
        if (!isWindows)
        {
            return "{}";
        }

        return "{\"windowsPty\":{\"backend\":\"conpty\",\"buildNumber\":" +
               osBuildNumber.ToString(CultureInfo.InvariantCulture) + "}}";
    }

    /// <summary>
    /// Inlines the stylesheet, scripts and host options into index.html by replacing its
    /// placeholders, and caches the result for the process; script content is escaped so no inlined
    /// text can end its script element early.
    /// </summary>
    internal static string BuildHtml()
    {
        if (_htmlCache != null)
        {
            return _htmlCache;
        }

        return _htmlCache = ReadAsset("index.html")
            .Replace("{{XTERM_CSS}}", ReadAsset("xterm.css"))
            .Replace("{{XTERM_JS}}", EscapeForScriptTag(ReadAsset("xterm.js")))
            .Replace("{{FIT_JS}}", EscapeForScriptTag(ReadAsset("addon-fit.js")))
            .Replace("{{WEB_LINKS_JS}}", EscapeForScriptTag(ReadAsset("addon-web-links.js")))
            .Replace("{{HOST_OPTIONS}}",
                EscapeForScriptTag(BuildHostOptionsJson(OperatingSystem.IsWindows(), Environment.OSVersion.Version.Build)))
            .Replace("{{BRIDGE_JS}}", EscapeForScriptTag(ReadAsset("bridge.js")));
    }

    private static string ReadAsset(string name)
    {
        using var stream = AssetLoader.Open(new Uri("avares://Zensavex/Assets/Terminal/" + name));
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Example: "&lt;/SCRIPT&gt;" inside a script becomes "&lt;\/script&gt;"; the match ignores
    /// case and the replacement is lowercase.
    /// </summary>
    private static string EscapeForScriptTag(string js) =>
        js.Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns at once on a second call. Marks the session disposed first so pending callbacks and
    /// loops see it, cancels the token to end delays and reads, completes the channel, detaches
    /// from the web view, then kills and disposes the pty; harness-started callbacks still in the
    /// slot are fired once, and the token source is disposed last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _cts.Cancel();
        }
        catch
        {
            // Already cancelled.
        }

        _output.Writer.TryComplete();
        _web.EnvironmentRequested -= OnEnvironmentRequested;
        _web.AdapterCreated -= OnAdapterCreated;
        _web.AdapterDestroyed -= OnAdapterDestroyed;
        _web.Loaded -= OnWebLoaded;
        _web.NavigationStarted -= OnNavigationStarted;
        _web.NavigationCompleted -= OnNavigationCompleted;
        _web.WebMessageReceived -= OnWebMessageReceived;
        UnregisterProcessTerminationHook();

        var pty = _pty;
        // Cleared before killing, so later WriteInput calls find no pty.
        _pty = null;
        if (pty != null)
        {
            try
            {
                pty.Kill();
            }
            catch
            {
                // The process may already have exited.
            }

            try
            {
                pty.Dispose();
            }
            catch
            {
                // Best effort.
            }
        }

        NotifyHarnessStarted();
        try
        {
            _cts.Dispose();
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// UseArgument picks the argument command carrying the prompt on its command line; Description
    /// is the placement text for the startup log.
    /// </summary>
    internal readonly record struct CommandLinePromptDecision(bool UseArgument, string Description);

    /// <summary>
    /// One page message; fields missing from the JSON hold null or 0.
    /// </summary>
    internal readonly record struct TerminalMessage(string Type, string? DataB64, int Cols, int Rows, string? Url);

    internal enum NavigationDecision
    {
        Allow,
        CancelAndInsertFilePath,
        CancelAndPasteText,
        CancelOnly,
    }

    internal enum PasteDecision
    {
        Wait,
        Paste,
    }

    internal enum RecoveryDecision
    {
        Ignore,
        Reload,
        RateLimited,
    }

    /// <summary>
    /// NotChecked when the startup check was skipped, Waiting while polling, NotSeen once
    /// ShellPromptTimeout has passed.
    /// </summary>
    internal enum ShellReadiness
    {
        NotChecked,
        Waiting,
        LineEditor,
        QuietAtPrompt,
        NotSeen,
    }

    /// <summary>
    /// Result of delivering the startup prompt; only EchoSeen leads to a submit.
    /// </summary>
    internal enum StartupPromptOutcome
    {
        NoPrompt,
        RawInsert,
        NotVerified,
        EchoSeen,
        RetypedEchoSeen,
        RetypedNoEcho,
        SubmitNotAllowed,
        NotHarness,
        HarnessAsked,
        HarnessGone,
        Disposed,
    }
}
