using Avalonia;
using Velopack;
using Zensavex.Platform.Windows;
using Zensavex.App.Services;
using Zensavex.App.Services.Automation;
using Zensavex.App.Services.AgentSessions;
using Zensavex.App.Services.Ipc;
using Zensavex.App.Services.Mcp;
using Zensavex.App.Services.SkillCatalog;
using Zensavex.App.Services.Skills;
using Zensavex.App.Services.Telemetry;
using Zensavex.App.ViewModels;
using Zensavex.App.Views;
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.SkillCatalog;
using Zensavex.Diagnostics;
using Zensavex.Domain;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace Zensavex.App;

sealed class Program
{
    private const string AllowMultipleInstancesEnvVar = "ZENSAVEX_ALLOW_MULTIPLE_INSTANCES";

    // Visit deep-link consumed during the named pipe handshake. Surfaced from
    // Main() into App.axaml.cs, which opens the worktree as a tab in the
    // primary instance once the main window finishes wiring up. Null when
    // this process didn't take a visit deep link.
    public static string? PendingWorktreeFocus { get; private set; }

    // Inbox-tab deep-link consumed during that same handshake.
    public static InboxFocusRequest? PendingInboxFocus { get; private set; }

    // Set when startup fails; the UI then shows the startup-error view.
    public static StartupFailure? StartupFailure { get; internal set; }

