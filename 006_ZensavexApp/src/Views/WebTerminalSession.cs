/*
 * Connects a pseudoterminal to an xterm.js page hosted in a native web view, in both directions.
 * ReadLoopAsync copies each PTY read into a single-reader channel and scans it for startup, status
 * and terminal signals. ConsumeOutputAsync batches those reads into base64 write scripts on the UI
 * thread. Page messages come back through OnWebMessageReceived and reach the PTY through
 * WriteInput. RunStartupBodyAsync waits on TaskCompletionSources that the scanners complete, types
 * the launch command and then the prompt. Repeated script failures or a native termination hook
 * lead to TriggerRecovery, which reloads the page at a limited rate.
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
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Zensavex.Platform;
using Zensavex.App.Services;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services;
using Zensavex.Domain;
using Porta.Pty;
using Serilog;

namespace Zensavex.App.Views;

// Hosts one xterm.js terminal inside a native web view and drives a pseudoterminal
// with it. The web view is transport only: output reaches it through
// window.zensavexTerm.write, keystrokes and resizes come back as posted messages.
//
// The page is navigated from AdapterCreated and again from OnWebLoaded: the second
// call retries a first attempt that ran before Loaded, and is otherwise a no-op.
//
// The session owns its PTY and everything around it — spawn, read, resize,
// teardown, and the startup sequence that types the harness command and prompt.
internal sealed class WebTerminalSession : IDisposable
{
    // Pipeline: PTY reader task -> unbounded channel -> consumer -> InvokeScript.
    // Unbounded channel means the read loop never blocks on a slow web view;
    // batching in the consumer bounds the script count.

    static readonly Uri BaseUri = new("https://zensavex.terminal.local/");
    /// <summary>
    /// The consumer stops taking chunks once its running total reaches this value. Each chunk holds
    /// at most 16 KiB from the read buffer, so one batch can overshoot by less than a chunk. For
    /// example, 255 KiB collected plus a 16 KiB chunk gives a 271 KiB script.
    /// </summary>
    const int MaxBatchBytes = 256 * 1024;

    // Markers the session scans the PTY stream for. See ObserveStartupSignals.
    static readonly byte[] BracketedPasteEnable = [0x1B, 0x5B, 0x3F, 0x32, 0x30, 0x30, 0x34, 0x68];   // ESC [?2004h
    /// <summary>
    /// ScanPasteReady looks for this marker first. Only an enable marker found after it counts as
    /// the harness accepting paste, so the enable the shell's own line editor sends earlier is not
    /// taken as the harness cue.
    /// </summary>
    static readonly byte[] BracketedPasteDisable = [0x1B, 0x5B, 0x3F, 0x32, 0x30, 0x30, 0x34, 0x6C];  // ESC [?2004l
    /// <summary>
    /// Seen after launch, this marker completes _harnessInputReady and stamps _inputReadyTicks.
    /// SubmitCommand also requires that completion before it types anything.
    /// </summary>
    static readonly byte[] AlternateScreenEnter = [0x1B, 0x5B, 0x3F, 0x31, 0x30, 0x34, 0x39, 0x68];   // ESC [?1049h
    /// <summary>
    /// Scanned only while a startup prompt is pending and only after the enter marker has been
    /// seen. A leave before the enter cannot set _alternateScreenLeft.
    /// </summary>
    static readonly byte[] AlternateScreenLeave = [0x1B, 0x5B, 0x3F, 0x31, 0x30, 0x34, 0x39, 0x6C];   // ESC [?1049l
    // What a harness draws when it asks the user a question of its own: the
    // trust dialog texts plus every catalog agent's own question markers.
    static readonly byte[][] HarnessQuestionMarkers =
        new byte[][]
        {
            "Trust and continue"u8.ToArray(),
            "Yes, I trust this folder"u8.ToArray(),
        }
            .Concat(AgentCatalog.Agents.SelectMany(a => a.QuestionMarkers).Distinct(StringComparer.Ordinal)
                .Select(m => Encoding.UTF8.GetBytes(m)))
            .ToArray();

    // OSC 7501: the agent-status report. BEL-terminated or ST-terminated.
    static readonly byte[] AgentStatusOscPrefix = "\x1B]7501;"u8.ToArray();
    /// <summary>
    /// Limits how many payload bytes are searched for a terminator. A report left unterminated
    /// within this many bytes is skipped past its prefix instead of being held for the next read.
    /// </summary>
    internal const int MaxAgentStatusReportBytes = 8192;

    // The reply to a program's own query — OSC 7501 with a single "?" payload —
    // echoed with the terminator the query used.
    static readonly byte[] ProgramStatusReplyBel = "\x1B]7501;?\x07"u8.ToArray();
    /// <summary>
    /// Each reply is chosen to match the terminator the query used. Replies are written back to the
    /// PTY only when the session was built with answerProgramStatusQuery.
    /// </summary>
    static readonly byte[] ProgramStatusReplySt = "\x1B]7501;?\x1B\\"u8.ToArray();

    /// <summary>
    /// BuildPtyOptions sets this variable to "on" in every child environment it builds.
    /// </summary>
    internal const string AntigravityStatusVariable = "AGY_CLI_OSC7501";
    // Upper bounds of the startup sequence, used only when the event-driven
    // signal does not arrive first.
    const string MetaEnter = "\x1b\r";
    /// <summary>
    /// Only the first startup wait uses this bound. A shell that prints nothing within 800 ms does
    /// not stop the sequence, which goes on to settle geometry anyway.
    /// </summary>
    static readonly TimeSpan FirstOutputTimeout = TimeSpan.FromMilliseconds(800);
    /// <summary>
    /// If the harness paste cue does not arrive within this bound, AwaitPromptWindowAsync returns
    /// false and the startup prompt is inserted as an unsubmitted draft.
    /// </summary>
    static readonly TimeSpan HarnessUpTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The quiet period that DecidePaste requires after the last resize, or after the last output
    /// when called from WaitForInputIdleAsync.
    /// </summary>
    static readonly TimeSpan ResizeQuietWindow = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// The minimum time WaitForInputIdleAsync waits after the harness came up, even if the stream
    /// is already quiet.
    /// </summary>
    static readonly TimeSpan MinSettleDelay = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// DecidePaste returns Paste once this long has passed since its start tick, whatever the
    /// activity. This keeps every quiet-wait loop bounded at five seconds.
    /// </summary>
    static readonly TimeSpan IdleCap = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Poll period shared by the quiet, idle, shell-prompt, geometry and question-answer loops.
    /// </summary>
    static readonly TimeSpan PasteIdlePollInterval = TimeSpan.FromMilliseconds(40);
    static readonly TimeSpan InputReadyTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// The margin added after the alternate-screen cue, passed to WaitForResizeQuietAsync before
    /// the prompt window is considered open.
    /// </summary>
    static readonly TimeSpan InputSettleDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// The margin WaitForResizeQuietAsync applies before the Enter that follows a typed command or
    /// a typed startup prompt.
    /// </summary>
    static readonly TimeSpan CommandSubmitSettleDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Each echo wait is bounded by this value. Because a retype gets a second window of its own,
    /// delivery can take about 2.4 s before it ends as RetypedNoEcho.
    /// </summary>
    static readonly TimeSpan DeliveryEchoTimeout = TimeSpan.FromMilliseconds(1200);
    static readonly TimeSpan DeliveryEchoPollInterval = TimeSpan.FromMilliseconds(40);
    // Launch-geometry settle: the launch command is not typed until the
    // resizes a just-visible terminal reports have gone quiet.
    static readonly TimeSpan LaunchGeometryTimeout = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// SettleTerminalGeometryAsync returns once no resize has been stamped for this long, or when
    /// the overall LaunchGeometryTimeout deadline passes.
    /// </summary>
    static readonly TimeSpan LaunchResizeQuietWindow = TimeSpan.FromMilliseconds(250);
    // The shell readiness window: the line editor is up, or the shell is quiet
    // and in the foreground.
    internal static readonly TimeSpan ShellPromptTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Both the polling gate in AwaitShellAtPromptAsync and DecideShellReadiness require this much
    /// silence before a foreground probe can count.
    /// </summary>
    internal static readonly TimeSpan ShellQuietWindow = TimeSpan.FromMilliseconds(400);
    // Foreground probes are spaced rather than run on every poll.
    static readonly TimeSpan ShellProbeSpacing = TimeSpan.FromMilliseconds(200);
    // Safeguard for a terminal that is not visible-and-sized when the natural
    // signals are checked (hidden tab, zero-size web view).
    static readonly TimeSpan TerminalSizedTimeout = TimeSpan.FromSeconds(4);

    // --- Restoring a broken terminal -------------------------------------------
    // A native web view's content process can die. The durable detector is the
    // pump's own InvokeScript exception, backstopped by the native hooks.
    internal const int InvokeFailureRecoveryThreshold = 3;
    /// <summary>
    /// ShouldReportInvokeFailure logs the 1st consecutive failure and then the 25th, 50th and so
    /// on, so a stuck view logs without flooding the log.
    /// </summary>
    internal const int InvokeFailureLogEvery = 25;
    /// <summary>
    /// Together with RecoveryWindow, this means a fourth trigger within five minutes of three
    /// recorded reloads is rate limited rather than reloaded.
    /// </summary>
    internal const int MaxRecoveryAttempts = 3;
    // Slow, bounded repair: a terminal that cannot reload stops after three
    // attempts within the window rather than churning.
    internal static readonly TimeSpan RecoveryWindow = TimeSpan.FromMinutes(5);
    // How long pump writes idle once a reload is queued, so the navigation
    // lands ahead of the backlog. Bounded, so a navigation that never completes
    // does not starve the page.
    internal static readonly TimeSpan RecoveryPendingTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How often the paused pumps check whether the pending reload has cleared or timed out.
    /// </summary>
    static readonly TimeSpan RecoveryPausePollInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// RetryRecoveryAfterTimeoutAsync waits the pending timeout plus this margin, 16 s in total. By
    /// then DecideRecovery no longer returns Ignore for the same pending stamp and can choose a
    /// fresh reload.
    /// </summary>
    static readonly TimeSpan RecoveryRetryMargin = TimeSpan.FromSeconds(1);

    // Form of the reload nudge: cols x (rows-1), then back to the real size
    // RepaintNudgeHold later, so the reloaded page gets a repaint.
    internal static readonly TimeSpan RepaintNudgeHold = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Static, so the page assembled by the first BuildHtml call is reused by every later session
    /// in the process.
    /// </summary>
    static string? _htmlCache;

    /// <summary>
    /// Read in OnEnvironmentRequested. Only the exact value "1" turns offscreen hosting on.
    /// </summary>
    internal const string WebView2OffscreenEnvVar = "ZENSAVEX_WEBVIEW2_OFFSCREEN";
    /// <summary>
    /// A single carriage return, which the PTY line discipline and the harnesses treat as Enter. It
    /// is shared by SubmitEnter, SubmitAfterSettleAsync and the startup submit.
    /// </summary>
    internal static readonly byte[] EnterBytes = [(byte)'\r'];

    // Executables that are an interactive shell or a pass-through to one.
    static readonly HashSet<string> InteractiveShellsAndRelays = new(StringComparer.OrdinalIgnoreCase)
    {
        "sh", "dash", "fish", "nu", "tcsh", "csh", "elvish", "xonsh",
        "tmux", "screen", "zellij",
        "ssh", "mosh", "mosh-client",
        "docker", "podman", "nix", "nix-shell", "poetry",
    };

    /// <summary>
    /// The placement text logged when the launch command is typed as is, with no argument form
    /// involved.
    /// </summary>
    internal const string PlainCommandPlacement = "plain command";
    // A file-link request carries at most this many rows; rows past the cap are
    // ignored.
    const int MaxFileLinkRows = 64;

    // Cleared in every child environment.
    internal static readonly string[] RunMarkers =
    [
        "ZENSAVEX_RUN_ID",
        "ZENSAVEX_RUN_EXEC",
        "ZENSAVEX_RUN_TOKEN",
        "ZENSAVEX_RUN_OUTBOX"
    ];

    // Resolved on first use.
    static readonly Lazy<string> DefaultFolderSessionsRoot = new(() =>
        AgentGitEnvironment.SessionsRootFor(PlatformPaths.GetDefaultDataRoot()));
    /// <summary>
    /// Like the sessions root above, the data-root lookup is deferred until BuildPtyOptions first
    /// needs a default.
    /// </summary>
    static readonly Lazy<string> DefaultStandaloneRoot = new(() =>
        AgentGitEnvironment.StandaloneRootFor(PlatformPaths.GetDefaultDataRoot()));

    // Raised on the UI thread when the shell exits or fails to spawn.
    public event EventHandler? ProcessExited;
    // The user pressed a key that interrupts an agent (Escape, Ctrl+C).
    // Raised on the UI thread.
    public event EventHandler? InterruptKeyTyped;

    readonly Avalonia.Controls.NativeWebView _web;
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The read loop is the only writer and ConsumeOutputAsync the only reader. Output produced
    /// before the consumer starts simply accumulates here.
    /// </summary>
    readonly Channel<byte[]> _output = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    /// <summary>
    /// Serialises PTY writes coming from the UI thread, the startup task, deferred submits and
    /// thread-pool status replies, so one write's bytes are never interleaved with another's.
    /// </summary>
    readonly object _writeLock = new();
    // Posted from the PTY read loop; raised on the UI thread.
    public event EventHandler<AgentStatusReport>? AgentStatusReported;
    // Progress and attention signals decoded from the stream. Raised on the UI
    // thread, one post per decoded sequence.
    public event EventHandler<TerminalSignal>? TerminalSignalReported;
    readonly string _workingDir;
    /// <summary>
    /// This and the other startup strings are trimmed in the constructor and are null when blank,
    /// so RunStartupBodyAsync can test them for null alone.
    /// </summary>
    readonly string? _startupCommand;
    readonly string? _startupArgumentCommand;
    readonly string? _startupPrompt;
    /// <summary>
    /// When false, a prompt whose echo was seen is still left as a draft, with the outcome
    /// SubmitNotAllowed.
    /// </summary>
    readonly bool _submitTypedPrompt;
    /// <summary>
    /// Not readonly: FireOnce swaps it to null when it fires, and AddCallback appends to it with a
    /// compare-and-swap.
    /// </summary>
    Action? _harnessStarted;
    readonly Func<string, Task>? _openUrl;
    readonly Action<string>? _openDocument;
    readonly string? _windowsShell;
    readonly string? _tabId;
    readonly string? _claudeConfigDir;
    // Diagnostic timestamps; zero until the signal is seen.
    long _pasteCueTicks;
    long _inputReadyTicks;
    /// <summary>
    /// Carried between reads by ScanPasteReady, so a disable seen in one slice lets an enable in a
    /// later slice count.
    /// </summary>
    bool _sawPasteDisable;
    // The harness has drawn and left its alternate screen since launch.
    volatile bool _alternateScreenLeft;
    volatile bool _watchAlternateScreenLeave;
    /// <summary>
    /// Compared with _userEnterTicks: a status report newer than the user's Enter lets typing go
    /// ahead after a harness question.
    /// </summary>
    long _agentStatusReportTicks;
    /// <summary>
    /// Stamped whenever a question marker is found while _watchHarnessQuestion is set.
    /// HarnessAskedSince treats zero as "never asked".
    /// </summary>
    long _harnessQuestionTicks;
    /// <summary>
    /// Stamped only for an Enter typed while a question is watched.
    /// AwaitHarnessQuestionAnsweredAsync waits until it is newer than the question stamp.
    /// </summary>
    long _userEnterTicks;
    // Whether output is scanned for a harness's own question.
    volatile bool _watchHarnessQuestion;
    /// <summary>
    /// Makes the Output signal at the start of a harness episode fire once per session.
    /// </summary>
    bool _launchOutputSignalled;
    /// <summary>
    /// Set only by the constructor, so the status-query behaviour is fixed for the life of the
    /// session.
    /// </summary>
    readonly bool _answerProgramStatusQuery;
    /// <summary>
    /// Stamped by the read loop for every read. The shell-readiness and input-idle loops measure
    /// silence against it.
    /// </summary>
    long _lastOutputTicks;
    /// <summary>
    /// The word ObserveDeliveryEcho searches for. It is null when no echo is watched, and
    /// VerifyDeliveryAsync clears it in its finally block.
    /// </summary>
    volatile string? _echoNeedle;
    /// <summary>
    /// Set by the read loop when the needle appears; polled by WaitForEchoAsync.
    /// </summary>
    volatile bool _echoSeen;
    // Last PTY resize requested by the page.
    long _lastResizeTicks;

    /// <summary>
    /// Holds the prompt-window task that RunStartupBodyAsync awaits after typing the launch
    /// command.
    /// </summary>
    volatile Task<bool>? _promptGate;
    // True once the harness command has been typed. Untyped output (the shell's
    // own prompt) is ignored when looking for the harness's alternate screen.
    volatile bool _harnessLaunched;
    bool _webView2OffscreenRequested;
    bool _navigated;
    bool _sized;
    /// <summary>
    /// An int so Interlocked.Exchange can flip it from 0 to 1. Only the caller that sees the old
    /// value 0 runs a deferred launch.
    /// </summary>
    int _deferredLaunchRequested;
    bool _consumerStarted;
    bool _disposed;
    /// <summary>
    /// The native view pointer the termination hook was registered on, or zero when none was
    /// stored. UnregisterProcessTerminationHook uses it.
    /// </summary>
    nint _terminationHookWebView;
    volatile bool _recoveryPending;
    /// <summary>
    /// Read with Volatile.Read by the pumps and the retry task. It identifies which reload is
    /// pending and when the pending window started.
    /// </summary>
    long _recoveryPendingSinceTicks;
    /// <summary>
    /// Limits the rate-limit warning to one per run of failures. A completed navigation resets it.
    /// </summary>
    bool _recoveryGivenUp;
    /// <summary>
    /// Armed by each reload; consumed by the next ApplyPtySize, which decides whether to nudge.
    /// </summary>
    volatile bool _repaintNudgePending;
    /// <summary>
    /// An int flag used with Interlocked.Exchange, so only one typed command waits for its Enter at
    /// a time.
    /// </summary>
    int _commandSubmitPending;
    /// <summary>
    /// The last size sent to the PTY, used both for skipping redundant resizes and for deciding on
    /// a nudge. Zero means no size has been sent yet.
    /// </summary>
    int _lastPtyCols, _lastPtyRows;
    /// <summary>
    /// Holds a size reported before the PTY existed. TakePendingPtySize reads and clears it after
    /// the spawn.
    /// </summary>
    int _pendingPtyCols, _pendingPtyRows;
    /// <summary>
    /// Bumped on every real resize, so a pending nudge restore can see that a newer size superseded
    /// it.
    /// </summary>
    int _ptyResizeGeneration;
    IPtyConnection? _pty;
    /// <summary>
    /// Each scanner keeps its own tail of bytes carried from the previous read, so a marker split
    /// across two reads is still found. All tails are touched only on the read-loop path.
    /// </summary>
    byte[] _scanTail = [];
    byte[] _altScreenScanTail = [];
    byte[] _shellLineEditorScanTail = [];
    byte[] _altScreenLeaveScanTail = [];
    byte[] _harnessQuestionScanTail = [];
    byte[] _agentStatusScanTail = [];
    /// <summary>
    /// Stateful across reads; it appends decoded signals to _signalBatch, which is drained after
    /// every slice.
    /// </summary>
    readonly TerminalSignalScanner _signalScanner = new();
    readonly List<TerminalSignal> _signalBatch = new();
    byte[] _echoScanTail = [];

    // Lifecycle observables for the startup sequence. Each transitions once.
    readonly TaskCompletionSource _firstOutput =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed by the shell's own bracketed-paste enable seen before launch.
    /// AwaitShellAtPromptAsync treats it as the line editor being up.
    /// </summary>
    readonly TaskCompletionSource _shellLineEditorUp =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed by the disable-then-enable paste cue seen after launch. It opens the prompt window
    /// in AwaitPromptWindowAsync.
    /// </summary>
    readonly TaskCompletionSource _harnessAcceptsPaste =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed when the alternate-screen enter marker appears after launch. IsHarnessInputReady
    /// reads it.
    /// </summary>
    readonly TaskCompletionSource _harnessInputReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed by the first positive resize or ready size from the page, through
    /// MarkTerminalSized.
    /// </summary>
    readonly TaskCompletionSource _terminalSized =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Recovery state: timestamps of recent reloads (pruned by the window).
    readonly List<long> _recoveryAttemptTicks = new();

    /// <summary>
    /// Blank strings become null and most strings are trimmed, then the web-view events are wired
    /// and the PTY spawn starts. The constructor does not wait for the spawn.
    /// </summary>
    public WebTerminalSession(
        Avalonia.Controls.NativeWebView web,
        string workingDir,
        string? startupCommand = null,
        string? startupPrompt = null,
        string? windowsShell = null,
        Func<string, Task>? openUrl = null,
        string? tabId = null,
        string? claudeConfigDir = null,
        Action? harnessStarted = null,
        string? argumentCommand = null,
        bool submitTypedPrompt = false,
        Action<string>? openDocument = null,
        bool answerProgramStatusQuery = false)
    {
        _web = web;
        _answerProgramStatusQuery = answerProgramStatusQuery;
        _workingDir = workingDir;
        _startupCommand = string.IsNullOrWhiteSpace(startupCommand)
            ? null
            : startupCommand.Trim();
        _startupArgumentCommand = string.IsNullOrWhiteSpace(argumentCommand)
            ? null
            : argumentCommand.Trim();
        _startupPrompt = string.IsNullOrWhiteSpace(startupPrompt)
            ? null
            : startupPrompt.Trim();
        _submitTypedPrompt = submitTypedPrompt;
        _harnessStarted = harnessStarted;
        _windowsShell = string.IsNullOrWhiteSpace(windowsShell) ? null : windowsShell.Trim();
        _openUrl = openUrl;
        _openDocument = openDocument;
        _tabId = string.IsNullOrWhiteSpace(tabId) ? null : tabId;
        _claudeConfigDir = string.IsNullOrWhiteSpace(claudeConfigDir) ? null : claudeConfigDir.Trim();

        // The handlers are attached before the spawn begins, so adapter creation, load and page
        // messages that arrive during spawning are still seen. Dispose detaches the same set.
        _web.EnvironmentRequested += OnEnvironmentRequested;
        _web.AdapterCreated += OnAdapterCreated;
        _web.AdapterDestroyed += OnAdapterDestroyed;
        _web.Loaded += OnWebLoaded;
        _web.NavigationStarted += OnNavigationStarted;
        _web.NavigationCompleted += OnNavigationCompleted;
        _web.WebMessageReceived += OnWebMessageReceived;

        // Not awaited. A spawn failure surfaces only through ProcessExited, which is posted to the
        // UI thread.
        InitPtyAsync();
    }

    // Exact match, so the opt-in cannot be set by accident.
    internal static bool IsWebView2OffscreenRequested(string? value) => value == "1";

    // Creates the WebView2 environment with a profile folder under the data
    // root, rather than next to the executable where it may not be writable.
    void OnEnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        // On hosts other than WebView2 the event is ignored, and the environment keeps its
        // defaults.
        if (e is not WindowsWebView2EnvironmentRequestedEventArgs args) return;
        try
        {
            // Creates a "webview2" folder under the default data root for the user data.
            // CreateDirectory is a no-op when the folder already exists.
            var folder = Path.Combine(PlatformPaths.GetDefaultDataRoot(), "webview2");
            Directory.CreateDirectory(folder);
            args.UserDataFolder = folder;
        }
        catch
        {
            // No directory: the environment keeps the runtime default.
        }
        // Checked after the folder step, so a failed directory creation does not prevent offscreen
        // hosting.
        if (IsWebView2OffscreenRequested(
                Environment.GetEnvironmentVariable(WebView2OffscreenEnvVar)))
        {
            args.ExperimentalOffscreen = true;
            // Remembered so OnAdapterCreated can log which hosting scenario the package actually
            // chose.
            _webView2OffscreenRequested = true;
        }
    }

    void OnAdapterCreated(object? sender, WebViewAdapterEventArgs e)
    {
        if (_webView2OffscreenRequested)
        {
            Log.Information(
                "Terminal WebView: {EnvVar}=1 requested WebView2 offscreen hosting; the package chose {Hosting} (runtime {Version})",
                WebView2OffscreenEnvVar,
                (_web.AdapterInfo as DetailedWebViewAdapterInfo)?.SupportedScenarios,
                _web.AdapterInfo?.Version);
        }
        // No warnings are logged here, because the native handle may not resolve yet.
        // OnNavigationCompleted repeats both calls with warnings enabled.
        NeutralizeNativeDragTarget(e.TryGetPlatformHandle(), warnIfUnresolved: false);
        InstallProcessTerminationHook(e.TryGetPlatformHandle(), warnIfUnresolved: false);
        // This is the first of the two navigation attempts; the _navigated flag turns whichever
        // comes second into a no-op.
        TryNavigate();
    }

    void OnAdapterDestroyed(object? sender, WebViewAdapterEventArgs e)
    {
        // The destroyed native host takes the loaded page with it; a re-created
        // adapter must be navigated again for the terminal to come back.
        _navigated = false;
        // The hook belonged to the destroyed native view, so its stored pointer is released before
        // a new adapter installs another one.
        UnregisterProcessTerminationHook();
        Log.Information("Terminal WebView: native adapter destroyed; the terminal page will be re-navigated when a new adapter appears");
    }

    void OnWebLoaded(object? sender, RoutedEventArgs e) => TryNavigate();

    /// <summary>
    /// The flag is set before NavigateToString runs. A later AdapterCreated or Loaded event
    /// therefore cannot load the page a second time, and only a thrown exception resets it.
    /// </summary>
    void TryNavigate()
    {
        if (_navigated || _disposed)
        {
            return;
        }
        _navigated = true;
        try
        {
            // The page gets BaseUri as its origin. ClassifyNavigation allows exactly that URI and
            // intercepts other web navigations.
            _web.NavigateToString(BuildHtml(), BaseUri);
        }
        catch
        {
            // A failed attempt (no adapter yet, adapter torn down mid-call) must
            // leave the session retryable from AdapterCreated and OnWebLoaded.
            _navigated = false;
        }
    }

    // Routes OS file drops away from the native web view to the managed drop
    // handlers: on Windows by disabling WebView2's external drop, on macOS
    // through the native drag-routing interop.
    void NeutralizeNativeDragTarget(IPlatformHandle? handle, bool warnIfUnresolved)
    {
        // Also called after every completed navigation, so it returns early once the session is
        // disposed.
        if (_disposed) return;
        // Windows is handled through the WebView2 controller alone. Other non-macOS platforms get
        // no drag handling here.
        if (OperatingSystem.IsWindows())
        {
            DisableWebView2ExternalDrop(handle, warnIfUnresolved);
            return;
        }
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            var result = MacWebViewDragInterop.NeutralizeDragRouting(handle);
            // A null result means the native view could not be resolved from the handle. That is
            // expected during adapter creation, where warnings are off.
            if (result is not { } routed)
            {
                if (warnIfUnresolved)
                {
                    Log.Warning("Terminal WebView: could not resolve the WKWebView native handle; Finder drops onto the terminal may not work");
                }
                return;
            }
            // Only these two outcomes are logged as warnings; any other override result passes
            // silently into the check below.
            switch (routed.Override)
            {
                case MacWebViewDragInterop.DropOverride.ClassUnresolved:
                    Log.Warning("Terminal WebView: the WKWebView does not report a class inside its own class chain (KVO observed: {ViewWasKvoObserved}); the drop hit-test hook is left off and Finder drops onto the terminal may not work",
                        routed.ViewWasKvoObserved);
                    break;
                case MacWebViewDragInterop.DropOverride.HookMissing:
                    Log.Warning("Terminal WebView: the WKWebView class has no drop hit-test hook to gate; drop routing now rests on the drag-type registrations alone");
                    break;
            }
            // Logged only when this call changed something, so the repeat calls after each
            // navigation stay quiet once routing is in place.
            if (routed.OverrideInstalledNow || routed.AncestorRegisteredNow)
            {
                Log.Information("Terminal WebView: drop routing neutralized (hitTest override installed: {Override}, KVO observed: {ViewWasKvoObserved}, {Count} drag types unregistered, OS drag types registered on the Avalonia view: {Ancestor}); OS drags now route to the managed drop handlers",
                    routed.OverrideInstalledNow,
                    routed.ViewWasKvoObserved, routed.UnregisteredTypeCount,
                    routed.AncestorRegisteredNow);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Terminal WebView: failed to neutralize native drag routing; Finder drops onto the terminal may not work");
        }
    }

    void DisableWebView2ExternalDrop(IPlatformHandle? handle, bool warnIfUnresolved)
    {
        try
        {
            var disabled = WindowsWebViewDragInterop.DisableExternalDrop(handle);
            // Nullable: true means the drop was disabled, false means the controller resolved but
            // was not changed, and null means the handle did not resolve, as the HasValue log
            // field below reports.
            if (disabled == true)
            {
                Log.Information("Terminal WebView: external drops disabled on the WebView2 controller; OS drags now route to the managed drop handlers");
            }
            else if (warnIfUnresolved)
            {
                Log.Warning("Terminal WebView: could not disable external drops on the WebView2 controller (handle resolved: {Resolved}); file drops fall back to the cancelled-navigation harvest",
                    disabled.HasValue);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Terminal WebView: failed to disable WebView2 external drops; file drops fall back to the cancelled-navigation harvest");
        }
    }

    // --- Process-termination hook -------------------------------------------
    // macOS only: hooks the navigation delegate so a crashed web-content
    // process triggers a reload.
    void InstallProcessTerminationHook(IPlatformHandle? handle, bool warnIfUnresolved)
    {
        // Runs on macOS only. Elsewhere the output-pump detector in ConsumeOutputAsync is the only
        // crash signal.
        if (!OperatingSystem.IsMacOS() || _disposed) return;
        try
        {
            // The callback runs on whatever thread the native delegate uses, which is why
            // OnWebContentProcessTerminated posts to the UI thread.
            var installed = MacWebViewProcessTerminationInterop.Install(
                handle, OnWebContentProcessTerminated);
            if (installed is not { } registered)
            {
                if (warnIfUnresolved)
                {
                    Log.Warning("Terminal WebView: could not resolve the WKWebView native handle; a crashed page recovers only via the output-pump detector");
                }
                return;
            }
            var (result, webView) = registered;
            // A result of NoDelegate carries no registration, so no pointer is stored and a later
            // unregister has nothing to undo.
            if (result != MacWebViewProcessTerminationInterop.InstallResult.NoDelegate)
            {
                _terminationHookWebView = webView;
            }
            switch (result)
            {
                case MacWebViewProcessTerminationInterop.InstallResult.Installed:
                    Log.Information("Terminal WebView: web-content-process termination hook installed on the navigation delegate; a crashed page now reloads automatically");
                    break;
                // Like the unresolved-handle warning, this case is reported only on the
                // navigation-completed pass.
                case MacWebViewProcessTerminationInterop.InstallResult.NoDelegate when warnIfUnresolved:
                    Log.Warning("Terminal WebView: the WKWebView has no navigation delegate to hook; a crashed page recovers only via the output-pump detector");
                    break;
                case MacWebViewProcessTerminationInterop.InstallResult.ForeignHandler:
                    Log.Warning("Terminal WebView: the navigation delegate's class already handles web-content-process termination itself, so Zensavex's hook is left off; a crashed page recovers only via the output-pump detector");
                    break;
                case MacWebViewProcessTerminationInterop.InstallResult.DelegateClassUnresolved:
                    Log.Warning("Terminal WebView: the navigation delegate does not report a class inside its own class chain, so the termination hook is left off; a crashed page recovers only via the output-pump detector");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Terminal WebView: failed to install the web-content-process termination hook; a crashed page recovers only via the output-pump detector");
        }
    }

    void UnregisterProcessTerminationHook()
    {
        if (!OperatingSystem.IsMacOS()) return;
        // The field is cleared before the native call, so a second call, from Dispose after
        // AdapterDestroyed for example, returns at the zero check.
        var webView = _terminationHookWebView;
        _terminationHookWebView = nint.Zero;
        if (webView == nint.Zero) return;
        try
        {
            MacWebViewProcessTerminationInterop.Unregister(webView);
        }
        catch
        {
            // Best-effort cleanup; the field is already cleared.
        }
    }

    /// <summary>
    /// Hops to the UI thread because TriggerRecovery touches the adapter, the navigation flag and
    /// the attempt list, all of which belong to the UI thread.
    /// </summary>
    void OnWebContentProcessTerminated()
    {
        // Hop to the UI thread before touching the adapter.
        Dispatcher.UIThread.Post(() => TriggerRecovery("web content process terminated"));
    }

    // --- Recovery ---------------------------------------------------------------
    // The pump's InvokeScript failures and the native termination hook both
    // converge on TriggerRecovery.
    void TriggerRecovery(string reason)
    {
        // Failures reported after disposal are dropped: the posted lambdas may run after Dispose.
        if (_disposed) return;

        var now = Environment.TickCount64;
        // With a five-minute window, a stamp recorded at 0 s is removed by a trigger at 300 s or
        // later, so it stops counting toward the three-attempt limit.
        _recoveryAttemptTicks.RemoveAll(t => now - t >= (long)RecoveryWindow.TotalMilliseconds);

        // Two outcomes return early; falling through the switch means Reload.
        switch (DecideRecovery(now, _recoveryAttemptTicks, _recoveryPending,
                    Volatile.Read(in _recoveryPendingSinceTicks),
                    MaxRecoveryAttempts, RecoveryWindow, RecoveryPendingTimeout))
        {
            case RecoveryDecision.Ignore:
                return;

            case RecoveryDecision.RateLimited:
                if (!_recoveryGivenUp)
                {
                    _recoveryGivenUp = true;
                    Log.Warning("Terminal WebView: the terminal page crashed {Count} times within {Window}; giving up automatic recovery ({Reason})",
                        _recoveryAttemptTicks.Count, RecoveryWindow, reason);
                }
                return;
        }

        // Only reloads are recorded; ignored and rate-limited triggers add no stamp.
        _recoveryAttemptTicks.Add(now);
        // Stamped before navigating so the pump pauses ahead of the reload.
        Volatile.Write(ref _recoveryPendingSinceTicks, now);
        _recoveryPending = true;
        // Ensures the next size the reloaded page reports goes through the nudge check in
        // ApplyPtySize.
        _repaintNudgePending = true;
        Log.Warning("Terminal WebView: terminal page is dead ({Reason}); reloading it (attempt {Attempt} of {Max})",
            reason, _recoveryAttemptTicks.Count, MaxRecoveryAttempts);

        // Cleared so that TryNavigate really loads the page again, as it would after a destroyed
        // adapter.
        _navigated = false;
        TryNavigate();
        // A reload that never completes is retried once the pending window ends.
        _ = RetryRecoveryAfterTimeoutAsync(now);
    }

    /// <summary>
    /// pendingSince is the stamp of the reload this task watches. It is compared below, so only the
    /// reload that is still pending gets retried.
    /// </summary>
    async Task RetryRecoveryAfterTimeoutAsync(long pendingSince)
    {
        try
        {
            // Cancelled by Dispose through _cts; the retry is then abandoned.
            await Task.Delay(RecoveryPendingTimeout + RecoveryRetryMargin, _cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // The check and retry run on the UI thread, where TriggerRecovery expects to run.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed || !_recoveryPending) return;
            // OnNavigationCompleted clears the flag; a later reload has
            // re-stamped it. Either way this reload is no longer the one to repair.
            if (Volatile.Read(in _recoveryPendingSinceTicks) != pendingSince) return;
            // Called with the pending flag still set, but now past the pending timeout, so
            // DecideRecovery chooses Reload or RateLimited rather than Ignore.
            TriggerRecovery("recovery reload never completed");
        });
    }

    /// <summary>
    /// Runs after every completed navigation, the first load and recovery reloads alike.
    /// </summary>
    void OnNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        // Idempotent; warned here, because a reload whose hooks cannot be
        // installed must be visible.
        NeutralizeNativeDragTarget(_web.TryGetPlatformHandle(), warnIfUnresolved: true);
        InstallProcessTerminationHook(_web.TryGetPlatformHandle(), warnIfUnresolved: true);
        // Clearing the flag releases PauseWhileRecoveryPendingAsync, so both pumps resume into the
        // new page.
        if (_recoveryPending)
        {
            _recoveryPending = false;
            // A completed reload means the page is healthy again, so the
            // attempt budget is renewed.
            _recoveryGivenUp = false;
            Log.Information("Terminal WebView: terminal page reloaded after a crash; output resumes");
        }
        // Usually already armed by the page's own ready message.
        EnsureConsumerStarted();

        // The && chain makes the call a no-op rather than a script error when the page's bridge
        // object is not defined.
        _web.InvokeScript("window.zensavexTerm && window.zensavexTerm.focus()");

        // Ends the completion handler by asking the page to refit itself; Refit returns at once if
        // the session is already disposed.
        Refit();
    }

    /// <summary>
    /// Public so the host view can ask the page to refit, for example after its own layout changes.
    /// </summary>
    public void Refit()
    {
        if (_disposed)
        {
            return;
        }

        // Every member is checked before the call, so a page without a refit function ignores the
        // request.
        _web.InvokeScript("window.zensavexTerm && window.zensavexTerm.refit && window.zensavexTerm.refit()");
    }

    /// <summary>
    /// Spawns at a placeholder 80x24. The page's real size is applied later, either from the
    /// pending slot or from the page's own messages.
    /// </summary>
    async Task InitPtyAsync()
    {
        try
        {
            _pty = await PtyProvider.SpawnAsync(
                BuildPtyOptions(_workingDir, 80, 24, _windowsShell, _tabId, _claudeConfigDir),
                _cts.Token);
        }
        catch (Exception)
        {
            // A spawn failure is reported to listeners as a process exit, after disposal has been
            // checked on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed)
                {
                    ProcessExited?.Invoke(this, EventArgs.Empty);
                }
            });
            return;
        }

        // The PTY raises this on its own thread; the post moves the event to the UI thread, as the
        // ProcessExited contract states.
        _pty.ProcessExited += (_, _) =>
            Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed)
                {
                    ProcessExited?.Invoke(this, EventArgs.Empty);
                }
            });

        // A size the page reported while the PTY was still spawning is applied
        // now, on the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            // When the continuation already runs on the UI thread, the pending size is applied
            // directly instead of through a post.
            ApplyPendingPtySize();
        }
        else
        {
            Dispatcher.UIThread.Post(ApplyPendingPtySize);
        }

        // Both tasks are started and not awaited. The read loop handles its own errors, and the
        // startup body returns early when there is no command.
        _ = ReadLoopAsync(_pty.ReaderStream, _cts.Token);
        _ = RunStartupSequenceAsync();
    }

    void ApplyPendingPtySize()
    {
        if (_disposed)
        {
            return;
        }
        if (TakePendingPtySize(ref _pendingPtyCols, ref _pendingPtyRows)
            is not { } size)
        {
            return;
        }
        ApplyPtySize(size.Cols, size.Rows);
        // Set here so that OnReady does not resize again for a size the pending slot already
        // delivered.
        _sized = true;
    }

    // Read-and-clear of the post-spawn size slot. A non-positive end is not a
    // size and leaves the slot untouched.
    internal static (int Cols, int Rows)? TakePendingPtySize(
        ref int pendingCols, ref int pendingRows)
    {
        // For example, a slot holding 120 columns and 0 rows returns null and keeps the 120, so
        // only a complete size is ever applied.
        if (pendingCols <= 0 || pendingRows <= 0)
        {
            return null;
        }

        var size = (pendingCols, pendingRows);
        pendingCols = 0;
        pendingRows = 0;
        return size;
    }

    // Holds the pumps while a reload is queued, so writes do not land in the
    // page being replaced. Bounded, and abandoned on cancellation or disposal.
    async Task PauseWhileRecoveryPendingAsync(CancellationToken ct)
    {
        // Ends when the reload completes, on disposal, on cancellation, or 15 s after the pending
        // stamp. A cancelled delay throws OperationCanceledException, which the callers catch.
        while (_recoveryPending && !_disposed && !ct.IsCancellationRequested
               && Environment.TickCount64 - Volatile.Read(in _recoveryPendingSinceTicks)
                  < (long)RecoveryPendingTimeout.TotalMilliseconds)
        {
            await Task.Delay(RecoveryPausePollInterval, ct).ConfigureAwait(false);
        }
    }

    async Task ReadLoopAsync(Stream reader, CancellationToken ct)
    {
        // One 16 KiB buffer is reused for every read, which also caps each channel item at 16 KiB.
        byte[] buffer = new byte[16 * 1024];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await PauseWhileRecoveryPendingAsync(ct).ConfigureAwait(false);

                var read = await reader.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }

                // The copy is needed because the channel keeps the array until the consumer reads
                // it, while the buffer is overwritten by the next read.
                var slice = new byte[read];
                Array.Copy(buffer, slice, read);

                Volatile.Write(ref _lastOutputTicks, Environment.TickCount64);
                // An unbounded writer refuses only after completion, which happens in Dispose; the
                // loop then stops.
                if (!_output.Writer.TryWrite(slice))
                {
                    break;
                }

                // The scanners run after the slice is queued, so the page display is not held up
                // by scanning. They run only on this loop, which keeps their tail fields
                // single-threaded.
                ObserveStartupSignals(slice);
                ObserveAgentStatusReports(slice);
                ObserveTerminalSignals(slice);
            }
        }
        catch (Exception)
        {
            // Stream closed; the shell exited.
        }
        finally
        {
            // Completing the writer makes WaitToReadAsync in the consumer return false once the
            // queue drains, which ends that task.
            _output.Writer.TryComplete();
        }
    }

    // One batch goes out as one InvokeScript call, awaited before the next, so
    // writes reach the page in order.
    async Task ConsumeOutputAsync(CancellationToken ct)
    {
        var reader = _output.Reader;
        // Consecutive InvokeScript failures; reset by the first success.
        var consecutiveInvokeFailures = 0;
        try
        {
            // The consumer is started by EnsureConsumerStarted, so everything read before the page
            // was ready is drained here in order.
            while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                await PauseWhileRecoveryPendingAsync(ct).ConfigureAwait(false);

                var total = 0;
                var parts = new List<byte[]>();
                // If 20 chunks of 16 KiB are queued, the first 16 reach exactly 262144 bytes and
                // the loop stops. The other 4 go out in the next batch.
                while (total < MaxBatchBytes && reader.TryRead(out var part))
                {
                    parts.Add(part);
                    total += part.Length;
                }

                // Skips a wake that found nothing to read.
                if (total == 0)
                {
                    continue;
                }

                // A single chunk is sent without the copy that Concat makes.
                var bytes = parts.Count == 1 ? parts[0] : Concat(parts, total);
                var js = BuildWriteScript(bytes);
                try
                {
                    // The script runs on the UI thread and is awaited before the next batch is
                    // built, so the page receives output in read order.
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
                    if (ct.IsCancellationRequested || _disposed)
                    {
                        return;
                    }
                    // A failed batch is not retried; the count only drives logging and recovery.
                    consecutiveInvokeFailures++;
                    // Log the first failure and every Nth after, so a stuck web
                    // view leaves an identifiable trace.
                    if (ShouldReportInvokeFailure(consecutiveInvokeFailures, InvokeFailureLogEvery))
                    {
                        Log.Warning(ex, "Terminal WebView: InvokeScript failed ({Count} consecutive); terminal output is being dropped until the page recovers", consecutiveInvokeFailures);
                    }
                    // A run of failures means the page has gone away; reload it.
                    if (ShouldTriggerRecoveryFromInvokeFailures(consecutiveInvokeFailures,
                            InvokeFailureRecoveryThreshold))
                    {
                        Dispatcher.UIThread.Post(() => TriggerRecovery("InvokeScript failed repeatedly"));
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Tab was closed; let the task complete.
        }
    }

    void OnWebMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        // ParseMessage returns an empty type for bodies it cannot parse, and an empty type matches
        // no case in the switch.
        var message = ParseMessage(e.Body);
        switch (message.Type)
        {
            case "input":
                // A missing or empty payload is ignored, and so is malformed base64 below.
                if (message.DataB64 is not { Length: > 0 })
                {
                    break;
                }
                byte[] data;
                try
                {
                    data = Convert.FromBase64String(message.DataB64);
                }
                catch (FormatException)
                {
                    break;
                }

                // Fails when the PTY is not spawned yet, or when the write throws. Nothing else
                // about the keystroke is reported in that case.
                if (!WriteInput(data))
                {
                    break;
                }

                // Only a lone Escape or Ctrl+C byte counts. A longer escape sequence, such as an
                // arrow key, contains Escape but is not an interrupt.
                if (IsInterruptKey(data))
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!_disposed)
                        {
                            InterruptKeyTyped?.Invoke(this, EventArgs.Empty);
                        }
                    });
                }

                // Any carriage return in the input, even inside pasted text, raises an Enter
                // signal.
                if (Array.IndexOf(data, (byte)'\r') >= 0)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!_disposed)
                        {
                            TerminalSignalReported?.Invoke(this,
                                new TerminalSignal(TerminalSignalKind.Enter, TerminalProgressState.Clear, null, null));
                        }
                    });
                }

                // An Enter typed while a harness question is watched may be
                // the answer to it.
                if (_watchHarnessQuestion && Array.IndexOf(data, (byte)'\r') >= 0)
                {
                    Volatile.Write(ref _userEnterTicks, Environment.TickCount64);
                }
                break;
            case "resize":
                // Sizes where either side is zero or negative are ignored. A valid size is both
                // sent to the PTY and stamped for the resize-quiet waits.
                if (message.Cols > 0 && message.Rows > 0)
                {
                    ApplyPtySize(message.Cols, message.Rows);
                    MarkTerminalSized();
                }
                break;
            case "paste":
                // Not awaited; HandlePasteAsync catches its own failures.
                HandlePasteAsync();
                break;
            case "ready":
                // The ready message also starts the output consumer, which is why output reaches
                // the page only after the page has reported in.
                OnReady(message.Cols, message.Rows);
                break;
            case "openLink":
                if (message.Url is not { Length: > 0 } url)
                {
                    break;
                }
                // A URL that resolves to a local file path is offered as a document. Otherwise it
                // falls through to the external URL opener.
                if (TerminalFileLinks.TryResolveFileUrl(url) is { } filePath)
                {
                    OpenDocument(filePath);
                    break;
                }
                if (_openUrl is not null)
                {
                    // Fire-and-forget onto the UI thread: an exception must not
                    // surface back into the message handler.
                    var open = _openUrl;
                    Dispatcher.UIThread.Post(async () =>
                    {
                        try
                        {
                            await open(url);
                        }
                        catch
                        {
                            // The opener's own diagnostics carry the detail.
                        }
                    });
                }
                break;
            case "findFileLinks":
                // Ignored unless rows arrived and a document opener exists, since the only use of
                // a link is OpenDocument.
                if (message.LinkRows is { Count: > 0 } rows
                    && _openDocument is not null)
                {
                    // Not awaited. The id lets the page match the answer to its request.
                    _ = AnswerFileLinksAsync(message.Id, message.Y, rows);
                }
                break;
            case "openDocument":
                // Paths from the page still go through the markdown and fully-qualified checks in
                // OpenDocument.
                if (message.Path is { Length: > 0 } docPath)
                {
                    OpenDocument(docPath);
                }
                break;
        }
    }

    // File links: match the rows' references against the working directory and
    // the home directory, then hand the ranges to xterm.
    async Task AnswerFileLinksAsync(int id, int hoveredY, IReadOnlyList<TerminalRow> rows)
    {
        // Failures are logged at debug level only, and the page then gets no answer for this id.
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Run on the thread pool, because File.Exists touches the disk for every candidate
            // path.
            var links = await Task.Run(() => TerminalFileLinks.Find(
                rows, hoveredY, _workingDir, home, File.Exists)).ConfigureAwait(false);
            var js = BuildFileLinksScript(id, links);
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
                    // The terminal is going away.
                }
            });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Terminal file links: lookup failed");
        }
    }

    /// <summary>
    /// Only fully qualified markdown paths are opened; relative or other paths return without a
    /// call.
    /// </summary>
    void OpenDocument(string path)
    {
        var open = _openDocument;
        if (open is null)
        {
            return;
        }
        if (!TerminalFileLinks.IsMarkdownPath(path) || !Path.IsPathFullyQualified(path))
        {
            return;
        }
        // Existence is checked on the UI thread right before opening, not when the link was
        // clicked.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed || !File.Exists(path))
            {
                return;
            }
            try
            {
                open(path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Terminal: opening a clicked markdown file failed");
            }
        });
    }

    /// <summary>
    /// Every navigation other than the page itself is cancelled here. File URLs and web URLs become
    /// input instead of being loaded.
    /// </summary>
    void OnNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        try
        {
            // Cancel is set before any follow-up action, so an exception from the insert or paste
            // still leaves the navigation cancelled.
            var decision = ClassifyNavigation(e.Request, BaseUri);
            if (decision == NavigationDecision.Allow)
            {
                return;
            }
            e.Cancel = true;
            switch (decision)
            {
                case NavigationDecision.CancelAndInsertFilePath:
                    // A dropped file arrives as a file URL. Its local path is quoted for the
                    // current platform's shell and followed by a space.
                    var quoted = QuotePathForTerminalInsert(e.Request.LocalPath, OperatingSystem.IsWindows());
                    WriteInput(Encoding.UTF8.GetBytes(quoted + " "));
                    FocusTerminal();
                    break;
                case NavigationDecision.CancelAndPasteText:
                    // A web URL is pasted as text plus a trailing space, not typed, so the page
                    // applies bracketed-paste cues when they are enabled.
                    PasteIntoTerminal(e.Request.AbsoluteUri + " ");
                    FocusTerminal();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Terminal WebView: handling a navigation start failed; the decision made before the failure stands");
        }
    }

    // Delivery path for page-bound text. The page's window.zensavexTerm.paste()
    // applies bracketed-paste cues when the program has enabled them.
    void PasteIntoTerminal(string text)
    {
        if (_disposed)
        {
            return;
        }

        // The text travels as base64 inside the script, so quotes or backslashes in it cannot
        // break the script string.
        var js = BuildPasteScript(text);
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
                // The page is going away.
            }
        });
    }

    // Hands keyboard focus back to the terminal after a synthetic navigation
    // (drop insert, paste) stole it.
    void FocusTerminal()
    {
        // Posted, so it runs after the current navigation handler has returned.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }

            // Focuses the native control first and then the terminal inside the page, because both
            // are needed for keystrokes to reach xterm.
            _web.Focus();
            _web.InvokeScript("window.zensavexTerm && window.zensavexTerm.focus()");
        });
    }

    // Dropped file paths are typed as quoted, space-separated arguments.
    public void InsertDroppedPaths(IReadOnlyList<string> paths)
    {
        if (_disposed)
        {
            return;
        }

        // An empty list yields an empty string and nothing is written.
        var insert = BuildDropInsert(paths, OperatingSystem.IsWindows());
        if (insert.Length == 0)
        {
            return;
        }
        // Paths are typed raw through WriteInput, unlike dropped text, which goes through the
        // page's paste path.
        WriteInput(Encoding.UTF8.GetBytes(insert));
        FocusTerminal();
    }

    // Dropped plain text pastes through the page's bracketed-paste path.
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
    /// Returns false after disposal or when the PTY write fails.
    /// </summary>
    public bool SubmitEnter() => !_disposed && WriteInput(EnterBytes);

    /// <summary>
    /// True only after the alternate-screen enter marker has been seen since the launch.
    /// </summary>
    internal bool IsHarnessInputReady => _harnessInputReady.Task.IsCompleted;

    // Types a command into the harness and submits it once resizes have
    // settled. One submission at a time.
    public bool SubmitCommand(string command)
    {
        // Each early return leaves no bytes written. The submit flag is taken only after the
        // cheaper checks pass.
        if (_disposed)
        {
            return false;
        }
        var trimmed = command?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return false;
        }
        if (!IsHarnessInputReady)
        {
            return false;
        }
        // A second call while an Enter is still pending returns false here.
        if (Interlocked.Exchange(ref _commandSubmitPending, 1) == 1)
        {
            return false;
        }
        if (!WriteInput(BuildTypedInput(trimmed)))
        {
            // The flag is released when typing fails, so the next call can try again.
            Volatile.Write(ref _commandSubmitPending, 0);
            return false;
        }
        // Not awaited; its finally block releases the flag whether or not the Enter was written.
        _ = SubmitAfterSettleAsync();
        return true;
    }

    async Task SubmitAfterSettleAsync()
    {
        try
        {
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

    async Task HandlePasteAsync()
    {
        if (_disposed)
        {
            return;
        }
        try
        {
            // The clipboard is read on the UI thread, and nothing is pasted when there is no top
            // level or no text.
            var text = await Dispatcher.UIThread.InvokeAsync<string?>(async () =>
            {
                var clipboard = TopLevel.GetTopLevel(_web)?.Clipboard;
                return clipboard is null ? null : await clipboard.TryGetTextAsync();
            });
            if (string.IsNullOrEmpty(text) || _disposed)
            {
                return;
            }
            var js = BuildPasteScript(text);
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
            // Clipboard or page unavailable; nothing is pasted.
        }
    }

    /// <summary>
    /// On the first ready message the page's size is applied. After a reload, a nudge-pending flag
    /// forces the same size through again so that ApplyPtySize can nudge.
    /// </summary>
    void OnReady(int cols, int rows)
    {
        if (cols > 0 && rows > 0)
        {
            if (!_sized)
            {
                ApplyPtySize(cols, rows);
                // Stays false when the PTY is still spawning: the size then sits in the pending
                // slot, and ApplyPendingPtySize sets the flag later.
                _sized = _pty is not null;
            }
            else if (_repaintNudgePending)
            {
                ApplyPtySize(cols, rows);
            }
            MarkTerminalSized();
        }
        EnsureConsumerStarted();
    }

    /// <summary>
    /// Before the spawn, the size is only stored in the pending slot, overwriting any earlier one.
    /// </summary>
    void ApplyPtySize(int cols, int rows)
    {
        if (_pty is null)
        {
            _pendingPtyCols = cols;
            _pendingPtyRows = rows;
            return;
        }
        var nudge = false;
        // The nudge flag is consumed by the first size after a reload, whether or not a nudge
        // turns out to be needed.
        if (_repaintNudgePending)
        {
            _repaintNudgePending = false;
            nudge = NeedsRepaintNudge(cols, rows, _lastPtyCols, _lastPtyRows);
        }
        // An unchanged size with no nudge is skipped, so repeated resize messages do not reach the
        // PTY.
        if (IsRedundantPtyResize(nudge, cols, rows, _lastPtyCols, _lastPtyRows))
        {
            return;
        }
        // Taken before resizing, so a nudge restore started by an earlier call sees a newer
        // generation and stands down.
        var generation = Interlocked.Increment(ref _ptyResizeGeneration);
        try
        {
            if (nudge)
            {
                // For example, at 120x40 the PTY briefly becomes 120x39. The restore below sets
                // 120x40 again after RepaintNudgeHold.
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
            // The PTY is going away.
        }
        // The real size is recorded even during a nudge, so the comparisons after the restore use
        // the true size.
        _lastPtyCols = cols;
        _lastPtyRows = rows;
    }

    async Task RestoreSizeAfterNudgeAsync(int cols, int rows, int generation)
    {
        try
        {
            // Cancellation through _cts means disposal, so the restore is skipped.
            await Task.Delay(RepaintNudgeHold, _cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A later resize supersedes the restore.
        if (_disposed || generation != Volatile.Read(in _ptyResizeGeneration))
        {
            return;
        }
        try
        {
            _pty?.Resize(cols, rows);
        }
        catch
        {
            // The PTY is going away.
        }
    }

    /// <summary>
    /// The startup sequence that runs at spawn; LaunchDeferredAsync drives the same body later with
    /// deferred set.
    /// </summary>
    Task RunStartupSequenceAsync() =>
        RunStartupBodyAsync(_startupCommand, _startupArgumentCommand, _startupPrompt, _submitTypedPrompt, deferred: false);

    // Types the launch command, waits for the harness to come up, then types the
    // prompt and submits it only once its echo is seen and the harness owns the
    // terminal.
    async Task RunStartupBodyAsync(string? command, string? argumentCommand, string? prompt, bool submitTypedPrompt, bool deferred)
    {
        // Without a command there is nothing to type, and the prompt is dropped as well.
        if (command is null)
        {
            return;
        }

        var start = Environment.TickCount64;
        // The result is ignored: a silent shell delays the sequence by at most FirstOutputTimeout.
        await WaitOrTimeoutAsync(_firstOutput.Task, FirstOutputTimeout).ConfigureAwait(false);
        if (_disposed)
        {
            return;
        }
        var shellReady = Environment.TickCount64;
        // Waits for the page to have reported a size and for resizes to go quiet, so the launch
        // command is typed into the final geometry.
        await SettleTerminalGeometryAsync().ConfigureAwait(false);
        if (_disposed)
        {
            return;
        }
        var geometrySettled = Environment.TickCount64;

        var isWindows = OperatingSystem.IsWindows();
        // Zero when the PTY is gone or its pid cannot be read. No real foreground group matches
        // zero.
        var shellPid = ShellPid();

        // NotChecked and a null foreground stay in place on Windows, and whenever neither an
        // argument command nor a submittable prompt calls for the check.
        var readiness = ShellReadiness.NotChecked;
        ForegroundProcess? launchForeground = null;
        long shellAtPrompt = 0;
        // The argument decision needs the shell seen at its prompt, and a typed
        // prompt that may be submitted needs the same.
        if (!isWindows
            && (argumentCommand is not null
                || (prompt is not null && submitTypedPrompt)))
        {
            (readiness, launchForeground) = await AwaitShellAtPromptAsync(shellPid).ConfigureAwait(false);
            if (_disposed)
            {
                return;
            }
            // Recorded after the wait whatever its result, for the shell-prompt timing in the
            // startup log.
            shellAtPrompt = Environment.TickCount64;
            // A line-editor result comes with no foreground, so one probe is taken now for the
            // placement decision and the ownership check.
            if (readiness == ShellReadiness.LineEditor)
            {
                launchForeground = await ProbeForegroundAsync(shellPid).ConfigureAwait(false);
            }
            if (_disposed)
            {
                return;
            }
        }

        var placement = PlainCommandPlacement;

        if (argumentCommand is not null)
        {
            // On Windows the argument form is always used. Elsewhere it is used only for a bash,
            // zsh or ksh seen at its prompt.
            var decision = DecideCommandLinePrompt(isWindows, shellPid, readiness, launchForeground);
            placement = decision.Description;
            if (decision.UseArgument)
            {
                // The prompt rides inside the argument command, so no prompt is typed later and
                // the prompt gates below are skipped.
                command = argumentCommand;
                prompt = null;
            }
            else
            {
                // In the typed-prompt branch, the harness-started callbacks fire here, before the
                // launch command is typed.
                NotifyHarnessStarted();
            }
        }

        // Set before the command is written, so every later output slice is scanned for harness
        // cues rather than shell cues.
        _harnessLaunched = true;
        // Both watches are needed only when a prompt will be typed; the finally block clears them
        // on every exit.
        _watchAlternateScreenLeave = prompt is not null;
        _watchHarnessQuestion = prompt is not null;
        try
        {
            // On Windows, a clear command for the resolved shell flavor is put in front of the
            // launch command.
            WriteInput(BuildLaunchInput(isWindows
                ? WithWindowsClearPrefix(command, TerminalShell.FlavorOf(TerminalShell.ResolveShellApp(_windowsShell)))
                : command));
            var commandTyped = Environment.TickCount64;
            _promptGate = AwaitPromptWindowAsync();
            // True only when the harness sent its paste cue within HarnessUpTimeout.
            var harnessUp = await _promptGate.ConfigureAwait(false);
            if (_disposed)
            {
                return;
            }
            // Without a prompt, the harness is left to the user once the prompt window has been
            // awaited.
            if (prompt is null)
            {
                LogStartupSequence(commandTyped, 0, StartupPromptOutcome.NoPrompt);
                return;
            }
            if (!harnessUp)
            {
                // No harness cue: the prompt is left as a draft, never submitted.
                WriteInput(BuildRawInsert(prompt));
                LogStartupSequence(commandTyped, Environment.TickCount64, StartupPromptOutcome.RawInsert);
                return;
            }

            // A since-tick of zero means any question seen after launch counts, including one
            // asked before the prompt window opened.
            var harnessAsked = HarnessAskedSince(Volatile.Read(in _harnessQuestionTicks), 0);
            if (harnessAsked)
            {
                // If the user answers and the harness keeps the terminal, typing goes on;
                // otherwise the prompt is not typed at all.
                harnessAsked = !await AwaitHarnessQuestionAnsweredAsync(isWindows, shellPid).ConfigureAwait(false);
            }
            if (harnessAsked)
            {
                LogStartupSequence(commandTyped, 0,
                    _disposed ? StartupPromptOutcome.Disposed : StartupPromptOutcome.HarnessGone);
                return;
            }

            // The prompt gets a trailing space, and its newlines become Meta+Enter through
            // BuildTypedInput.
            var typed = BuildTypedPromptInput(prompt);
            var typingStarted = Environment.TickCount64;
            // The echo is watched for before typing: a program whose terminal echoes at once (the
            // tty's own echo) answers before VerifyDeliveryAsync would start watching.
            _echoSeen = false;
            // Set before the write, together with the reset of _echoSeen, so an echo that arrives
            // at once is not missed.
            _echoNeedle = ChooseEchoNeedle(prompt);
            WriteInput(typed);
            var promptTyped = Environment.TickCount64;
            var delivery = await VerifyDeliveryAsync(prompt, typed, typingStarted).ConfigureAwait(false);
            // A successful echo is downgraded to SubmitNotAllowed when this launch does not permit
            // a submit.
            delivery = GateOnSubmitPermission(delivery, submitTypedPrompt);
            ForegroundProcess? enterForeground = null;
            if (ShouldSubmitTypedPrompt(delivery))
            {
                // The Enter waits for resizes to settle first, so it does not land during a
                // redraw.
                await WaitForResizeQuietAsync(CommandSubmitSettleDelay).ConfigureAwait(false);
                if (!_disposed)
                {
                    var (foregroundOwned, foreground) =
                        await HarnessOwnsTerminalNowAsync(isWindows, shellPid, launchForeground).ConfigureAwait(false);
                    // Kept only for the log line, which names the foreground program at the moment
                    // of the Enter.
                    enterForeground = foreground;
                    // Each gate changes only an EchoSeen outcome, so an outcome that is already
                    // final passes through unchanged.
                    delivery = GateOnHarnessOwnership(delivery, foregroundOwned);
                    // A question that appeared after the prompt was typed turns the submit into
                    // HarnessAsked, and the prompt stays a draft.
                    delivery = GateOnHarnessQuestion(delivery,
                        HarnessAskedSince(Volatile.Read(in _harnessQuestionTicks), typingStarted));
                }
                if (_disposed)
                {
                    delivery = StartupPromptOutcome.Disposed;
                }
                else if (ShouldSubmitTypedPrompt(delivery))
                {
                    // This Enter is the only automatic submit of a startup prompt, and it is
                    // reached only with EchoSeen after every gate.
                    WriteInput(EnterBytes);
                }
            }
            // The foreground passed here is null on Windows, or when the checks were skipped
            // because of disposal.
            LogStartupSequence(commandTyped, promptTyped, delivery, enterForeground);
        }
        finally
        {
            _watchAlternateScreenLeave = false;
            _watchHarnessQuestion = false;
        }

        void LogStartupSequence(long commandTyped, long promptTicks, StartupPromptOutcome delivery, ForegroundProcess? enterForeground = null)
        {
            var description = enterForeground is { } atEnter
                ? DescribeStartupPrompt(delivery) + " (foreground at the Enter: " + ProgramName(atEnter.Command) + ")"
                : DescribeStartupPrompt(delivery);
            // Every elapsed value is measured from the start of this body; stages that were never
            // reached show as null.
            Log.Information("Terminal startup ({Launch}), ms from start: shell ready {ShellMs}, geometry settled {GeometryMs}, shell prompt {PromptReadyMs} ({Readiness}), command typed {CommandMs}, bracketed paste {PasteCueMs}, alternate screen {AltScreenMs}, prompt typed {PromptMs}; {Placement}; delivery: {Delivery}",
                deferred ? "deferred launch" : "launch at spawn",
                shellReady - start,
                geometrySettled - start,
                SinceStart(shellAtPrompt),
                DescribeShellReadiness(readiness),
                commandTyped - start,
                SinceStart(Volatile.Read(in _pasteCueTicks)),
                SinceStart(Volatile.Read(in _inputReadyTicks)),
                SinceStart(promptTicks),
                placement,
                description);
        }

        // A zero tick means the stage never happened, so it is logged as null rather than as a
        // negative time.
        long? SinceStart(long ticks) => ticks != 0 ? ticks - start : null;
    }

    /// <summary>
    /// The PTY can be disposed while this runs, hence the guard around the Pid read.
    /// </summary>
    int ShellPid()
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
    /// The foreground probe runs on the thread pool, because it queries the operating system's
    /// process table.
    /// </summary>
    static Task<ForegroundProcess?> ProbeForegroundAsync(int shellPid) =>
        Task.Run(() => TerminalShell.ProbeForeground(shellPid));

    async Task<(bool Owned, ForegroundProcess? Foreground)> HarnessOwnsTerminalNowAsync(bool isWindows, int shellPid, ForegroundProcess? launchForeground)
    {
        // Windows gets no probe, so ownership there rests on the alternate-screen flags alone.
        var foreground = isWindows ? null : await ProbeForegroundAsync(shellPid).ConfigureAwait(false);
        // IsHarnessInputReady is passed as "alternate screen entered", since it completes on the
        // enter marker.
        var owned = HarnessOwnsTerminal(isWindows, shellPid, launchForeground?.ProcessGroupId,
            foreground, IsHarnessInputReady, _alternateScreenLeft);
        return (owned, foreground);
    }

    // Waits for the user's answer to a harness question that appeared before
    // the prompt was typed. False when the harness quit on the answer or the
    // session ended.
    async Task<bool> AwaitHarnessQuestionAnsweredAsync(bool isWindows, int shellPid)
    {
        while (!_disposed)
        {
            // Polls until an Enter newer than the question appears. A new question after that
            // Enter moves the question stamp forward and restarts the wait.
            if (Volatile.Read(in _userEnterTicks) <= Volatile.Read(in _harnessQuestionTicks))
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

            // After the answer, waits for output and resizes to go quiet, so the harness has
            // reacted before ownership is checked.
            await WaitForInputIdleAsync(Environment.TickCount64).ConfigureAwait(false);
            if (_disposed)
            {
                return false;
            }
            var foreground = isWindows ? null : await ProbeForegroundAsync(shellPid).ConfigureAwait(false);
            // The status argument is true when the harness sent a status report after the user's
            // Enter.
            if (!MayTypeAfterHarnessQuestion(shellPid, foreground, _alternateScreenLeft,
                    Volatile.Read(in _agentStatusReportTicks) > Volatile.Read(in _userEnterTicks)))
            {
                return false;
            }
            // A further question raised while the answer was being handled makes the loop wait for
            // another Enter.
            if (Volatile.Read(in _userEnterTicks) > Volatile.Read(in _harnessQuestionTicks))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// With a probe, the terminal must be held by a process group other than the shell's that is
    /// not itself a shell. Without one, the harness must still be on its alternate screen, or have
    /// reported status since the Enter.
    /// </summary>
    internal static bool MayTypeAfterHarnessQuestion(int shellPid, ForegroundProcess? foreground, bool alternateScreenLeft, bool statusReportedSinceEnter)
    {
        if (foreground is { } current)
        {
            return current.ProcessGroupId != shellPid && !IsInteractiveShellOrRelay(current.Command);
        }
        return !alternateScreenLeft || statusReportedSinceEnter;
    }

    // Polls until the shell's line editor is up, or the shell is quiet and
    // confirmed in the foreground by two spaced probes, or the window ends.
    async Task<(ShellReadiness Readiness, ForegroundProcess? Foreground)> AwaitShellAtPromptAsync(int shellPid)
    {
        // earlier is the previous probe. Two agreeing probes at least ShellProbeSpacing apart are
        // needed for the quiet-at-prompt result.
        var started = Environment.TickCount64;
        ForegroundProcess? earlier = null;
        long earlierTicks = 0;
        while (!_disposed)
        {
            var now = Environment.TickCount64;
            ForegroundProcess? later = null;
            var probed = false;
            // Probing happens only while no line editor has been seen and the stream has been
            // silent for ShellQuietWindow.
            if (!_shellLineEditorUp.Task.IsCompleted
                && now - Volatile.Read(in _lastOutputTicks) >= (long)ShellQuietWindow.TotalMilliseconds)
            {
                // Output since the earlier probe invalidates it.
                if (earlier.HasValue && Volatile.Read(in _lastOutputTicks) >= earlierTicks)
                {
                    // Output after the earlier probe may mean the shell moved on, so that probe no
                    // longer counts as the first of a pair.
                    earlier = null;
                }
                // On the first pass earlierTicks is zero, so a probe happens as soon as the stream
                // is quiet.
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

            var decidedAt = Environment.TickCount64;
            var readiness = DecideShellReadiness(_shellLineEditorUp.Task.IsCompleted,
                decidedAt - Volatile.Read(in _lastOutputTicks), decidedAt - started,
                shellPid, earlier, later);
            if (readiness != ShellReadiness.Waiting)
            {
                // Only the quiet-at-prompt result returns its probe. The line-editor result
                // returns none, which makes the caller probe on its own.
                return (readiness, readiness == ShellReadiness.QuietAtPrompt ? later : null);
            }
            // The probe just taken becomes the earlier one for the next pass, which is how a pair
            // of probes builds up.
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
        // Reached only on disposal or cancellation. A timeout comes out of DecideShellReadiness as
        // NotSeen instead.
        return (ShellReadiness.NotSeen, null);
    }

    void NotifyHarnessStarted() => FireOnce(ref _harnessStarted);

    /// <summary>
    /// Callbacks added after disposal would otherwise never fire, because Dispose has already
    /// emptied the slot.
    /// </summary>
    void AddHarnessStarted(Action callback)
    {
        AddCallback(ref _harnessStarted, callback);
        // Disposal fires the slot once; a callback added after that fires now.
        if (Volatile.Read(in _disposed))
        {
            NotifyHarnessStarted();
        }
    }

    /// <summary>
    /// The exchange lets exactly one caller take the delegate. Each registered callback therefore
    /// runs at most once, and later calls find null.
    /// </summary>
    internal static void FireOnce(ref Action? slot) =>
        InvokeCallback(Interlocked.Exchange(ref slot, null));

    /// <summary>
    /// A compare-and-swap loop: if another thread changed the slot between the read and the swap,
    /// the combination is rebuilt from the new value.
    /// </summary>
    internal static void AddCallback(ref Action? slot, Action callback)
    {
        Action? current, combined;
        do
        {
            current = Volatile.Read(in slot);
            combined = current is null ? callback : current + callback;
        }
        while (Interlocked.CompareExchange(ref slot, combined, current) != current);
    }

    static void InvokeCallback(Action? callback)
    {
        if (callback is null)
        {
            return;
        }
        // Each handler is called on its own, so one that throws is logged and does not stop the
        // rest.
        foreach (var handler in callback.GetInvocationList())
        {
            try
            {
                ((Action)handler)();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Terminal startup: the harness-started callback threw");
            }
        }
    }

    async Task SettleTerminalGeometryAsync()
    {
        // One deadline covers both the wait for a first size and the quiet loop, so the whole
        // settle ends within 1.5 s.
        var deadline = Environment.TickCount64 + (long)LaunchGeometryTimeout.TotalMilliseconds;
        await WaitOrTimeoutAsync(_terminalSized.Task, LaunchGeometryTimeout).ConfigureAwait(false);
        while (!_disposed && Environment.TickCount64 < deadline)
        {
            // Returns once the last page resize is at least 250 ms old, and returns at once if the
            // page never resized.
            if (Environment.TickCount64 - Volatile.Read(in _lastResizeTicks) >= (long)LaunchResizeQuietWindow.TotalMilliseconds)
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

    // True when the harness signalled it accepts paste; then waits for it to be
    // sized and ready for input before returning.
    async Task<bool> AwaitPromptWindowAsync()
    {
        // When there is no paste cue, false goes back unchanged, and RunStartupBodyAsync falls
        // back to a raw draft insert.
        var harnessUp = await WaitOrTimeoutAsync(_harnessAcceptsPaste.Task, HarnessUpTimeout).ConfigureAwait(false);
        if (_disposed || !harnessUp)
        {
            return harnessUp;
        }
        var harnessUpTicks = Environment.TickCount64;
        // The result is ignored; a terminal that never reports a size holds the prompt for at most
        // TerminalSizedTimeout.
        await WaitOrTimeoutAsync(_terminalSized.Task, TerminalSizedTimeout).ConfigureAwait(false);
        if (_disposed)
        {
            return harnessUp;
        }
        var inputReady = await WaitOrTimeoutAsync(_harnessInputReady.Task, InputReadyTimeout).ConfigureAwait(false);
        if (_disposed)
        {
            return harnessUp;
        }
        // With the alternate screen entered, only a short resize-quiet margin remains before the
        // prompt.
        if (inputReady)
        {
            await WaitForResizeQuietAsync(InputSettleDelay).ConfigureAwait(false);
            return harnessUp;
        }
        // Without the alternate-screen cue, waits for output and resizes to go quiet, measured
        // from when the harness came up.
        await WaitForInputIdleAsync(harnessUpTicks).ConfigureAwait(false);
        return harnessUp;
    }

    /// <summary>
    /// Passes the start of this call as DecidePaste's start tick. The margin is the minimum wait,
    /// and IdleCap the maximum.
    /// </summary>
    async Task WaitForResizeQuietAsync(TimeSpan margin)
    {
        var start = Environment.TickCount64;
        while (!_disposed)
        {
            if (DecidePaste(Environment.TickCount64, Volatile.Read(in _lastResizeTicks), start,
                    ResizeQuietWindow, margin, IdleCap) == PasteDecision.Paste)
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

    // Watches the output for a distinctive piece of the typed prompt; retypes
    // once if it does not appear.
    async Task<StartupPromptOutcome> VerifyDeliveryAsync(string prompt, byte[] typed, long typedTicks)
    {
        // For a prompt such as "fix the bug", no word reaches five characters, so no needle exists
        // and the result is NotVerified.
        var needle = ChooseEchoNeedle(prompt);
        if (needle is null)
        {
            return StartupPromptOutcome.NotVerified;
        }
        // Set again to the same value, so a direct call still watches the echo. The finally block
        // clears it on every exit.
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
            // A question that appeared after typing began explains the missing echo, so the prompt
            // is not retyped.
            if (HarnessAskedSince(Volatile.Read(in _harnessQuestionTicks), typedTicks))
            {
                return StartupPromptOutcome.HarnessAsked;
            }
            Log.Information("Terminal startup prompt was not echoed within {Timeout} — retyping it once", DeliveryEchoTimeout);
            // The same bytes are typed a second time. _echoSeen is still false here, because the
            // first wait found no echo.
            WriteInput(typed);
            if (await WaitForEchoAsync().ConfigureAwait(false))
            {
                return StartupPromptOutcome.RetypedEchoSeen;
            }
            return _disposed ? StartupPromptOutcome.Disposed : StartupPromptOutcome.RetypedNoEcho;
        }
        finally
        {
            _echoNeedle = null;
        }
    }

    /// <summary>
    /// Returns false on disposal or cancellation as well as on timeout.
    /// </summary>
    async Task<bool> WaitForEchoAsync()
    {
        var deadline = Environment.TickCount64 + (long)DeliveryEchoTimeout.TotalMilliseconds;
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
        // A last check after the deadline catches an echo that arrived during the final delay.
        return !_disposed && _echoSeen;
    }

    // Launches a harness into an already-running terminal. Only the first
    // request is honoured; a declined one still fires its callback.
    public Task LaunchDeferredAsync(string command, string? prompt, Action? harnessStarted = null, string? argumentCommand = null, bool submitTypedPrompt = false)
    {
        // A disposed session, a blank command, or any request after the first is declined.
        if (_disposed || string.IsNullOrWhiteSpace(command)
            || Interlocked.Exchange(ref _deferredLaunchRequested, 1) == 1)
        {
            // A declined request still runs its callback at once, so the caller is never left
            // waiting.
            InvokeCallback(harnessStarted);
            return Task.CompletedTask;
        }
        if (harnessStarted is not null)
        {
            // Registered before the body runs, so NotifyHarnessStarted or disposal can fire it.
            AddHarnessStarted(harnessStarted);
        }
        var trimmedPrompt = string.IsNullOrWhiteSpace(prompt) ? null : prompt.Trim();
        var trimmedArgument = string.IsNullOrWhiteSpace(argumentCommand) ? null : argumentCommand.Trim();
        // Runs the same body as the spawn-time launch, with trimmed inputs and the deferred flag
        // used in the log.
        return RunStartupBodyAsync(command.Trim(), trimmedArgument, trimmedPrompt, submitTypedPrompt, deferred: true);
    }

    async Task WaitForInputIdleAsync(long harnessUpTicks)
    {
        while (!_disposed)
        {
            // Activity is the later of the last output and the last resize, so both must be quiet.
            var lastActivity = Math.Max(Volatile.Read(in _lastOutputTicks), Volatile.Read(in _lastResizeTicks));
            if (DecidePaste(Environment.TickCount64, lastActivity, harnessUpTicks,
                    ResizeQuietWindow, MinSettleDelay, IdleCap) == PasteDecision.Paste)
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

    async Task<bool> WaitOrTimeoutAsync(Task signal, TimeSpan timeout)
    {
        // Linked to _cts, so disposal ends the delay and the wait reports false instead of
        // hanging.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var delay = Task.Delay(timeout, timer.Token);
        // A signal that is already complete wins WhenAny, even against a zero timeout.
        if (await Task.WhenAny(signal, delay).ConfigureAwait(false) != signal)
        {
            return false;
        }
        // Cancels the timer that is no longer needed, so the delay does not run on to its full
        // timeout.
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

    void ObserveStartupSignals(byte[] slice)
    {
        if (slice.Length == 0)
        {
            return;
        }
        // Any non-empty read completes the first-output signal; later calls are no-ops.
        _firstOutput.TrySetResult();
        // The echo is watched both before and after the launch, since the needle can be set at any
        // time.
        ObserveDeliveryEcho(slice);

        // The shell's own paste-enable is only meaningful before the launch; afterwards the same
        // marker belongs to the harness.
        if (!_harnessLaunched && !_shellLineEditorUp.Task.IsCompleted)
        {
            (_shellLineEditorScanTail, var lineEditorUp) = ScanForMarker(_shellLineEditorScanTail, slice, BracketedPasteEnable);
            if (lineEditorUp)
            {
                _shellLineEditorUp.TrySetResult();
            }
        }
        if (!_harnessLaunched)
        {
            return;
        }

        // Each scan below stops once its signal has completed, so finished markers are not
        // searched for again.
        if (!_harnessAcceptsPaste.Task.IsCompleted)
        {
            (_scanTail, _sawPasteDisable, var pasteReady) = ScanPasteReady(_scanTail, slice, _sawPasteDisable);
            if (pasteReady)
            {
                Volatile.Write(ref _pasteCueTicks, Environment.TickCount64);
                _harnessAcceptsPaste.TrySetResult();
            }
        }

        if (!_harnessInputReady.Task.IsCompleted)
        {
            (_altScreenScanTail, var entered) = ScanForMarker(_altScreenScanTail, slice, AlternateScreenEnter);
            if (entered)
            {
                Volatile.Write(ref _inputReadyTicks, Environment.TickCount64);
                _harnessInputReady.TrySetResult();
            }
        }

        // Gated on the enter marker, so only a leave after the harness drew its screen is
        // recorded.
        if (_watchAlternateScreenLeave && !_alternateScreenLeft && _harnessInputReady.Task.IsCompleted)
        {
            (_altScreenLeaveScanTail, var left) = ScanAlternateScreenLeave(_altScreenLeaveScanTail, slice);
            if (left)
            {
                _alternateScreenLeft = true;
            }
        }

        if (_watchHarnessQuestion)
        {
            (_harnessQuestionScanTail, var asked) = ScanHarnessQuestion(_harnessQuestionScanTail, slice);
            if (asked)
            {
                // Every match updates the stamp, so HarnessAskedSince sees the latest question.
                Volatile.Write(ref _harnessQuestionTicks, Environment.TickCount64);
            }
        }
    }

    void ObserveDeliveryEcho(byte[] slice)
    {
        var needle = _echoNeedle;
        if (needle is null || _echoSeen)
        {
            return;
        }
        (_echoScanTail, var found) = ScanForMarker(_echoScanTail, slice, Encoding.UTF8.GetBytes(needle));
        if (found)
        {
            // Latched: once seen it stays true until the startup body resets it before typing.
            _echoSeen = true;
        }
    }

    void ObserveAgentStatusReports(byte[] slice)
    {
        (_agentStatusScanTail, var reports) = ScanAgentStatusReports(_agentStatusScanTail, slice, out var queryReplies);
        if (_answerProgramStatusQuery)
        {
            foreach (var reply in queryReplies)
            {
                // Each reply is written from the thread pool rather than from inside the read
                // loop, and goes through the same write lock as keystrokes.
                _ = Task.Run(() => WriteInput(reply));
            }
        }
        if (reports.Count > 0)
        {
            // One stamp for the whole slice, taken before the reports are posted.
            Volatile.Write(ref _agentStatusReportTicks, Environment.TickCount64);
        }
        foreach (var report in reports)
        {
            // One post per report, in the order the reports were parsed.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed)
                {
                    AgentStatusReported?.Invoke(this, report);
                }
            });
        }
    }

    void ObserveTerminalSignals(byte[] slice)
    {
        // The first output after the launch marks an episode boundary.
        if (!_launchOutputSignalled && _harnessLaunched)
        {
            // Happens once, on the first read after the launch flag was set, and puts an Output
            // signal ahead of anything the scanner finds in that read.
            _launchOutputSignalled = true;
            _signalBatch.Add(new TerminalSignal(TerminalSignalKind.Output, TerminalProgressState.Clear, null, null));
        }
        _signalScanner.Scan(slice, _signalBatch);
        if (_signalBatch.Count == 0)
        {
            return;
        }
        foreach (var signal in _signalBatch)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed)
                {
                    TerminalSignalReported?.Invoke(this, signal);
                }
            });
        }
        // The batch list is reused across reads; every post has already captured its own signal.
        _signalBatch.Clear();
    }

    /// <summary>
    /// Called from the ready message and from each completed navigation; only the first call starts
    /// the consumer.
    /// </summary>
    void EnsureConsumerStarted()
    {
        if (_consumerStarted || _disposed)
        {
            return;
        }
        _consumerStarted = true;
        _ = ConsumeOutputAsync(_cts.Token);
    }

    void MarkTerminalSized()
    {
        Volatile.Write(ref _lastResizeTicks, Environment.TickCount64);
        // Every size report stamps the resize time, but the sized signal completes only once.
        _terminalSized.TrySetResult();
    }

    bool WriteInput(byte[] bytes)
    {
        // Read into a local once, because Dispose can set the field to null during the write.
        var pty = _pty;
        if (pty is null || bytes.Length == 0)
        {
            return false;
        }
        try
        {
            // Write and Flush happen under one lock, so concurrent writers never interleave
            // partial sequences.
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

    // Escape or Ctrl+C typed on its own.
    internal static bool IsInterruptKey(ReadOnlySpan<byte> bytes) =>
        bytes.Length == 1 && (bytes[0] == 0x1B || bytes[0] == 0x03);

    /// <summary>
    /// Pure decision. With attempts at 0, 60 and 120 seconds and now at 180 seconds, three attempts
    /// fall inside five minutes, so the result is RateLimited. Any trigger less than 15 s after a
    /// pending stamp is Ignore.
    /// </summary>
    internal static RecoveryDecision DecideRecovery(long nowTicks, IReadOnlyList<long> attemptTicks, bool recoveryPending, long pendingSinceTicks, int maxAttempts, TimeSpan window, TimeSpan pendingTimeout)
    {
        if (recoveryPending && nowTicks - pendingSinceTicks < (long)pendingTimeout.TotalMilliseconds)
        {
            return RecoveryDecision.Ignore;
        }
        var recent = 0;
        for (var i = 0; i < attemptTicks.Count; i++)
        {
            if (nowTicks - attemptTicks[i] < (long)window.TotalMilliseconds)
            {
                recent++;
            }
        }
        return recent < maxAttempts ? RecoveryDecision.Reload : RecoveryDecision.RateLimited;
    }

    /// <summary>
    /// With a period of 25, failures 1, 25, 50 and 75 are reported, and the others between them are
    /// not.
    /// </summary>
    internal static bool ShouldReportInvokeFailure(int consecutiveFailures, int logEvery) =>
        consecutiveFailures == 1 || (consecutiveFailures > 0 && consecutiveFailures % logEvery == 0);

    /// <summary>
    /// With a threshold of 3, failures 3, 6 and 9 request recovery, and counts of zero or less
    /// never do.
    /// </summary>
    internal static bool ShouldTriggerRecoveryFromInvokeFailures(int consecutiveFailures, int threshold) =>
        consecutiveFailures > 0 && consecutiveFailures % threshold == 0;

    // A reload that keeps the PTY size gets no repaint from the program, so the
    // size is nudged and restored.
    internal static bool NeedsRepaintNudge(int newCols, int newRows, int lastPtyCols, int lastPtyRows) =>
        (lastPtyCols == 0 && lastPtyRows == 0) || (newCols == lastPtyCols && newRows == lastPtyRows);

    /// <summary>
    /// Takes one row away, or adds one when the terminal has a single row, so the nudge size never
    /// reaches zero. For example, 80x1 becomes 80x2.
    /// </summary>
    internal static (int Cols, int Rows) RepaintNudgeSize(int cols, int rows) =>
        rows <= 1 ? (cols, rows + 1) : (cols, rows - 1);

    /// <summary>
    /// A nudge always goes through, even when the size did not change; that is the point of the
    /// nudge.
    /// </summary>
    internal static bool IsRedundantPtyResize(bool repaintNudge, int cols, int rows, int lastPtyCols, int lastPtyRows) =>
        !repaintNudge && cols == lastPtyCols && rows == lastPtyRows;

    /// <summary>
    /// The trailing carriage return submits the command line to the shell.
    /// </summary>
    internal static byte[] BuildLaunchInput(string command) => Encoding.UTF8.GetBytes(command + "\r");

    // Clears the screen ahead of the launch command.
    internal static string WithWindowsClearPrefix(string command, ShellFlavor flavor) => flavor switch
    {
        ShellFlavor.PowerShell or ShellFlavor.WindowsPowerShell => $"Clear-Host; {command}",
        ShellFlavor.Cmd => $"cls & {command}",
        _ => command,
    };

    // Newlines are typed as Meta+Enter so a multi-line text stays one message.
    internal static byte[] BuildTypedInput(string text)
    {
        // All newline forms are first turned into LF and then into Meta+Enter. For example,
        // "a\r\nb" becomes "a", ESC, CR, "b".
        var typed = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", MetaEnter);
        return Encoding.UTF8.GetBytes(typed);
    }

    /// <summary>
    /// The trailing space is part of the typed bytes and is retyped along with the prompt if a
    /// retype happens.
    /// </summary>
    internal static byte[] BuildTypedPromptInput(string prompt) => BuildTypedInput(prompt + " ");

    /// <summary>
    /// EchoSeen is the only outcome that allows an Enter; every gate below maps it to a draft
    /// outcome when its condition fails.
    /// </summary>
    internal static bool ShouldSubmitTypedPrompt(StartupPromptOutcome outcome) =>
        outcome == StartupPromptOutcome.EchoSeen;

    /// <summary>
    /// Leaves an outcome other than EchoSeen unchanged.
    /// </summary>
    internal static StartupPromptOutcome GateOnSubmitPermission(StartupPromptOutcome outcome, bool submitAllowed) =>
        !ShouldSubmitTypedPrompt(outcome) || submitAllowed ? outcome : StartupPromptOutcome.SubmitNotAllowed;

    internal static StartupPromptOutcome GateOnHarnessOwnership(StartupPromptOutcome outcome, bool harnessOwnsTerminal) =>
        !ShouldSubmitTypedPrompt(outcome) || harnessOwnsTerminal ? outcome : StartupPromptOutcome.NotHarness;

    /// <summary>
    /// A question stamp of zero means no question. For example, a question at 5000 with a
    /// since-tick of 4800 counts, but not with a since-tick of 5200.
    /// </summary>
    internal static bool HarnessAskedSince(long questionTicks, long sinceTicks) =>
        questionTicks != 0 && questionTicks >= sinceTicks;

    /// <summary>
    /// Unlike the other gates, this one turns EchoSeen into a draft when its condition is true.
    /// </summary>
    internal static StartupPromptOutcome GateOnHarnessQuestion(StartupPromptOutcome outcome, bool askedSinceTyped) =>
        ShouldSubmitTypedPrompt(outcome) && askedSinceTyped ? StartupPromptOutcome.HarnessAsked : outcome;

    /// <summary>
    /// Off Windows, the launch probe must have shown the shell holding the terminal; a missing
    /// probe, given as null, fails that test. A current probe then decides. Without one, and on
    /// Windows, the alternate screen must have been entered and not left.
    /// </summary>
    internal static bool HarnessOwnsTerminal(bool isWindows, int shellPid, int? launchForegroundGroup, ForegroundProcess? foreground, bool alternateScreenEntered, bool alternateScreenLeft)
    {
        if (!isWindows)
        {
            if (launchForegroundGroup != shellPid)
            {
                return false;
            }
            if (foreground is { } current)
            {
                return current.ProcessGroupId != shellPid && !IsInteractiveShellOrRelay(current.Command);
            }
        }
        return alternateScreenEntered && !alternateScreenLeft;
    }

    internal static bool IsInteractiveShellOrRelay(string command)
    {
        // Any shell flavor other than the enum's default value counts as a shell.
        if (TerminalShell.FlavorOf(command) != default)
        {
            return true;
        }
        var program = ProgramName(command);
        // An empty program name is treated as a shell, so an unreadable foreground never passes as
        // the harness.
        return program.Length == 0 || InteractiveShellsAndRelays.Contains(program);
    }

    /// <summary>
    /// The line editor wins outright. Otherwise two matching quiet probes of the shell's own group
    /// count, except for zsh, which must show its line editor. Past ShellPromptTimeout the result
    /// is NotSeen.
    /// </summary>
    internal static ShellReadiness DecideShellReadiness(bool lineEditorSeen, long quietMs, long waitedMs, int shellPid, ForegroundProcess? earlier, ForegroundProcess? later)
    {
        if (lineEditorSeen)
        {
            return ShellReadiness.LineEditor;
        }
        if (quietMs >= (long)ShellQuietWindow.TotalMilliseconds
            && earlier is { } first && later is { } second
            && first.ProcessGroupId == shellPid && second.ProcessGroupId == shellPid
            && string.Equals(first.Command, second.Command, StringComparison.Ordinal)
            && TerminalShell.FlavorOf(second.Command) != ShellFlavor.Zsh)
        {
            return ShellReadiness.QuietAtPrompt;
        }
        // For example, 2.9 s of waiting with no result is Waiting, and 3 s is NotSeen.
        return waitedMs < (long)ShellPromptTimeout.TotalMilliseconds
            ? ShellReadiness.Waiting
            : ShellReadiness.NotSeen;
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

    // Whether the prompt may ride the launch command line: only when a known
    // shell is seen at its prompt in the foreground.
    internal static CommandLinePromptDecision DecideCommandLinePrompt(bool isWindows, int shellPid, ShellReadiness readiness, ForegroundProcess? foreground)
    {
        // On Windows the argument form is taken without checking the shell.
        if (isWindows)
        {
            return new CommandLinePromptDecision(true, "prompt on the command line");
        }
        if (readiness is ShellReadiness.Waiting or ShellReadiness.NotSeen)
        {
            return new CommandLinePromptDecision(false, "prompt typed: shell not seen at its prompt");
        }
        if (foreground is not { } current)
        {
            return new CommandLinePromptDecision(false, "prompt typed: live shell unknown");
        }
        var program = ProgramName(current.Command);
        if (current.ProcessGroupId != shellPid)
        {
            return new CommandLinePromptDecision(false, "prompt typed: " + program + " holds the terminal");
        }
        // Only these three shells are trusted with the argument form; any other shell in the
        // foreground gets the typed prompt.
        if (TerminalShell.FlavorOf(current.Command) is not (ShellFlavor.Bash or ShellFlavor.Zsh or ShellFlavor.Ksh))
        {
            return new CommandLinePromptDecision(false, "prompt typed: live shell is " + program);
        }
        return new CommandLinePromptDecision(true, "prompt on the command line, live shell is " + program);
    }

    // Leaf of a command: no directory, no login dash, no .exe.
    static string ProgramName(string? command)
    {
        // For example, "-bash" gives "bash" and "C:\Tools\pwsh.exe" gives "pwsh". Null or blank
        // input gives an empty string.
        var name = command?.Trim() ?? "";
        name = name.Substring(name.LastIndexOfAny(['/', '\\']) + 1);
        if (name.StartsWith('-'))
        {
            name = name.Substring(1);
        }
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - ".exe".Length)
            : name;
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

    // Newlines become spaces, so a raw insert never submits.
    internal static byte[] BuildRawInsert(string text) =>
        Encoding.UTF8.GetBytes(NormalizeNewlinesToCr(text).Replace('\r', ' '));

    /// <summary>
    /// Used only by the raw insert: once every line break is a single CR, each one can be replaced
    /// by a space.
    /// </summary>
    static string NormalizeNewlinesToCr(string text) => text.Replace("\r\n", "\r").Replace('\n', '\r');

    internal static NavigationDecision ClassifyNavigation(Uri? request, Uri baseUri)
    {
        // Null or relative requests are allowed through without interception.
        if (request is null || !request.IsAbsoluteUri)
        {
            return NavigationDecision.Allow;
        }
        // about: and data: loads stay inside the page and are allowed.
        if (request.Scheme is "about" or "data")
        {
            return NavigationDecision.Allow;
        }
        // Checked before the web schemes: a file URL is always turned into an inserted path.
        if (request.IsFile)
        {
            return NavigationDecision.CancelAndInsertFilePath;
        }
        if (request.Scheme is "http" or "https")
        {
            // Only the exact page URI is allowed, so any link or drop with a web scheme is
            // cancelled and pasted as text.
            return request == baseUri ? NavigationDecision.Allow : NavigationDecision.CancelAndPasteText;
        }
        // Any other scheme is cancelled and nothing is inserted.
        return NavigationDecision.CancelOnly;
    }

    // Control characters are dropped; the rest is quoted for the shell when needed.
    internal static string QuotePathForTerminalInsert(string path, bool isWindows)
    {
        // Removes C0 controls, DEL and C1 controls, so a dropped name cannot carry escape
        // sequences into the shell.
        path = string.Concat(path.Where(c => c >= ' ' && c != '\x7f' && (c < '\x80' || c > '\x9f')));
        if (isWindows)
        {
            // Windows uses plain double quotes. For example, "C:\My Files\a.txt" becomes "\"C:\My
            // Files\a.txt\"".
            return NeedsQuoting(path, true) ? "\"" + path + "\"" : path;
        }
        // POSIX single-quotes, closing and reopening around each embedded quote. For example,
        // /tmp/it's becomes '/tmp/it'\''s'.
        return NeedsQuoting(path, false) ? "'" + path.Replace("'", "'\\''") + "'" : path;
    }

    /// <summary>
    /// An empty path always needs quotes, so it is typed as an empty quoted argument rather than
    /// vanishing.
    /// </summary>
    static bool NeedsQuoting(string path, bool isWindows)
    {
        if (path.Length == 0)
        {
            return true;
        }
        foreach (var c in path)
        {
            var safe = c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9')
                or '_' or '~' or ':' or '=' or '@' or '%' or '+' or ',' or '-' or '.' or '/';
            // Backslash is allowed unquoted only on Windows, where it is the path separator.
            if (!safe && !(isWindows && c == '\\'))
            {
                return true;
            }
        }
        return false;
    }

    internal static string BuildDropInsert(IReadOnlyList<string> paths, bool isWindows)
    {
        if (paths.Count == 0)
        {
            return string.Empty;
        }
        // For example, "/a b" and "/c" on a POSIX shell give "'/a b' /c ", with a trailing space
        // so the cursor is ready for the next argument.
        return string.Join(" ", paths.Select(p => QuotePathForTerminalInsert(p, isWindows))) + " ";
    }

    /// <summary>
    /// Copy is offered only to a live terminal and only for files or text; everything else is
    /// refused.
    /// </summary>
    internal static DragDropEffects DecideDropEffects(IDataTransfer? data, bool hasLiveTerminal)
    {
        if (!hasLiveTerminal || data is null)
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
    /// With start at 1000, last activity at 1100 and now at 1450: quiet is 350 ms and elapsed 450
    /// ms, both past 300 and 400, so the result is Paste. At 5 s elapsed the result is Paste
    /// whatever the activity.
    /// </summary>
    internal static PasteDecision DecidePaste(long nowTicks, long lastActivityTicks, long startTicks, TimeSpan quietWindow, TimeSpan minSettle, TimeSpan idleCap)
    {
        var elapsed = nowTicks - startTicks;
        if (elapsed >= (long)idleCap.TotalMilliseconds)
        {
            return PasteDecision.Paste;
        }
        if (nowTicks - lastActivityTicks >= (long)quietWindow.TotalMilliseconds
            && elapsed >= (long)minSettle.TotalMilliseconds)
        {
            return PasteDecision.Paste;
        }
        return PasteDecision.Wait;
    }

    // The harness accepts paste once bracketed paste is enabled again after
    // the shell disabled it.
    internal static (byte[] Tail, bool SawDisable, bool Ready) ScanPasteReady(byte[] tail, byte[] slice, bool sawDisable)
    {
        // The seven carried bytes are one less than the length of either marker, so neither marker
        // can be matched twice from the tail alone.
        var data = tail.Length == 0 ? slice : Concat2(tail, slice);
        var from = 0;
        if (!sawDisable)
        {
            var disable = IndexOf(data, BracketedPasteDisable, 0);
            if (disable < 0)
            {
                // Until a disable is seen, an enable anywhere in the data is ignored.
                return (TrailingBytes(data, 7), false, false);
            }
            sawDisable = true;
            // The enable is searched only after the disable in the same data. In a later slice,
            // sawDisable makes the whole slice eligible.
            from = disable + BracketedPasteDisable.Length;
        }
        var ready = IndexOf(data, BracketedPasteEnable, from) >= 0;
        return (TrailingBytes(data, 7), sawDisable, ready);
    }

    internal static (byte[] Tail, bool Found) ScanForMarker(byte[] tail, byte[] slice, byte[] marker)
    {
        if (marker.Length == 0)
        {
            return (Array.Empty<byte>(), false);
        }
        var data = tail.Length == 0 ? slice : Concat2(tail, slice);
        var found = IndexOf(data, marker, 0) >= 0;
        // Keeps one byte less than the marker. For example, an 8-byte marker split 3 and 5 across
        // two reads is found in the second.
        return (TrailingBytes(data, marker.Length - 1), found);
    }

    internal static (byte[] Tail, bool Found) ScanHarnessQuestion(byte[] tail, byte[] slice)
    {
        // Every marker is searched in full; the tail is sized by the longest, so a marker split
        // across reads is still found.
        var data = tail.Length == 0 ? slice : Concat2(tail, slice);
        var found = false;
        var longest = 0;
        foreach (var marker in HarnessQuestionMarkers)
        {
            found |= IndexOf(data, marker, 0) >= 0;
            longest = Math.Max(longest, marker.Length);
        }
        return (TrailingBytes(data, longest - 1), found);
    }

    /// <summary>
    /// Overload for callers that do not need the program-query replies.
    /// </summary>
    internal static (byte[] Tail, IReadOnlyList<AgentStatusReport> Reports) ScanAgentStatusReports(byte[] tail, byte[] slice) =>
        ScanAgentStatusReports(tail, slice, out _);

    internal static (byte[] Tail, IReadOnlyList<AgentStatusReport> Reports) ScanAgentStatusReports(byte[] tail, byte[] slice, out IReadOnlyList<byte[]> queryReplies)
    {
        var data = tail.Length == 0 ? slice : Concat2(tail, slice);
        ReadOnlySpan<byte> span = data;
        List<AgentStatusReport>? reports = null;
        List<byte[]>? replies = null;
        queryReplies = Array.Empty<byte[]>();
        var position = 0;
        while (true)
        {
            // Searches from the current position for the next full prefix.
            var found = span[position..].IndexOf((ReadOnlySpan<byte>)AgentStatusOscPrefix);
            if (found < 0)
            {
                // Keep a trailing ESC that may begin a prefix in the next slice.
                var keepFrom = Math.Max(position, data.Length - (AgentStatusOscPrefix.Length - 1));
                // The last ESC within the final prefix-length window, if any, is kept with what
                // follows it, so a prefix cut across two reads is completed by the next read.
                var escape = span[keepFrom..].LastIndexOf((byte)0x1B);
                var rest = escape < 0 ? Array.Empty<byte>() : data[(keepFrom + escape)..];
                if (replies is not null)
                {
                    queryReplies = replies;
                }
                return (rest, reports ?? (IReadOnlyList<AgentStatusReport>)Array.Empty<AgentStatusReport>());
            }

            var start = position + found;
            var payloadStart = start + AgentStatusOscPrefix.Length;
            // The terminator search stops at the data end or at MaxAgentStatusReportBytes past the
            // prefix, whichever comes first.
            var limit = Math.Min(data.Length, payloadStart + MaxAgentStatusReportBytes);
            var end = -1;
            var terminatorLength = 0;
            var malformed = false;
            for (var i = payloadStart; i < limit; i++)
            {
                var b = data[i];
                if (b == 0x07)
                {
                    end = i;
                    terminatorLength = 1;
                    break;
                }
                if (b == 0x1B)
                {
                    // An ESC as the last byte could begin a string terminator, so the report is
                    // treated as unfinished rather than malformed.
                    if (i + 1 >= data.Length)
                    {
                        break;
                    }
                    if (data[i + 1] == (byte)'\\')
                    {
                        end = i;
                        terminatorLength = 2;
                        break;
                    }
                    // An ESC followed by anything other than a backslash ends the search as
                    // malformed, and so does any other control byte below.
                    malformed = true;
                    break;
                }
                if (b < 0x20)
                {
                    malformed = true;
                    break;
                }
            }

            if (end >= 0)
            {
                var payload = span[payloadStart..end];
                // A payload of just "?" is a query, not a report; the reply is queued and no
                // report is produced.
                if (payload.SequenceEqual("?"u8))
                {
                    (replies ??= new List<byte[]>()).Add(terminatorLength == 1 ? ProgramStatusReplyBel : ProgramStatusReplySt);
                }
                else if (ParseAgentStatusReport(payload) is { } report)
                {
                    (reports ??= new List<AgentStatusReport>()).Add(report);
                }
                // Scanning resumes after the terminator, so several reports in one read are all
                // collected.
                position = end + terminatorLength;
            }
            else
            {
                // For example, a report whose 100 payload bytes have no terminator yet is returned
                // from its prefix as the new tail and rescanned with the next read.
                if (!malformed && data.Length - payloadStart < MaxAgentStatusReportBytes)
                {
                    // An unfinished report: keep it for the next slice.
                    if (replies is not null)
                    {
                        queryReplies = replies;
                    }
                    return (data[start..], reports ?? (IReadOnlyList<AgentStatusReport>)Array.Empty<AgentStatusReport>());
                }
                // A malformed or oversized report is skipped by moving past its prefix, and the
                // loop goes on searching.
                position = payloadStart;
            }
        }
    }

    // Payload fields are key=value pairs separated by ':'.
    internal static AgentStatusReport? ParseAgentStatusReport(ReadOnlySpan<byte> payload)
    {
        string? state = null;
        string? kind = null;
        string? app = null;
        string? message = null;
        foreach (var range in payload.Split((byte)':'))
        {
            var field = payload[range];
            var equals = field.IndexOf((byte)'=');
            // A field with no "=", or with an empty key, is skipped.
            if (equals <= 0)
            {
                continue;
            }
            var key = field[..equals];
            var value = field[(equals + 1)..];
            if (key.SequenceEqual("state"u8))
            {
                state = AsciiToken(value);
            }
            else if (key.SequenceEqual("kind"u8))
            {
                kind = AsciiToken(value);
            }
            else if (key.SequenceEqual("app"u8))
            {
                app = AsciiToken(value);
            }
            else if (key.SequenceEqual("msg"u8))
            {
                message = AsciiToken(value);
            }
            else if (key.SequenceEqual("id"u8) && !value.IsEmpty)
            {
                // A report that carries a non-empty id field is rejected as a whole.
                return null;
            }
        }
        // State is the one required field; an invalid token becomes null here too, so such a
        // report is dropped.
        if (string.IsNullOrEmpty(state))
        {
            return null;
        }
        return new AgentStatusReport(
            state,
            string.IsNullOrEmpty(kind) ? null : kind,
            string.IsNullOrEmpty(message) ? null : message,
            string.IsNullOrEmpty(app) ? null : app);
    }

    // Printable ASCII without spaces, or null.
    static string? AsciiToken(ReadOnlySpan<byte> value)
    {
        // Returns null when any byte is a space, a control character or non-ASCII; an empty value
        // gives an empty string.
        foreach (var b in value)
        {
            if (b < 0x21 || b > 0x7E)
            {
                return null;
            }
        }
        return Encoding.ASCII.GetString(value);
    }

    /// <summary>
    /// Delegates to the generic scanner with the leave marker, carrying seven bytes between reads.
    /// </summary>
    internal static (byte[] Tail, bool Found) ScanAlternateScreenLeave(byte[] tail, byte[] slice) =>
        ScanForMarker(tail, slice, AlternateScreenLeave);

    // The last word of the prompt at least five characters long (up to 24),
    // free of control characters.
    internal static string? ChooseEchoNeedle(string? prompt)
    {
        // Words are scanned from the end, with i = -1 closing the first word. For "add tests for
        // parser", "parser" is chosen before "tests". A 30-character word gives its first 24
        // characters.
        if (string.IsNullOrEmpty(prompt))
        {
            return null;
        }
        string? needle = null;
        var wordEnd = prompt.Length;
        for (var i = prompt.Length - 1; i >= -1; i--)
        {
            if (i >= 0 && !char.IsWhiteSpace(prompt[i]))
            {
                continue;
            }
            var wordStart = i + 1;
            if (wordEnd - wordStart >= 5)
            {
                var candidate = prompt.Substring(wordStart, Math.Min(wordEnd, wordStart + 24) - wordStart);
                // A candidate with a control character is skipped and the scan moves on to an
                // earlier word.
                if (!candidate.Any(char.IsControl))
                {
                    needle = candidate;
                    break;
                }
            }
            wordEnd = i;
        }
        return needle;
    }

    /// <summary>
    /// A plain forward search. An empty needle, or a haystack shorter than the needle, returns -1,
    /// and a negative start is treated as zero.
    /// </summary>
    internal static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        if (needle.Length == 0 || haystack.Length < needle.Length)
        {
            return -1;
        }
        var last = haystack.Length - needle.Length;
        for (var i = Math.Max(0, from); i <= last; i++)
        {
            var matched = 0;
            while (matched < needle.Length && haystack[i + matched] == needle[matched])
            {
                matched++;
            }
            if (matched == needle.Length)
            {
                return i;
            }
        }
        return -1;
    }

    static byte[] TrailingBytes(byte[] data, int keep)
    {
        // Short data is returned as the same array, not a copy.
        if (data.Length <= keep)
        {
            return data;
        }
        var tail = new byte[keep];
        Array.Copy(data, data.Length - keep, tail, 0, keep);
        return tail;
    }

    static byte[] Concat2(byte[] a, byte[] b)
    {
        var result = new byte[a.Length + b.Length];
        Array.Copy(a, 0, result, 0, a.Length);
        Array.Copy(b, 0, result, a.Length, b.Length);
        return result;
    }

    internal static TerminalMessage ParseMessage(string? body)
    {
        // The fallback for any body that is empty, not JSON or not an object. Its empty type
        // matches no message case.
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
            var type = root.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString() ?? string.Empty
                : string.Empty;
            var dataB64 = root.TryGetProperty("dataB64", out var dataElement) ? dataElement.GetString() : null;
            // Non-numeric values, or numbers outside the int range, become zero, and the handlers
            // treat zero as "no size".
            var cols = root.TryGetProperty("cols", out var colsElement)
                       && colsElement.ValueKind == JsonValueKind.Number
                       && colsElement.TryGetInt32(out var colsValue) ? colsValue : 0;
            var rows = root.TryGetProperty("rows", out var rowsElement)
                       && rowsElement.ValueKind == JsonValueKind.Number
                       && rowsElement.TryGetInt32(out var rowsValue) ? rowsValue : 0;
            var url = root.TryGetProperty("url", out var urlElement) ? urlElement.GetString() : null;
            // Fields that are missing or of the wrong kind default to zero or null.
            return new TerminalMessage(type, dataB64, cols, rows, url)
            {
                Id = root.TryGetProperty("id", out var idElement)
                     && idElement.ValueKind == JsonValueKind.Number
                     && idElement.TryGetInt32(out var id) ? id : 0,
                Y = root.TryGetProperty("y", out var yElement)
                    && yElement.ValueKind == JsonValueKind.Number
                    && yElement.TryGetInt32(out var y) ? y : 0,
                LinkRows = ParseRows(root),
                Path = root.TryGetProperty("path", out var pathElement)
                       && pathElement.ValueKind == JsonValueKind.String ? pathElement.GetString() : null,
            };
        }
        catch (JsonException)
        {
            return empty;
        }
    }

    static IReadOnlyList<TerminalRow>? ParseRows(JsonElement root)
    {
        // A missing or non-array "lines" property gives null, which the findFileLinks case treats
        // as no rows.
        if (!root.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var rows = new List<TerminalRow>();
        foreach (var line in lines.EnumerateArray())
        {
            // Rows are counted after validation, so invalid entries do not use up the 64-row cap.
            if (rows.Count == MaxFileLinkRows)
            {
                break;
            }
            if (line.ValueKind == JsonValueKind.Object
                && line.TryGetProperty("y", out var yElement)
                && yElement.ValueKind == JsonValueKind.Number
                && yElement.TryGetInt32(out var y)
                && line.TryGetProperty("text", out var textElement)
                && textElement.ValueKind == JsonValueKind.String)
            {
                var wrapped = line.TryGetProperty("wrapped", out var wrappedElement)
                              && wrappedElement.ValueKind == JsonValueKind.True;
                // Only objects with an integer y and a string text are kept; "wrapped" is true
                // only for a JSON true.
                rows.Add(new TerminalRow(y, textElement.GetString() ?? string.Empty, wrapped));
            }
        }
        return rows;
    }

    internal static string BuildFileLinksScript(int id, IReadOnlyList<TerminalFileLink> links)
    {
        var ranges = new List<object>(links.Count);
        foreach (var link in links)
        {
            ranges.Add(new
            {
                startY = link.StartY,
                startIndex = link.StartIndex,
                endY = link.EndY,
                endIndex = link.EndIndex,
                path = link.Path,
            });
        }
        // Serialised as JSON, so paths are escaped as string literals inside the script.
        var json = JsonSerializer.Serialize(ranges);
        return $"window.zensavexTerm && window.zensavexTerm.fileLinks && window.zensavexTerm.fileLinks({id.ToString(CultureInfo.InvariantCulture)}, {json})";
    }

    /// <summary>
    /// The bytes are sent as base64, so arbitrary terminal output cannot break out of the
    /// JavaScript string literal.
    /// </summary>
    internal static string BuildWriteScript(byte[] bytes) =>
        "window.zensavexTerm.write('" + Convert.ToBase64String(bytes) + "')";

    internal static string BuildPasteScript(string text) =>
        "window.zensavexTerm.paste('" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "')";

    /// <summary>
    /// Removes the location, tab, CLI, child and run variables through ProcessEnvironment.
    /// </summary>
    internal static void RemoveInheritedEnvironment()
    {
        foreach (var name in AgentGitEnvironment.LocationVariables)
        {
            ProcessEnvironment.Remove(name);
        }
        ProcessEnvironment.Remove("ZENSAVEX_TAB_ID");
        ProcessEnvironment.Remove("ZENSAVEX_CLI");
        foreach (var name in ClaudeCodeEnvironment.ChildMarkers)
        {
            ProcessEnvironment.Remove(name);
        }
        foreach (var name in RunMarkers)
        {
            ProcessEnvironment.Remove(name);
        }
    }

    /// <summary>
    /// Starts from a copy of the current environment and adjusts PATH. It then overrides the
    /// terminal and marker variables, and applies the git-environment and profile overlays last, so
    /// their values win.
    /// </summary>
    internal static PtyOptions BuildPtyOptions(string workingDir, int cols, int rows, string? windowsShell = null, string? tabId = null, string? claudeConfigDir = null, string? folderSessionsRoot = null, string? standaloneRoot = null)
    {
        var (app, args) = ResolveShell(windowsShell);
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            if (entry.Key is string key && entry.Value is string value)
            {
                env[key] = value;
            }
        }
        if (OperatingSystem.IsWindows())
        {
            // The agent search-path step applies on Windows only; the bundled CLI directory below
            // is added on every platform.
            ApplyAgentSearchPath(env, CliInstaller.BuildAgentSearchPath);
        }
        ApplyBundledCliPath(env, CliInstaller.BundledCliDirectory(), OperatingSystem.IsWindows());
        ApplyZensavexCliPath(env, CliInstaller.BundledCliPath());
        env["TERM"] = "xterm-256color";
        env["COLORTERM"] = "truecolor";
        // Set to empty first, so an inherited tab id never leaks into a session that was given
        // none.
        env["ZENSAVEX_TAB_ID"] = string.Empty;
        if (!string.IsNullOrEmpty(tabId))
        {
            env["ZENSAVEX_TAB_ID"] = tabId;
        }
        env[AntigravityStatusVariable] = "on";
        // The child markers and run markers are set to empty strings rather than removed, so any
        // inherited values are overwritten.
        foreach (var name in ClaudeCodeEnvironment.ChildMarkers)
        {
            env[name] = string.Empty;
        }
        foreach (var name in RunMarkers)
        {
            env[name] = string.Empty;
        }
        // The default roots are used only when the caller passes none; tests can pass their own.
        AgentGitEnvironment.ApplyToPtyOverlay(env, workingDir,
            folderSessionsRoot ?? DefaultFolderSessionsRoot.Value,
            standaloneRoot ?? DefaultStandaloneRoot.Value,
            OperatingSystem.IsWindows());
        ClaudeProfileEnvironment.Apply(env, claudeConfigDir);
        return new PtyOptions
        {
            App = app,
            CommandLine = args,
            Cwd = workingDir,
            Cols = cols,
            Rows = rows,
            Environment = env,
        };
    }

    internal static void ApplyAgentSearchPath(IDictionary<string, string> env, Func<string, string> searchPath)
    {
        // Finds PATH whatever its case, so a Windows "Path" key is updated rather than duplicated.
        // A missing key is created as "PATH".
        var key = env.Keys.FirstOrDefault(k => k.Equals("PATH", StringComparison.OrdinalIgnoreCase)) ?? "PATH";
        env.TryGetValue(key, out var current);
        env[key] = searchPath(current ?? string.Empty);
    }

    internal static void ApplyBundledCliPath(IDictionary<string, string> env, string? cliDir, bool isWindows)
    {
        if (string.IsNullOrEmpty(cliDir))
        {
            return;
        }
        var key = env.Keys.FirstOrDefault(k => k.Equals("PATH", StringComparison.OrdinalIgnoreCase)) ?? "PATH";
        env.TryGetValue(key, out var current);
        env[key] = CliInstaller.EnsureDirectoryOnPathEnv(current ?? string.Empty, cliDir, isWindows);
    }

    internal static void ApplyZensavexCliPath(IDictionary<string, string> env, string? cliPath)
    {
        // Always set, to empty when no bundled CLI path exists, so an inherited value is
        // overwritten.
        env["ZENSAVEX_CLI"] = string.Empty;
        if (!string.IsNullOrEmpty(cliPath))
        {
            env["ZENSAVEX_CLI"] = cliPath;
        }
    }

    static (string App, string[] Args) ResolveShell(string? windowsShell = null)
    {
        var app = TerminalShell.ResolveShellApp(windowsShell);
        if (OperatingSystem.IsWindows())
        {
            return (app, WindowsShellArgs(app));
        }
        // Non-Windows shells start as login shells, so the user's login profile is read.
        return (app, ["-l"]);
    }

    /// <summary>
    /// Only the PowerShell flavors get -NoLogo; every other shell gets no arguments.
    /// </summary>
    internal static string[] WindowsShellArgs(string app) =>
        TerminalShell.FlavorOf(app) is ShellFlavor.PowerShell or ShellFlavor.WindowsPowerShell
            ? ["-NoLogo"]
            : Array.Empty<string>();

    /// <summary>
    /// Unless the preference is "cmd", pwsh.exe is tried first and then powershell.exe. Otherwise
    /// the comspec is used, or "cmd.exe" when it is empty.
    /// </summary>
    internal static string ResolveWindowsShellApp(string? preference, Func<string, string?> findOnPath, string? comspec)
    {
        if (!string.Equals(preference, "cmd", StringComparison.OrdinalIgnoreCase))
        {
            var powerShell = findOnPath("pwsh.exe") ?? findOnPath("powershell.exe");
            if (powerShell is not null)
            {
                return powerShell;
            }
        }
        return string.IsNullOrEmpty(comspec) ? "cmd.exe" : comspec;
    }

    /// <summary>
    /// The caller supplies the total, which must equal the sum of the part lengths.
    /// </summary>
    static byte[] Concat(List<byte[]> parts, int total)
    {
        var result = new byte[total];
        var offset = 0;
        foreach (var part in parts)
        {
            Array.Copy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }
        return result;
    }

    /// <summary>
    /// For example, Windows build 22000 gives
    /// {"windowsPty":{"backend":"conpty","buildNumber":22000}}; other platforms get an empty
    /// object.
    /// </summary>
    internal static string BuildHostOptionsJson(bool isWindows, int osBuildNumber)
    {
        if (!isWindows)
        {
            return "{}";
        }
        return "{\"windowsPty\":{\"backend\":\"conpty\",\"buildNumber\":"
               + osBuildNumber.ToString(CultureInfo.InvariantCulture) + "}}";
    }

    internal static string BuildHtml()
    {
        // Assembled once per process. Two threads building the page at the same time would both
        // produce the same text.
        if (_htmlCache is not null)
        {
            return _htmlCache;
        }
        // Script placeholders are escaped for a script tag; the CSS is inserted without escaping.
        return _htmlCache = ReadAsset("index.html")
            .Replace("{{XTERM_CSS}}", ReadAsset("xterm.css"))
            .Replace("{{XTERM_JS}}", EscapeForScriptTag(ReadAsset("xterm.js")))
            .Replace("{{FIT_JS}}", EscapeForScriptTag(ReadAsset("addon-fit.js")))
            .Replace("{{WEB_LINKS_JS}}", EscapeForScriptTag(ReadAsset("addon-web-links.js")))
            .Replace("{{HOST_OPTIONS}}", EscapeForScriptTag(BuildHostOptionsJson(OperatingSystem.IsWindows(), Environment.OSVersion.Version.Build)))
            .Replace("{{BRIDGE_JS}}", EscapeForScriptTag(ReadAsset("bridge.js")));
    }

    static string ReadAsset(string name)
    {
        // Assets are read from the application's embedded Avalonia resources.
        using var stream = AssetLoader.Open(new Uri("avares://Zensavex/Assets/Terminal/" + name));
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Breaks up any closing script tag inside an inlined script, so the HTML parser does not end
    /// the script block early.
    /// </summary>
    static string EscapeForScriptTag(string js) =>
        js.Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so every posted lambda and loop that checks the flag stops from this point
        // on.
        _disposed = true;
        try
        {
            // Cancelling ends the delays, the read loop and the consumer.
            _cts.Cancel();
        }
        catch
        {
            // Already torn down.
        }
        // Completing the writer ends the consumer once the queue drains, even if the read loop is
        // still blocked.
        _output.Writer.TryComplete();

        // Detaches every handler the constructor attached, so no late event reaches a disposed
        // session.
        _web.EnvironmentRequested -= OnEnvironmentRequested;
        _web.AdapterCreated -= OnAdapterCreated;
        _web.AdapterDestroyed -= OnAdapterDestroyed;
        _web.Loaded -= OnWebLoaded;
        _web.NavigationStarted -= OnNavigationStarted;
        _web.NavigationCompleted -= OnNavigationCompleted;
        _web.WebMessageReceived -= OnWebMessageReceived;
        UnregisterProcessTerminationHook();

        var pty = _pty;
        // The field is cleared before Kill, so WriteInput calls that start after this point find
        // no PTY.
        _pty = null;
        if (pty is not null)
        {
            try
            {
                pty.Kill();
            }
            catch
            {
                // Already exited.
            }
            try
            {
                pty.Dispose();
            }
            catch
            {
                // Already disposed.
            }
        }
        // Fires any pending harness-started callbacks, so callers waiting on them are released
        // even though no harness ever launched.
        NotifyHarnessStarted();
        try
        {
            // Disposed last, after every use of its token above.
            _cts.Dispose();
        }
        catch
        {
            // Already disposed.
        }
    }

    /// <summary>
    /// Built by ParseAgentStatusReport from the OSC payload. State is always present; the optional
    /// fields are printable ASCII tokens or null.
    /// </summary>
    internal readonly record struct AgentStatusReport(string State, string? Kind, string? MessageBase64, string? App = null)
    {
        internal const string AntigravityApp = "antigravity";

        public bool IsAntigravity => string.Equals(App, AntigravityApp, StringComparison.Ordinal);

        /// <summary>
        /// Leaves out the message and the app, so log lines stay short.
        /// </summary>
        public override string ToString() => "state=" + State + " kind=" + (Kind ?? "-");
    }

    /// <summary>
    /// Description is the placement text written to the startup log.
    /// </summary>
    internal readonly record struct CommandLinePromptDecision(bool UseArgument, string Description);

    /// <summary>
    /// The init-only members are used by the file-link and document messages; the positional ones
    /// by input, resize and link messages.
    /// </summary>
    internal readonly record struct TerminalMessage(string Type, string? DataB64, int Cols, int Rows, string? Url)
    {
        public int Id { get; init; }
        public int Y { get; init; }
        public IReadOnlyList<TerminalRow>? LinkRows { get; init; }
        public string? Path { get; init; }
    }

    /// <summary>
    /// Returned by ClassifyNavigation. Every value except Allow cancels the navigation.
    /// </summary>
    internal enum NavigationDecision
    {
        Allow,
        CancelAndInsertFilePath,
        CancelAndPasteText,
        CancelOnly,
    }

    /// <summary>
    /// Returned by DecidePaste and used by every quiet-wait loop, not only the paste paths.
    /// </summary>
    internal enum PasteDecision
    {
        Wait,
        Paste,
    }

    /// <summary>
    /// Returned by DecideRecovery. Only Reload records an attempt and navigates.
    /// </summary>
    internal enum RecoveryDecision
    {
        Ignore,
        Reload,
        RateLimited,
    }

    /// <summary>
    /// NotChecked is the value when no shell check ran; Waiting is never returned by
    /// AwaitShellAtPromptAsync.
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
    /// EchoSeen is the only value that leads to an Enter. DescribeStartupPrompt gives the log text
    /// for each value.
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
