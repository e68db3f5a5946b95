/*
 * Starts the desktop app and keeps it running until its window closes. Main first deals with
 * update hooks, an optional console-only diagnostic mode and the crash hooks. On Windows it then
 * applies the single-instance rule: a later launch hands its deep link to the running instance and
 * exits. Next it creates the data directories, starts the session ledger and sets up Serilog. It
 * then builds the host and starts it through StartHost, which assigns the static Services before
 * the database initializer reads it. The Avalonia lifetime runs even when startup failed, so a
 * fallback window can show StartupFailure. Afterwards the host is stopped and the logs are
 * flushed.
 */
using Avalonia;
using Zensavex.Platform.Windows;
using Zensavex.App.Services;
using Zensavex.App.Services.AgentSessions;
using Zensavex.App.Services.Ipc;
using Zensavex.App.Views;
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Diagnostics;
using Zensavex.Domain;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace Zensavex.App;

/// <summary>
/// The static properties here are written only during Main and StartHost, and the UI reads them
/// afterwards. That is how the composition root passes launch state to code that is not built
/// through dependency injection.
/// </summary>
sealed class Program
{
    /// <summary>The only <see cref="IServiceProvider"/> in the composition root. <see cref="MainWindow"/>'s
    /// design-time parameterless constructor, and the window-activation recovery that rebuilds the
    /// view model tree, both read this rather than receiving or constructing a service.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>A "reveal this worktree" request this process was launched with, passed through to
    /// the window's view model once that exists. Set only on the single-instance primary, after it won.</summary>
    public static string? PendingWorktreeFocus { get; private set; }

    /// <summary>An inbox-tab request this process was launched with, handed to the window view model
    /// once it exists. Set only on the single-instance primary.</summary>
    public static InboxFocusRequest? PendingInboxFocus { get; private set; }

    /// <summary>Cancellation budget handed to database initialization; <see cref="DatabaseInitHardWall"/>
    /// is the longest startup waits for it before failing.</summary>
    private static readonly TimeSpan DatabaseInitBudget = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Kept five seconds past the budget, so the cancellation token can end initialization before
    /// the wait gives up. If the token fires at 15 s and initialization stops, Wait returns; only
    /// if it is still running at 20 s does startup throw a TimeoutException.
    /// </summary>
    private static readonly TimeSpan DatabaseInitHardWall = TimeSpan.FromSeconds(20);

    /// <summary>Set when launch fails before the shell can start (data directory, database open, first
    /// startup writes). The fallback window renders it and asks for <see cref="ExitCode"/> = 1, which is
    /// what keeps a script launcher from believing the app ran.</summary>
    public static StartupFailure? StartupFailure { get; internal set; }

    /// <summary>This run's marker, kept once started so the exit path deletes the record the running
    /// process left behind rather than racing it.</summary>
    internal static SessionLedger? SessionLedger { get; private set; }

    /// <summary>
    /// Windows UI features built on COM, such as the clipboard and drag-and-drop, expect the UI
    /// thread to be in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Called first, so installer and update hook launches are handled before any other startup
        // work.
        VelopackApp.Build().Run();

        // Before anything reads configuration: drop terminal-emulator identity variables inherited from
        // whatever terminal launched this process, so they cannot override a spawned agent's own
        // exporters under precedence rules this app did not choose. See the unit for the variables.
        WebTerminalSession.RemoveInheritedEnvironment();

        // ZENSAVEX_TERMINAL_GEOMETRY_DIAG=1 is a console-only diagnostic mode: it bypasses the
        // activation forwarder, the startup error path, and the file log so each runtime
        // message is printed exactly once and the process never reports success while the real
        // shell is absent (a terminal mounted under the fallback window would resize its grid
        // and draw nothing, falsifying the observation).
        if (Environment.GetEnvironmentVariable("ZENSAVEX_TERMINAL_GEOMETRY_DIAG") == "1")
        {
            // Console is the only sink in this mode: no rolling file, no event file, no event log
            // sink.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Console(formatter: new RedactingLogFormatter())
                .CreateLogger();
            // No host is built in this mode, so Services is never assigned and StartupFailure
            // stays null while the UI runs.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return;
        }