    // Lifecycle witness for this run — created at startup, deleted after the UI loop returns.
    // Anything still present by then marks a run that did not exit cleanly.
    internal static SessionLedger? SessionLedger { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack may handle an install or update hook and exit here, so nothing before it may
        // have side effects.
        VelopackApp.Build().Run();

        // Done first, before any child process or the terminal probe can pick up the inherited
        // variables.
        WebTerminalSession.RemoveInheritedEnvironment();

        // The terminal geometry probe prints its decision lines to the console sink, and
        // those lines are its only output. Under this flag the app runs with a console-only
        // logger and nothing else from the normal startup path.
        if (Environment.GetEnvironmentVariable("ZENSAVEX_TERMINAL_GEOMETRY_DIAG") == "1")
        {
            // The probe path skips crash hooks, single-instance handling, the data folder and the
            // host, so Services stays unset and StartupFailure stays null.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Console(formatter: new RedactingLogFormatter())
                .CreateLogger();
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return;
        }

        var appVersion = CrashHooks.CurrentAppVersion();
        var buildFlavor = BuildFlavor.Of(BuildInfo.IsDebugBuild);

        // Installed before the single-instance handoff on purpose.
        CrashHooks.InstallProcessHooks(PlatformPaths.GetDefaultDataRoot(), appVersion, buildFlavor);

        if (OperatingSystem.IsWindows())
        {
            // Must run before the first interaction with WinRT activation (including a
            // forward attempt that finds no running instance and takes over this process).
            WindowsActivation.SetAppUserModelId();

            // URL-protocol self-registration for the `zensavex:` handler.
            WindowsActivation.RegisterProtocol();

            // A toast `launch` value arrives as the process argument.
            var winArg = args.FirstOrDefault(a => a.StartsWith("zensavex:", StringComparison.OrdinalIgnoreCase));

            // No forward target for app:activate — on the primary instance it is a plain raise-and-focus.
            string? worktreeFocus = null;
            InboxFocusRequest? inboxFocus = null;
            if (winArg is not null)
            {
                if (NotificationActivation.TryParseWorktreePath(winArg, out var wtPath))
                    worktreeFocus = wtPath;
                else if (NotificationActivation.TryParseInboxTab(winArg, out var kind, out var entityId))
                    inboxFocus = new InboxFocusRequest(kind, entityId);
            }

            var allow = Environment.GetEnvironmentVariable(Program.AllowMultipleInstancesEnvVar) == "1";

            // Only one of the three forwards is chosen: a worktree link wins over an inbox link,
            // and a plain launch asks the primary to raise itself. Each attempt waits at most 500
            // ms for the running instance.
            Func<bool> forwardOrRaise = worktreeFocus is not null
                ? () => ActivationForwarder.TrySendWorktreeFocus(worktreeFocus, timeoutMs: 500)
                : inboxFocus is not null
                    ? () => ActivationForwarder.TrySendInboxFocus(
                        NotificationActivation.InboxTabToken(inboxFocus.Kind),
                        inboxFocus.EntityId,
                        timeoutMs: 500)
                    // Duplicate launch: ask the running primary to surface itself
                    // instead of silently exiting.
                    : () => ActivationForwarder.TrySendAppActivate(timeoutMs: 500);

            // With multiple instances allowed, only a launch that carries a zensavex: argument tries
            // to forward; a plain launch always starts a new window.
            if (allow)
            {
                // Best-effort handoff. If the primary is reachable, forward and exit; if
                // it isn't, fall through and start normally.
                if (winArg is not null && forwardOrRaise())
                    return;
            }
            else if (!WindowsSingleInstance.TryBecomePrimary(forward: forwardOrRaise))
            {
                // Another instance is primary and took the forward, so this process exits before
                // creating folders, logs or the database.
                return;
            }

            // Set only after this process became primary (or started anyway), so the pending focus
            // is applied by this instance and not by one that already forwarded it.
            PendingWorktreeFocus = worktreeFocus;
            PendingInboxFocus = inboxFocus;
        }

        // Ensure data directory exists before initializing logging.
        var dataRoot = PlatformPaths.GetDefaultDataRoot();
        // The log folder sits under the data root, and the file sinks below write there from the
        // first event.
        Directory.CreateDirectory(dataRoot);
        Directory.CreateDirectory(DataRootLayout.Logs(dataRoot));

        var appPaths = new AppPaths(dataRoot);
        Directory.CreateDirectory(appPaths.ArtifactsRoot);
        Directory.CreateDirectory(appPaths.RepositoriesRoot);

        // The lifecycle witness. Dev builds skip it unless ZENSAVEX_DIAG_SESSIONS=1.
        var (sessionLedger, sessionLedgerError) = BuildInfo.IsDebugBuild && Environment.GetEnvironmentVariable("ZENSAVEX_DIAG_SESSIONS") != "1"
            ? ((SessionLedger?)null, (Exception?)null)
            : CrashHooks.StartSessionLedger(dataRoot, appVersion, buildFlavor);
        Program.SessionLedger = sessionLedger;

        // Ensure a default ultracode.json config exists so a missing file doesn't
        // silently disable the ultracode injection (sounds, bell, etc.) until the
        // user next touches the settings panel. Idempotent.
        UltracodeSettings.EnsureWritten(UltracodeSettings.ResolvePath(appPaths));

        var dbPath = Path.Combine(dataRoot, "state.db");
        var telemetryRoot = Path.Combine(dataRoot, "telemetry");

        var logsPath = Path.Combine(DataRootLayout.Logs(dataRoot), "zensavex-.log");
        var eventLogService = new EventLogService();
        // Console sink redacts as well, so a leaked key does not reach the console output.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore.Database.Command", LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http.HttpClient", LogEventLevel.Warning)
            .WriteTo.Console(formatter: new RedactingLogFormatter())
            .WriteTo.File(
                formatter: new RedactingLogFormatter(),
                path: logsPath,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileTimeLimit: TimeSpan.FromDays(7))
            // events/ exists to be read by an agent investigating a failure: one-line
            // structured records at Information and above.
            .WriteTo.File(
                formatter: new DiagnosticEventFormatter(),
                path: Path.Combine(DataRootLayout.Events(dataRoot), "app-.jsonl"),
                restrictedToMinimumLevel: LogEventLevel.Information,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                retainedFileTimeLimit: TimeSpan.FromDays(9))
            .WriteTo.Sink(new EventLogSink(eventLogService)) // unfiltered, applies log_level at display time
            .CreateLogger();

        Log.Information(
            "Zensavex {Version} {Rid} on {OS} {OSVersion}, .NET {Runtime}",
            BuildInfo.Version,
            BuildInfo.RuntimeIdentifier,
            BuildInfo.OperatingSystemFamily,
            BuildInfo.OperatingSystemVersion,
            Environment.Version.ToString());

        IHost? host = null;
        var hostStarted = false;
        try
        {
            Log.Information("Zensavex starting. Data directory: {DataDir}", dataRoot);

            // Restore the bundled agent plugins. See BundledAgentPlugins.EnsureAllWritten
            // for the per-agent destinations. Best-effort: a failure is logged and the
            // app starts.
            foreach (var (agentLabel, root, result) in BundledAgentPlugins.EnsureAllWritten())
            {
                if (result.Error is { } pluginError)
                    Log.Warning(
                        "Bundled {Plugin} plugin marketplace at {Root} not fully written: {Error}",
                        agentLabel,
                        root,
                        pluginError);
                else if (result.Changed)
                    Log.Information("Wrote the bundled {Plugin} plugin marketplace to {Root}", agentLabel, root);
            }

            if (sessionLedgerError is not null)
                Log.Warning(sessionLedgerError, "Session markers are not fully working this run");

            // Abandoned runs and crash records, judged against the ledger as it was
            // before this run's own record was written. Purely informational, so it
            // goes to the log rather than to UI.
            var startupSnapshot = sessionLedger?.StartupSnapshot;
            // Matches only when the snapshot exists and has abandoned runs; Crashes.Count may be
            // zero.
            if (startupSnapshot is { HasAbandoned: true })
                Log.Information(
                    "Earlier runs that did not exit cleanly: {Abandoned} ({Crashes} crash records since)",
                    startupSnapshot.Abandoned.Count,
                    startupSnapshot.Crashes.Count);

            host = Host.CreateDefaultBuilder(args)
                // Content root is the executable's directory, not the current working directory,
                // which may be "/" when the app is started by the OS shell.
                .UseContentRoot(AppContext.BaseDirectory)
                // The default builder registers its appsettings files with reloadOnChange=true;
                // nothing here consumes reloads, so file watching is turned off.
                .ConfigureAppConfiguration((_, cfg) => DisableConfigFileWatching(cfg))
                // Route host/framework ILogger output through the static Serilog logger.
                .UseSerilog()
                .ConfigureServices((_, services) =>
                {
                    // The API key is read from the environment only; a missing variable passes
                    // null.
                    services.AddZensavexApplication(dbPath, Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));

                    services.AddSingleton<IAppPaths>(appPaths);
                    services.AddSingleton<IEventLogService>(eventLogService);
                    services.AddSingleton<IFolderPicker, AvaloniaFolderPicker>();
                    services.AddSingleton<IFilePicker, AvaloniaFilePicker>();
                    services.AddSingleton<ITerminalLauncher, TerminalLauncher>();
                    services.AddSingleton<IFilesystemOpener, FilesystemOpener>();
                    services.AddSingleton<IExternalEditorLauncher, ExternalEditorLauncher>();
                    services.AddSingleton<IDesktopNotifier, DesktopNotifier>();
                    services.AddSingleton<IAppBadgeService, AppBadgeService>();
                    services.AddSingleton<ISoundPlayer, SoundPlayer>();
                    services.AddSingleton<ICliInstaller, CliInstaller>();
                    services.AddSingleton<IClaudeCodePluginService, ClaudeCodePluginService>();
                    services.AddSingleton<ICodexPluginService, CodexPluginService>();
                    services.AddSingleton<IOpenCodePluginService, OpenCodePluginService>();
                    services.AddSingleton<IClaudeSessionInspector, ClaudeSessionInspector>();
                    services.AddSingleton<IAgentPrTitleGenerator, AgentPrTitleGenerator>();
                    services.AddSingleton<IClaudeCloudSessionLauncher, ClaudeCloudSessionLauncher>();
                    services.AddSingleton<ClaudeTelemetryStore>();
                    // The concrete store and the interface resolve to the same singleton, so the
                    // receiver and launcher share one set of telemetry data.
                    services.AddSingleton<IClaudeTelemetryStore>(sp => sp.GetRequiredService<ClaudeTelemetryStore>());
                    services.AddSingleton(sp => new OtlpLogReceiver(
                        sp.GetRequiredService<IClaudeTelemetryStore>(),
                        Path.Combine(telemetryRoot, "port"),
                        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OtlpLogReceiver>>()));
                    // Registered as a hosted service through the singleton factory, so the
                    // instance bound above is the one the host starts and stops.
                    services.AddHostedService(sp => sp.GetRequiredService<OtlpLogReceiver>());
                    services.AddSingleton(sp => new LoginShellEnvironment(
                        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LoginShellEnvironment>>()));
                    services.AddSingleton(sp => new ClaudeTelemetryLauncher(
                        Path.Combine(telemetryRoot, "launches"),
                        sp.GetRequiredService<IClaudeTelemetryStore>(),
                        () => sp.GetRequiredService<OtlpLogReceiver>().LogsEndpoint,
                        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ClaudeTelemetryLauncher>>(),
                        sp.GetRequiredService<LoginShellEnvironment>()));
                    services.AddSingleton<LaunchPromptComposer>();
                    services.AddSingleton<IAgentSessionStatsService, AgentSessionStatsService>();
                    // Several locators and usage readers share an interface; consumers taking
                    // IEnumerable get all of them in registration order.
                    services.AddSingleton<IAgentSessionLocator, ClaudeCodeSessionLocator>();
                    services.AddSingleton<IAgentSessionLocator, CodexSessionLocator>();
                    services.AddSingleton<IAgentSessionLocator, OpenCodeSessionLocator>();
                    services.AddSingleton<IHarnessSessionUsageReader, CodexRolloutUsageReader>();
                    services.AddSingleton<IHarnessSessionUsageReader, OpenCodeUsageReader>();
                    services.AddSingleton<IAgentTranscriptProbe, AgentTranscriptProbe>();
                    services.AddSingleton<ISkillDiscoveryService, SkillDiscoveryService>();
                    services.AddSingleton<ISkillFolderReader, SkillFolderReader>();
                    services.AddSingleton<IRecycleBin, RecycleBin>();
                    services.AddSingleton<IMcpConfigReader, McpConfigReader>();
                    services.AddSingleton<IAgentCatalogCli, AgentCatalogCli>();
                    services.AddSingleton(new SkillCatalogCache(appPaths.DataRoot));
                    services.AddSingleton(new SkillCatalogProvenanceStore(appPaths.DataRoot));
                    // Scoped services must be resolved inside a scope; the telemetry primer below
                    // creates one for the same reason.
                    services.AddScoped<ISkillCatalogService, SkillCatalogService>();
                    services.AddSingleton<IStandaloneSkillInstaller>(sp => new StandaloneSkillInstaller(
                        sp.GetRequiredService<IGitHubCatalogClient>(),
                        sp.GetRequiredService<IRecycleBin>(),
                        sp.GetRequiredService<SkillCatalogProvenanceStore>(),
                        appPaths.DataRoot));
                    services.AddScoped<ISkillRemovalService, SkillRemovalService>();
                    services.AddScoped<IWorkflowRemovalService, WorkflowRemovalService>();
                    AutomationComposition.AddZensavexAutomationHost(services);
                    services.AddSingleton<IClaudeProfileProvisioner, ClaudeProfileProvisioner>();
                    services.AddSingleton<IClaudeProfileValidator, ClaudeProfileValidator>();
                    services.AddSingleton<CodexCliSurfaceReader>();
                    services.AddSingleton<OpenCodeCatalogReader>();
                    services.AddSingleton<AgentConfigDefaultsReader>();
                    services.AddSingleton(sp => new AgentCliPresence(sp.GetRequiredService<LoginShellEnvironment>()));
                    if (sessionLedger is not null)
                        services.AddSingleton(sessionLedger);
                    services.AddSingleton(BuildInfo.AppFacts);
                    services.AddSingleton<IAgentUsageStore, AgentUsageStore>();
                    services.AddSingleton<IConfirmDialogService, ConfirmDialogService>();
                    services.AddSingleton<IDialogService, DialogService>();
                    services.AddSingleton<IUpdateService, VelopackUpdateService>();
                    services.AddSingleton<DiffSyntaxHighlighter>();
                    TelegramComposition.AddZensavexTelegramHost(services);
                    // Transient view models give each window or view its own instance.
                    services.AddTransient<MainWindowViewModel>();
                    services.AddTransient<EventCenterViewModel>();
                    services.AddHostedService<NamedPipeIpcServer>();
                })
                .Build();

            // Set before the database step because InitializeDatabaseWithWatchdog reads Services
            // from the thread pool worker. On the failure path it may still be the null
            // placeholder.
            Services = host.Services;

            // Create the usage store up front and bind the OTLP receiver before the host starts.
            _ = Services.GetRequiredService<IAgentUsageStore>();
            // Binding here, before StartAsync, means LogsEndpoint is already known when the
            // telemetry launcher's endpoint callback first runs, and a bind failure is reported
            // through the startup-failure path.
            Services.GetRequiredService<OtlpLogReceiver>().Bind();

            // Initialize database under a watchdog, so a hung startup surfaces as an error.
            InitializeDatabaseWithWatchdog(dbPath);
            Log.Information("Database initialized at {DbPath}", dbPath);

            // Hosted services (OTLP receiver, named pipe IPC server) start only after the database
            // is ready; if anything above throws, hostStarted stays false and the finally block
            // skips StopAsync.
            host.StartAsync().GetAwaiter().GetResult();
            hostStarted = true;

            // Prime the launcher's TELEMETRY toggle from settings so the first agent
            // launch after boot sees the user's chosen polarity without having to wait
            // for the settings panel to be opened. Fire-and-forget: settings reads are
            // a db query and we don't want to delay window open.
            _ = Task.Run(() => PrimeClaudeTelemetrySettingAsync(host.Services));
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Fatal startup error");
            StartupFailure = Zensavex.App.StartupFailure.From(ex, dataRoot, dbPath);
            Environment.ExitCode = 1;
        }

        try
        {
            // Runs on both paths: with StartupFailure set the window shows the startup-error view
            // instead of the main layout, so the app never exits without a visible message.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            // The UI loop returned normally, so this run's own mark is removed.
            sessionLedger?.DeleteOwn();
            // On the startup-failure path the window shows the startup-error view, not the
            // main layout. Exit code 1 keeps the "this run died at startup" signal.
            if (StartupFailure is not null)
                Environment.ExitCode = 1;
        }
        catch (Exception ex)
        {
            // A crash here with no earlier startup failure is a real UI crash; with one, it means
            // the error view itself failed and the native dialog is the fallback.
            if (StartupFailure is null)
            {
                Log.Fatal(ex, "UI run loop crashed");
                CrashHooks.MarkLogged(ex);
                // Rethrown after marking it logged, so the process-level crash hooks can see it
                // was already recorded and the ledger mark stays, flagging this run as not clean.
                throw;
            }

            Log.Fatal(ex, "Startup error window could not be shown");
            // The startup-error window itself could not be shown; the OS dialog is the
            // last channel left.
            NativeErrorDialog.TryShow(
                StartupFailure.Title,
                NativeErrorDialog.WithReportHint(
                    StartupFailure.ToPlainText(), CliInstaller.BundledCliPath,
                    OperatingSystem.IsWindows()));
        }
        finally
        {
            // Graceful stop for IHostedService instances (IPC + OTLP receiver).
            try
            {
                // StopAsync is bounded to 5 s so a hosted service that ignores cancellation cannot
                // hold the process open after the window closes; its failure is logged and
                // disposal still runs.
                if (hostStarted)
                    host!.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Host shutdown did not complete cleanly");
            }
            host?.Dispose();
            // Last step, so warnings from host shutdown and disposal still reach the file sinks.
            Log.CloseAndFlush();
        }
    }

    // The default host builder registers its file configuration sources with
    // reloadOnChange=true. Nothing consumes those reloads, so file watching is
    // disabled by clearing ReloadOnChange across FileConfigurationSource entries.
    internal static void DisableConfigFileWatching(IConfigurationBuilder cfg)
    {
        // Only file-based sources carry ReloadOnChange; environment and command-line sources are
        // left as they are.
        foreach (var f in cfg.Sources.OfType<FileConfigurationSource>())
            f.ReloadOnChange = false;
    }

    // Database initialization can hang in an operation that neither returns nor throws.
    // The soft budget is handed to InitializeZensavexAsync as its cancellation token. The hard
    // wall is an outer guard for any other non-cooperative wait: it only detects the hang and
    // throws; it cannot interrupt the thread pool worker, but it does let startup report the
    // failure so the dialog can surface.
    static readonly TimeSpan DatabaseInitBudget = TimeSpan.FromSeconds(15);
    static readonly TimeSpan DatabaseInitHardWall = TimeSpan.FromSeconds(20);

    static void InitializeDatabaseWithWatchdog(string dbPath)
    {
        // The token starts counting at construction, so the 15 s budget covers queueing on the
        // thread pool as well as the initialization itself. Disposing it on return does not stop a
        // task that is still running.
        using var cts = new CancellationTokenSource(DatabaseInitBudget);
        var task = Task.Run(
            () => DependencyInjection.InitializeZensavexAsync(Services, cts.Token));
        bool completed;
        // Task.Wait with a timeout returns false on expiry instead of throwing; only a faulted or
        // cancelled task lands in the catch below. The hard wall (20 s) sits 5 s past the soft
        // budget (15 s), so a cooperative cancellation normally surfaces first as a cancellation
        // exception.
        try { completed = task.Wait(DatabaseInitHardWall); }
        catch (AggregateException ex)
        {
            // Rethrows the first inner exception with its original stack trace, so the startup log
            // and error view see the real database failure rather than an AggregateException
            // wrapper.
            ExceptionDispatchInfo.Capture(ex.Flatten().InnerExceptions[0]).Throw();
            throw; // unreachable — Capture(...).Throw() always throws for non-null input
        }
        if (!completed)
        {
            // Observe the orphaned task so a later failure is not left as an
            // unobserved task exception.
            _ = task.ContinueWith(
                t => t.Exception,
                TaskScheduler.Default);
            // Thrown into the startup catch in Main, which turns it into a StartupFailure with the
            // database path, so the error view can name the file that hung.
            throw new TimeoutException(
                $"Database initialization at '{dbPath}' did not finish within {DatabaseInitHardWall.TotalSeconds:0} seconds.");
        }
    }

    static async Task PrimeClaudeTelemetrySettingAsync(IServiceProvider services)
    {
        try
        {
            using var scope = services.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // The launcher is a root singleton, resolved from the root provider rather than the
            // scope so the value lands on the shared instance.
            var launcher = services.GetRequiredService<ClaudeTelemetryLauncher>();
            // Missing setting means enabled, matching the default kept when the read fails.
            var enabled = await settings.GetBoolAsync("claudeCode.telemetryEnabled", defaultValue: true).ConfigureAwait(false);
            launcher.Enabled = enabled;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not read the Claude telemetry setting; keeping the default");
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }

    public static IServiceProvider Services { get; private set; } = null!;
}