        var appVersion = CrashHooks.CurrentAppVersion();
        var buildFlavor = BuildFlavor.Of(BuildInfo.IsDebugBuild);
        // Read here only for the crash hooks. The directory itself is created later, after the
        // single-instance check, so a launch that forwards and exits touches nothing on disk.
        var dataRootForHooks = PlatformPaths.GetDefaultDataRoot();

        // Installed before anything that can fail, so an exception in service setup itself lands here.
        CrashHooks.InstallProcessHooks(dataRootForHooks, appVersion, buildFlavor);

        // One Zensavex per machine (Windows): a second launch forwards its request to the running instance
        // and exits. This must run before the data directory is touched or any browser engine starts.
        string? worktreeFocus = null;
        // Both stay null off Windows, so PendingWorktreeFocus and PendingInboxFocus are only ever
        // set on Windows.
        InboxFocusRequest? inboxFocus = null;

        // This whole block is Windows-only; other platforms take no single-instance lock and
        // ignore deep-link arguments.
        if (OperatingSystem.IsWindows())
        {
            // Runs on every Windows launch, including one that goes on to forward its request and
            // exit.
            WindowsActivation.SetAppUserModelId();
            WindowsActivation.RegisterProtocol();

            // Only the first argument with the scheme counts, and the prefix match ignores case,
            // so "ZENSAVEX:…" is accepted too.
            var deepLink = args.FirstOrDefault(a => a.StartsWith("zensavex:", StringComparison.OrdinalIgnoreCase));
            if (deepLink is not null)
            {
                // A worktree link takes precedence over an inbox link. If neither parse succeeds,
                // both focus values stay null, yet deepLink is still non-null.
                if (NotificationActivation.TryParseWorktreePath(deepLink, out var deepLinkPath))
                {
                    worktreeFocus = deepLinkPath;
                }
                else if (NotificationActivation.TryParseInboxTab(deepLink, out var tab, out var entityId))
                {
                    inboxFocus = new InboxFocusRequest(tab, entityId);
                }
            }

            // A local escape hatch for profiling two instances at once, which the single-instance
            // lock otherwise makes impossible.
            var allowMultipleInstances = Environment.GetEnvironmentVariable("ZENSAVEX_ALLOW_MULTIPLE_INSTANCES") == "1";

            // Only one request kind is forwarded, in the order worktree, inbox, then plain
            // activation. It is wrapped as a delegate so that nothing is sent unless a caller
            // below actually invokes it.
            Func<bool> forwardToRunningInstance = worktreeFocus is not null
                ? () => ActivationForwarder.TrySendWorktreeFocus(worktreeFocus)
                : inboxFocus is not null
                    ? () => ActivationForwarder.TrySendInboxFocus(NotificationActivation.InboxTabToken(inboxFocus.Kind), inboxFocus.EntityId)
                    : () => ActivationForwarder.TrySendAppActivate();

            // In this mode no lock is taken. A launch without a deep link always continues as its
            // own instance. A launch with a deep link, even one that did not parse, first tries to
            // forward and continues only if forwarding returns false.
            if (allowMultipleInstances)
            {
                // A deep link still goes to an instance that is already running.
                if (deepLink is not null && forwardToRunningInstance())
                {
                    return;
                }
            }
            else if (!WindowsSingleInstance.TryBecomePrimary(forwardToRunningInstance))
            {
                return;
            }

            // Reached only by the process that keeps running; the window's view model picks these
            // up once it exists.
            PendingWorktreeFocus = worktreeFocus;
            PendingInboxFocus = inboxFocus;
        }

        // Same call as the hooks' data root. From here on the directories are created, before the
        // logger is configured below.
        var dataRoot = PlatformPaths.GetDefaultDataRoot();
        Directory.CreateDirectory(dataRoot);
        Directory.CreateDirectory(DataRootLayout.Logs(dataRoot));

        var appPaths = new AppPaths(dataRoot);
        Directory.CreateDirectory(appPaths.ArtifactsRoot);
        Directory.CreateDirectory(appPaths.RepositoriesRoot);
        // Any ledger error is held in a local because no file logger exists yet; it is written to
        // the log once logging is set up.
        SessionLedger? sessionLedger = null;
        Exception? sessionException = null;
        // Release builds always record session markers. Debug builds record them only when
        // ZENSAVEX_DIAG_SESSIONS=1, so development restarts are not counted as abandoned runs.
        if (!BuildInfo.IsDebugBuild || Environment.GetEnvironmentVariable("ZENSAVEX_DIAG_SESSIONS") == "1")
        {
            (sessionLedger, sessionException) = CrashHooks.StartSessionLedger(dataRoot, appVersion, buildFlavor);
        }
        // Assigned even when null, so the exit path's DeleteOwn and the DI registration both see
        // the same "no ledger" state.
        SessionLedger = sessionLedger;

        // This call sits outside the startup try block, so an exception here is not turned into a
        // StartupFailure; it propagates out of Main.
        UltracodeSettings.EnsureWritten(UltracodeSettings.ResolvePath(appPaths));

        var dbPath = Path.Combine(dataRoot, "state.db");
        var telemetryRoot = Path.Combine(dataRoot, "telemetry");
        // With a daily rolling interval Serilog inserts the date before the extension, giving
        // zensavex-yyyyMMdd.log.
        var logPath = Path.Combine(DataRootLayout.Logs(dataRoot), "zensavex-.log");

        // Created outside the host so the log sink and the IEventLogService registration share one
        // instance, and events logged before the host exists still reach it.
        var eventLogService = new EventLogService();
        // Entity Framework command logs and HttpClient logs are raised to Warning to keep routine
        // traffic out. Each rolling file is capped at 1073741824 bytes (1 GiB); Serilog stops
        // writing to a file at its size cap until the next day's file. Old files are deleted once
        // either retention limit is passed: the text log keeps 14 files no older than 7 days, and
        // the JSONL event log keeps 14 files no older than 9 days.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore.Database.Command", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http.HttpClient", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Console(formatter: new RedactingLogFormatter())
            .WriteTo.File(new RedactingLogFormatter(),
                logPath,
                fileSizeLimitBytes: 1073741824L,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                retainedFileTimeLimit: TimeSpan.FromDays(7))
            .WriteTo.File(new DiagnosticEventFormatter(),
                Path.Combine(DataRootLayout.Events(dataRoot), "app-.jsonl"),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                fileSizeLimitBytes: 1073741824L,
                rollingInterval: RollingInterval.Day,
                retainedFileTimeLimit: TimeSpan.FromDays(9),
                retainedFileCountLimit: 14)
            .WriteTo.Sink(new EventLogSink(eventLogService))
            .CreateLogger();

        // Logged first, so every log file names the build and platform that wrote it.
        Log.Information("Zensavex {Version} {Rid} on {OS} {OSVersion}, .NET {Runtime}",
            BuildInfo.Version, BuildInfo.RuntimeIdentifier, BuildInfo.OperatingSystemFamily, BuildInfo.OperatingSystemVersion, Environment.Version.ToString());

        IHost? host = null;
        // Tracked apart from host because a host can be built but fail to start; the finally block
        // then disposes it without stopping it.
        var hostStarted = false;
        try
        {
            Log.Information("Zensavex starting. Data directory: {DataDir}", dataRoot);

            // Written before any agent launches, so a running session always already has an addressable copy.
            foreach (var (pluginName, root, result) in BundledAgentPlugins.EnsureAllWritten())
            {
                if (result.Error is not null)
                {
                    Log.Warning("Bundled {Plugin} plugin marketplace at {Root} not fully written: {Error}",
                        pluginName, root, result.Error);
                }
                else if (result.Changed)
                {
                    Log.Information("Wrote the bundled {Plugin} plugin marketplace to {Root}", pluginName, root);
                }
            }

            // The ledger error captured before logging existed is reported here.
            if (sessionException is not null)
            {
                Log.Warning(sessionException, "Session markers are not fully working this run");
            }

            // Matches only when a ledger exists and its startup snapshot reports abandoned runs.
            if (sessionLedger?.StartupSnapshot is { HasAbandoned: true } prior)
            {
                Log.Information("Earlier runs that did not exit cleanly: {Abandoned} ({Crashes} crash records since)",
                    prior.Abandoned.Count, prior.Crashes.Count);
            }

            host = BuildHost(args, dbPath, telemetryRoot, appPaths, eventLogService, sessionLedger);

            // hostStarted turns true only if both database initialization and host start succeed.
            StartHost(host, dbPath);
            hostStarted = true;

            // Fire-and-forget: the UI starts without waiting, so the launcher keeps its default
            // Enabled value until this completes. Its own catch keeps a failure from going
            // unobserved.
            _ = Task.Run(() => PrimeClaudeTelemetrySettingAsync(host.Services));
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Fatal startup error");
            // The UI still starts below; App is expected to show a fallback window for this
            // failure instead of the shell.
            StartupFailure = Zensavex.App.StartupFailure.From(ex, dataRoot, dbPath);
            Environment.ExitCode = 1;
        }

        try
        {
            // Blocks until the desktop lifetime ends.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

            // A completed run removes its own record, whether or not the close was clean.
            sessionLedger?.DeleteOwn();
            if (StartupFailure is not null)
            {
                // Set again after the run loop, so a startup failure still ends with exit code 1
                // whatever the loop left in Environment.ExitCode.
                Environment.ExitCode = 1;
            }
        }
        catch (Exception ex)
        {
            // The fallback window itself failed, so a native dialog shows the same failure text as
            // a last resort. The exception is not rethrown, and the exit code is already 1.
            if (StartupFailure is not null)
            {
                Log.Fatal(ex, "Startup error window could not be shown");
                NativeErrorDialog.TryShow(
                    StartupFailure.Title,
                    NativeErrorDialog.WithReportHint(StartupFailure.ToPlainText(), CliInstaller.BundledCliPath, OperatingSystem.IsWindows()));
            }
            else
            {
                Log.Fatal(ex, "UI run loop crashed");
                // The exception is recorded with CrashHooks as already logged before it is
                // rethrown; the finally block still runs.
                CrashHooks.MarkLogged(ex);
                throw;
            }
        }
        finally
        {
            try
            {
                if (hostStarted)
                {
                    // Stop is bounded at five seconds and waited on synchronously, because Main is
                    // not async.
                    host!.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                }
            }
            catch (Exception hostEx)
            {
                // Caught so that Dispose and the log flush below still run after a failed stop.
                Log.Warning(hostEx, "Host shutdown did not complete cleanly");
            }
            // Disposes a host that was built but never started as well.
            host?.Dispose();
            // Flushed last, so shutdown warnings are also written to the files.
            Log.CloseAndFlush();
        }
    }

    /// <summary>The host <see cref="Main"/> runs: the Application's services and the app's own, on
    /// the given data folder.</summary>
    internal static IHost BuildHost(string[] args, string dbPath, string telemetryRoot, AppPaths appPaths,
        EventLogService eventLogService, SessionLedger? sessionLedger)
    {
            // The content root is the executable's folder, not the working directory, so
            // file-based configuration is looked up beside the app. UseSerilog routes the host's
            // ILogger through the static Log.Logger configured in Main.
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                // File-change reload machinery would silently re-run config binding for any key
                // added later. Watching off is the conservative, behavior-preserving choice.
                .ConfigureAppConfiguration((_, cfg) => DisableConfigFileWatching(cfg))
                .UseSerilog()
                .ConfigureServices((_, services) =>
                {
                    // The API key comes from the process environment and may be null.
                    services.AddZensavexApplication(
                        databasePath: dbPath,
                        anthropicApiKey: Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));
                    // The instances created in Main are registered directly, so the host shares
                    // them rather than building copies.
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

                    services.AddSingleton<Zensavex.App.Services.Telemetry.ClaudeTelemetryStore>();
                    // The interface forwards to the concrete singleton, so both types resolve to
                    // one store.
                    services.AddSingleton<Zensavex.Application.Services.IClaudeTelemetryStore>(sp => sp.GetRequiredService<Zensavex.App.Services.Telemetry.ClaudeTelemetryStore>());
                    services.AddSingleton(sp => new Zensavex.App.Services.Telemetry.OtlpLogReceiver(
                        sp.GetRequiredService<Zensavex.Application.Services.IClaudeTelemetryStore>(),
                        Path.Combine(telemetryRoot, "port"),
                        sp.GetRequiredService<ILogger<Zensavex.App.Services.Telemetry.OtlpLogReceiver>>()));
                    // Resolved from the singleton, so the receiver that StartHost binds is the
                    // same object the host later starts.
                    services.AddHostedService(sp => sp.GetRequiredService<Zensavex.App.Services.Telemetry.OtlpLogReceiver>());
                    services.AddSingleton(sp => new Zensavex.App.Services.Telemetry.LoginShellEnvironment(
                        sp.GetRequiredService<ILogger<Zensavex.App.Services.Telemetry.LoginShellEnvironment>>()));
                    // The endpoint is passed as a function and read when called, so the launcher
                    // sees the receiver's endpoint as it is at that moment, not at construction.
                    services.AddSingleton(sp => new Zensavex.App.Services.Telemetry.ClaudeTelemetryLauncher(
                        Path.Combine(telemetryRoot, "launches"),
                        sp.GetRequiredService<Zensavex.Application.Services.IClaudeTelemetryStore>(),
                        () => sp.GetRequiredService<Zensavex.App.Services.Telemetry.OtlpLogReceiver>().LogsEndpoint,
                        sp.GetRequiredService<ILogger<Zensavex.App.Services.Telemetry.ClaudeTelemetryLauncher>>(),
                        sp.GetRequiredService<Zensavex.App.Services.Telemetry.LoginShellEnvironment>()));

                    services.AddSingleton<Zensavex.App.Services.LaunchPromptComposer>();
                    services.AddSingleton<Zensavex.App.Services.AgentConfig.AgentFolderTrust>();
                    services.AddSingleton<Zensavex.Application.Services.IAgentSessionStatsService, AgentSessionStatsService>();
                    // Four registrations share one interface. GetServices returns all of them in
                    // this order, while GetRequiredService returns only the last one registered.
                    services.AddSingleton<Zensavex.Application.Services.IAgentSessionLocator, ClaudeCodeSessionLocator>();
                    services.AddSingleton<Zensavex.Application.Services.IAgentSessionLocator, CodexSessionLocator>();
                    services.AddSingleton<Zensavex.Application.Services.IAgentSessionLocator, OpenCodeSessionLocator>();
                    services.AddSingleton<Zensavex.Application.Services.IAgentSessionLocator, AntigravitySessionLocator>();
                    services.AddSingleton<Zensavex.Application.Services.IAgentSessionStateReader, ClaudeSessionStateReader>();
                    services.AddSingleton<Zensavex.Application.Services.IAgentSessionStateReader, CodexSessionStateReader>();
                    services.AddSingleton<Zensavex.Application.Services.IAgentSessionStateReader, OpenCodeSessionStateReader>();
                    services.AddSingleton<Zensavex.Application.Services.IHarnessSessionUsageReader, CodexRolloutUsageReader>();
                    services.AddSingleton<Zensavex.Application.Services.IHarnessSessionUsageReader, OpenCodeUsageReader>();
                    services.AddSingleton<Zensavex.Application.Services.IAgentTranscriptProbe, AgentTranscriptProbe>();
                    services.AddSingleton<Zensavex.Application.Services.ISkillDiscoveryService, Zensavex.App.Services.Skills.SkillDiscoveryService>();
                    services.AddSingleton<Zensavex.Application.Services.ISkillFolderReader, Zensavex.App.Services.Skills.SkillFolderReader>();
                    services.AddSingleton<IRecycleBin, RecycleBin>();
                    services.AddSingleton<Zensavex.Application.Services.IMcpConfigReader, Zensavex.App.Services.Mcp.McpConfigReader>();
                    services.AddSingleton<Zensavex.Application.Services.SkillCatalog.IAgentCatalogCli, Zensavex.App.Services.SkillCatalog.AgentCatalogCli>();
                    // These are constructed at registration time with the data root rather than by
                    // the container.
                    services.AddSingleton(new Zensavex.Application.Services.SkillCatalog.SkillCatalogCache(appPaths.DataRoot));
                    services.AddSingleton(new Zensavex.Application.Services.SkillCatalog.SkillCatalogProvenanceStore(appPaths.DataRoot));
                    services.AddScoped<Zensavex.Application.Services.SkillCatalog.ISkillCatalogService, Zensavex.Application.Services.SkillCatalog.SkillCatalogService>();
                    services.AddSingleton<Zensavex.Application.Services.SkillCatalog.IStandaloneSkillInstaller>(sp =>
                        new Zensavex.Application.Services.SkillCatalog.StandaloneSkillInstaller(
                            sp.GetRequiredService<Zensavex.Domain.Interfaces.IGitHubCatalogClient>(),
                            sp.GetRequiredService<IRecycleBin>(),
                            sp.GetRequiredService<Zensavex.Application.Services.SkillCatalog.SkillCatalogProvenanceStore>(),
                            dataRootLayoutRoot: appPaths.DataRoot));
                    services.AddScoped<ISkillRemovalService, SkillRemovalService>();
                    services.AddScoped<Zensavex.Application.Services.Automation.IWorkflowRemovalService, Zensavex.Application.Services.Automation.WorkflowRemovalService>();
                    Zensavex.App.Services.Automation.AutomationComposition.AddZensavexAutomationHost(services);
                    Zensavex.App.Services.Onboarding.AgentStatusOperations.Register(services);
                    Zensavex.App.Services.Onboarding.ProjectHistorySources.Register(services);
                    services.AddSingleton<Zensavex.App.Services.CodeHostCliSignIn>();
                    services.AddSingleton(sp => new Zensavex.App.Services.Accounts.LinkedCredentialSources(sp.GetRequiredService<Zensavex.App.Services.Telemetry.LoginShellEnvironment>()));
                    services.AddSingleton<Zensavex.Application.Services.Accounts.ILinkedCredentialResolver>(sp =>
                        new Zensavex.Application.Services.Accounts.LinkedCredentialCache(
                            sp.GetRequiredService<Zensavex.App.Services.Accounts.LinkedCredentialSources>().ReadAsync));
                    services.AddScoped<Zensavex.Application.Bootstrap.IAccountDiscoveryService, Zensavex.App.Services.Accounts.AccountDiscoveryService>();
                    services.AddSingleton<Zensavex.Application.Services.Accounts.ISignInScanner>(sp => new Zensavex.App.Services.Accounts.LocalSignInScanner(
                        sp.GetRequiredService<Zensavex.App.Services.Telemetry.LoginShellEnvironment>(),
                        sp.GetRequiredService<ILogger<Zensavex.App.Services.Accounts.LocalSignInScanner>>()));
                    services.AddSingleton<IClaudeProfileProvisioner, ClaudeProfileProvisioner>();
                    services.AddSingleton<IClaudeProfileValidator, ClaudeProfileValidator>();
                    services.AddSingleton<IChromeBrowser, ChromeBrowser>();
                    services.AddSingleton<IClaudeChromeSetup, ClaudeChromeSetup>();
                    services.AddSingleton<CodexCliSurfaceReader>();
                    services.AddSingleton<OpenCodeCatalogReader>();
                    services.AddSingleton(new AntigravityCatalogReader(appPaths.DataRoot));
                    services.AddSingleton<AgentConfigDefaultsReader>();
                    services.AddSingleton(sp => new AgentCliPresence(sp.GetRequiredService<Zensavex.App.Services.Telemetry.LoginShellEnvironment>()));
                    services.AddSingleton<AgentCliVersionProbe>();
                    services.AddSingleton<AgentSignInProbe>();
                    services.AddSingleton<CodexStatusConfirmation>();
                    // Registered only when a ledger exists, so a consumer that requires
                    // SessionLedger cannot be resolved in debug runs without
                    // ZENSAVEX_DIAG_SESSIONS=1.
                    if (sessionLedger is not null)
                    {
                        services.AddSingleton(sessionLedger);
                    }
                    services.AddSingleton(BuildInfo.AppFacts);
                    services.AddSingleton<Zensavex.Application.Services.IAgentUsageStore, AgentUsageStore>();
                    services.AddSingleton<IConfirmDialogService, ConfirmDialogService>();
                    services.AddSingleton<IDialogService, DialogService>();
                    services.AddSingleton<IUpdateService, VelopackUpdateService>();
                    services.AddSingleton<DiffSyntaxHighlighter>();
                    Zensavex.App.Services.Automation.TelegramComposition.AddZensavexTelegramHost(services);
                    Zensavex.Application.Services.ZensavexServer.ZensavexServerComposition.AddZensavexServerAccount(
                        services,
                        BuildInfo.Version,
                        BuildInfo.IsDebugBuild,
                        new Zensavex.Application.Services.ZensavexServer.ZensavexAccountOptions(
                            BuildInfo.ExperimentalFeaturesEnabled,
                            BuildInfo.IsDebugBuild ? "account.debug.json" : "account.json"));
                    Zensavex.Application.Services.Automation.Triggers.TriggerComposition.AddZensavexTriggerReceiver(services);

                    // Transient: every resolution creates a fresh view model, which lets the
                    // window rebuild its view model tree from Services.
                    services.AddTransient<Zensavex.App.ViewModels.MainWindowViewModel>();
                    services.AddTransient<Zensavex.App.ViewModels.EventCenterViewModel>();
                    // Hosted services such as this IPC server start only when StartHost calls
                    // StartAsync.
                    services.AddHostedService<Zensavex.App.Services.Ipc.NamedPipeIpcServer>();
                })
                .Build();
    }

    /// <summary>The start <see cref="Main"/> gives the host: singletons that must be alive before the
    /// UI, the database initialized, then the hosted services started.</summary>
    internal static void StartHost(IHost host, string dbPath)
    {
            // Must come first, because InitializeDatabaseWithWatchdog reads the static Services
            // rather than taking the host.
            Services = host.Services;

            // Construct singleton services immediately so their file watchers and event handlers
            // are alive before the UI is shown.
            host.Services.GetRequiredService<Zensavex.Application.Services.IAgentUsageStore>();
            host.Services.GetRequiredService<Zensavex.App.Services.CodexStatusConfirmation>();
            host.Services.GetRequiredService<Zensavex.App.Services.Telemetry.OtlpLogReceiver>().Bind();

            // Initialization runs before StartAsync, so hosted services never start against an
            // uninitialized database. A timeout or failure throws into Main's catch, and the host
            // is never started.
            InitializeDatabaseWithWatchdog(dbPath);
            Log.Information("Database initialized at {DbPath}", dbPath);
            host.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs after the default builder has added its sources. Only file-backed sources change; every
    /// other source is left untouched.
    /// </summary>
    internal static void DisableConfigFileWatching(IConfigurationBuilder cfg)
    {
        // Only FileConfigurationSource carries ReloadOnChange; set on the concrete type.
        foreach (var source in cfg.Sources.OfType<FileConfigurationSource>())
        {
            source.ReloadOnChange = false;
        }
    }

    private static void InitializeDatabaseWithWatchdog(string dbPath)
    {
        using var cts = new CancellationTokenSource(DatabaseInitBudget);
        // Run on the thread pool so the wait below can time out even if initialization blocks
        // synchronously.
        var dbInit = Task.Run(() => Zensavex.Application.DependencyInjection.InitializeZensavexAsync(Services, cts.Token));
        bool completed;
        try
        {
            // Returns false at the hard wall. If the task faulted or was cancelled by the budget
            // token, it throws AggregateException instead.
            completed = dbInit.Wait(DatabaseInitHardWall);
        }
        catch (AggregateException ae)
        {
            // Rethrows the first inner exception with its original stack trace, so StartupFailure
            // is built from the real error rather than an AggregateException wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ae.Flatten().InnerExceptions[0]).Throw();
            throw;
        }

        if (!completed)
        {
            // Reading t.Exception marks any later fault of the abandoned task as observed, so it
            // does not surface as an unobserved task exception.
            _ = dbInit.ContinueWith(t => t.Exception, TaskScheduler.Default);
            // With the 20-second wall the message reads "did not finish within 20 seconds."
            throw new TimeoutException($"Database initialization at '{dbPath}' did not finish within {DatabaseInitHardWall.TotalSeconds:0} seconds.");
        }
    }

    /// <summary>
    /// The settings service is taken from a new scope, while the launcher singleton comes from the
    /// root provider. An unset value counts as true.
    /// </summary>
    private static async Task PrimeClaudeTelemetrySettingAsync(IServiceProvider services)
    {
        try
        {
            using var scope = services.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var launcher = services.GetRequiredService<Zensavex.App.Services.Telemetry.ClaudeTelemetryLauncher>();
            var enabled = await settings.GetBoolAsync("claudeCode.telemetryEnabled", true).ConfigureAwait(false);
            launcher.Enabled = enabled;
        }
        catch (Exception ex)
        {
            // On any failure the launcher keeps whatever Enabled value it was built with.
            Log.Debug(ex, "Could not read the Claude telemetry setting; keeping the default");
        }
    }

    /// <summary>
    /// Both run paths in Main build the Avalonia app through this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
