using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Integrations;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Hosts the run interpreter.
/// </summary>
/// <remarks>
/// <para>
/// Three activities, each on a loop of its own:
/// </para>
/// <list type="number">
/// <item><description>
/// <b>The reconciler</b> ticks on its own interval: it advances the runs on their own deadlines,
/// which <b>no event carries</b>, and it notices a stage whose agent has stopped.
/// </description></item>
/// <item><description>
/// <b>The maintenance pass</b> runs every two minutes: it reposts a question whose topic message
/// was lost, looks for a habit that agreed answers made worth keeping, and closes the topic of a
/// run that finished while the application was not listening.
/// </description></item>
/// <item><description>
/// <b>The pollers</b> read the trackers and the pull requests, and offer an event only if
/// nothing has offered it yet.
/// </description></item>
/// </list>
/// <para>
/// <b>The decision loop never waits on any of these.</b> Every one of them ends in a post to a
/// run's mailbox, and what the run does with it happens <b>on that run's own loop</b>. A run
/// likewise never waits on the host being <b>up</b>: a stage started while the application is
/// starting, while the engine is not up yet, waits a few seconds rather than failing — because a
/// run that was told to start has been told, and nothing tells it again.
/// </para>
/// <para>
/// The host is a background service, so <b>nothing runs until the automation is turned on</b>:
/// the switch is re-read every <see cref="FlagRecheck"/>, and <see cref="Wake"/> asks for it now.
/// The tests start it directly and drive the reconciler one tick at a time.
/// </para>
/// </remarks>
public sealed class RunEngineHost : BackgroundService, IAutomationIngress, IRunInbox, IRunAgentGateway, IWorkflowRunQuery, IWorkflowRunNotifier, IExternalRunIngress
{
    /// <summary>How often the automation switch is re-read while the engine is not up.</summary>
    public static readonly TimeSpan FlagRecheck = TimeSpan.FromSeconds(15);
    /// <summary>How long the host is waited for, once a run has been started.</summary>
    public static readonly TimeSpan StartWait = TimeSpan.FromSeconds(30);
    /// <summary>How often the topics and the habits are looked at.</summary>
    public static readonly TimeSpan MaintenanceInterval = TimeSpan.FromMinutes(2);

    /// <summary>How long after it finished a run's topic is closed one more time.</summary>
    public static readonly TimeSpan SummaryRetryWindow = TimeSpan.FromDays(1);
    /// <summary>How often one of them is tried again within that window.</summary>
    public static readonly TimeSpan SummaryRetryEvery = TimeSpan.FromMinutes(30);
    /// <summary>How many such runs one maintenance pass looks at.</summary>
    internal const int SummaryRetries = 4;
    /// <summary>How far back the completed runs are looked at when a close was missed.</summary>
    internal const int SummaryRetryRuns = 10;
    /// <summary>How many recently finished runs are listed as well.</summary>
    internal const int RecentFinishedRuns = 20;
    /// <summary>How many remembered verbs are kept.</summary>
    internal const int RememberedVerbs = 2000;

    /// <summary>How many finished runs are looked at when a habit is sought.</summary>
    internal const int HabitHistoryRuns = 20;

    /// <summary>The refusal while the automation is off.</summary>
    public const string OffRefusal = "Automation is turned off.";

    private readonly RunEngineHostServices _services;
    private readonly ILogger _logger;
    /// <summary>
    /// Continuations run asynchronously, so callers awaiting the engine never resume inline on the
    /// start path that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<Engine> _started =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly ConcurrentDictionary<Task, byte> _background = new();
    private readonly ConcurrentDictionary<string, WorkflowGraph> _graphs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (int Tries, DateTimeOffset At)> _summaryRetries = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, RunVerbResult> _applied = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<string> _appliedOrder = new();
    private readonly SemaphoreSlim _habitsGate = new(1, 1);
    private readonly ConcurrentDictionary<string, int> _decisionsSeen = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _habitAnswersSeen = new(StringComparer.Ordinal);
    private volatile Engine? _engine;

    /// <summary>The host.</summary>
    public RunEngineHost(RunEngineHostServices services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        // Without a logger factory, the host and its actor logs go nowhere but still work.
        _logger = services.Loggers?.CreateLogger<RunEngineHost>() ?? (ILogger)Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <inheritdoc />
    public event EventHandler<string>? RunChanged;

    /// <summary>Whether the host is up.</summary>
    public bool IsStarted => _engine is not null;

    /// <summary>
    /// The host as it is, or <see langword="null"/> while it is not up yet.
    /// </summary>
    internal Engine? Current => _engine;

    private DateTimeOffset Now => _services.Time.GetUtcNow();

    /// <summary>
    /// Asks for the automation switch to be read now, rather than at the next recheck. Does
    /// nothing when a read is already asked for.
    /// </summary>
    public void Wake()
    {
        try
        {
            // The count check keeps at most one pending wake. The catch covers the race in which
            // two callers both see zero.
            if (_wake.CurrentCount == 0)
            {
                _wake.Release();
            }
        }
        catch (SemaphoreFullException)
        {
            // nothing more to say
        }
        catch (ObjectDisposedException)
        {
            // stopped
        }
    }

    /// <summary>The engine, once it is up.</summary>
    internal Task<Engine> WhenStartedAsync() => _started.Task;

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Until the automation is on there is nothing to run — and nothing worth reading a source
            // of triggers over either. Waiting costs almost nothing: the switch is re-read every few
            // seconds, or as soon as the host is woken.
            Engine? engine = null;

            while (engine is null)
            {
                stoppingToken.ThrowIfCancellationRequested();
                if (await IsOnAsync(stoppingToken).ConfigureAwait(false))
                {
                    try
                    {
                        engine = await StartEngineAsync(stoppingToken).ConfigureAwait(false);
                        break;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                    {
                        _logger.LogError(ex, "The run engine could not start; it tries again shortly");
                    }
                }

                // This waits up to FlagRecheck, or less if Wake was called.
                await WaitForWakeAsync(FlagRecheck, stoppingToken).ConfigureAwait(false);
            }

            // Without background loops the tests drive ticks and maintenance themselves through
            // TickAsync and MaintainAsync.
            if (_services.RunsInBackground)
            {
                Task[] loops = [TickLoopAsync(stoppingToken), MaintainLoopAsync(stoppingToken)];
                await Task.WhenAll(loops).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // stopping
        }
    }

    /// <inheritdoc />
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        // This may observe null while the start is still running. Pollers started after this read
        // are not stopped here.
        Engine? engine = _engine; // racy read, on purpose
        if (engine is null)
        {
            return;
        }

        // Pollers are started only when RunsInBackground is set, so only then are they stopped.
        foreach (PeriodicSchedulerService? s in new PeriodicSchedulerService?[] { engine.Jira, engine.PullRequests })
        {
            if (s is not null && _services.RunsInBackground)
            {
                try
                {
                    await s.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "A run-engine poller did not stop cleanly");
                }
            }
        }

        // The actors are disposed before background work is awaited, so that no new save queues
        // more background tasks while the host waits.
        await engine.Runs.DisposeAsync().ConfigureAwait(false);

        await WhenBackgroundIdleAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        base.Dispose();
        _wake.Dispose();
        _habitsGate.Dispose();
    }

    // ---------------------------------------------------------- starting

    private async Task<Engine> StartEngineAsync(CancellationToken ct)
    {
        string language = await ReadLanguageAsync(ct).ConfigureAwait(false);

        RunEngine interpreter = new(language);
        ILoggerFactory? loggers = _services.Loggers;

        RunActorPorts ports = new()
        {
            Store = _services.Store,
            Time = _services.Time,
            Rules = _services.Rules,
            Agents = _services.Agents,
            Workspaces = _services.Workspaces,
            Conversation = _services.Conversation,
            Actions = _services.Actions,
            FindAction = _services.FindAction,
            Probes = _services.Probes,
            Model = _services.Model,
            RuleEditor = _services.RuleEditor,
            Memory = _services.Memory,
            Artifacts = _services.Artifacts,
            Skills = _services.Skills,
            ExternalEffects = _services.ExternalEffects,
            ExternalRuns = _services.ExternalRuns,
            Logger = loggers?.CreateLogger<RunActor>() ?? (ILogger)Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance,
        };

        RunActorRegistry runs = new(_services.Store, _services.Index, interpreter, ports,
            loggers?.CreateLogger<RunActorRegistry>(), ct);
        // The handler is attached before any run is loaded or ticked, so no save goes unreported.
        runs.RunChanged += OnRunSaved;

        AutomationEventRouter router = new(runs, _services.Index, _services.Store, _services.Cursors,
            _services.Triggers, _services.Settings, _services.Rules, _services.Tracker,
            loggers?.CreateLogger<AutomationEventRouter>()) { Pins = _services.Pins };

        RunReconciler reconciler = new(runs, router, _services.Time,
            loggers?.CreateLogger<RunReconciler>());

        JiraAutomationPoller? jira = _services.Tracker is null
            ? null
            : new JiraAutomationPoller(
                runs,
                _services.Store,
                _services.Triggers,
                router,
                _services.Tracker,
                _services.Cursors,
                _services.Settings,
                _services.Time,
                loggers?.CreateLogger<JiraAutomationPoller>());

        IRunPullRequests? forge = _services.PullRequests;
        PullRequestAutomationPoller? pullRequests = forge is null
            ? null
            : new PullRequestAutomationPoller(
                runs,
                router,
                forge,
                _services.Cursors,
                _services.Time,
                loggers?.CreateLogger<PullRequestAutomationPoller>());

        Engine engine = new(interpreter, runs, router, reconciler, jira, pullRequests,
            new ScheduleAutomationPoller(_services.Triggers, router, _services.Cursors, _services.Time));

        // Before the reconciler is ticked, and while nothing else is running: a run that is on
        // record as running had an agent, and that agent is the one that is not coming back.
        IReadOnlyList<InterruptedStep> interrupted = _services.Agents is { } agents
            ? await agents.RecoverAsync(ct).ConfigureAwait(false)
            : Array.Empty<InterruptedStep>();

        await reconciler.StartAsync(interrupted, ct).ConfigureAwait(false);

        // The engine is published only after recovery and the reconciler's start. Callers waiting
        // in EngineAsync never see a half-started engine.
        _engine = engine;
        // TrySetResult is used because the completion is set at most once, yet the start can run
        // again after a failure.
        _started.TrySetResult(engine);
        _logger.LogInformation("The run engine started ({Language})", interpreter.Language);

        // Pollers start after the engine is published, since what they offer goes through the
        // router straight away.
        if (_services.RunsInBackground)
        {
            if (jira is not null)
            {
                await jira.StartAsync(ct).ConfigureAwait(false);
            }

            if (pullRequests is not null)
            {
                await pullRequests.StartAsync(ct).ConfigureAwait(false);
            }
        }

        return engine;
    }

    private async Task<string> ReadLanguageAsync(CancellationToken ct)
    {
        Func<CancellationToken, Task<string>>? read = _services.Language;
        if (read is null)
        {
            // Neither tests nor the CLI have settings; what their runs write is Russian by default.
            return "ru";
        }

        try
        {
            // A null language from settings also means Russian.
            return await read(ct).ConfigureAwait(false) ?? "ru";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "The runs' language could not be read; Russian it is");
            return "ru";
        }
    }

    private async Task<bool> IsOnAsync(CancellationToken ct)
    {
        try
        {
            return await _services.Settings.IsEnabledAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // An unreadable switch is treated as off. The engine then does not start, and an up
            // engine refuses calls and skips ticks until the next read succeeds.
            _logger.LogInformation(ex, "The Automation switch could not be read; the engine stays idle for now");
            return false;
        }
    }

    private async Task WaitForWakeAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await _wake.WaitAsync(delay, ct).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Once the semaphore is disposed, a plain delay keeps the loop from spinning until
            // cancellation ends it.
            await Task.Delay(delay, _services.Time, ct).ConfigureAwait(false);
        }
    }

    private async Task<Engine?> EngineAsync(CancellationToken ct)
    {
        // The switch is read on every call. Turning automation off makes the API refuse at once,
        // even with the engine up.
        if (!await IsOnAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        Engine? engine = _engine;
        if (engine is not null)
        {
            return engine;
        }

        // The automation is on but the engine is not up yet: it is woken, and waited for a while.
        // A stage started while automation is off is off, not late.
        Wake();
        try
        {
            // The wait uses the host's time provider, so tests can advance it. After StartWait the
            // caller gets the off refusal, not an error.
            return await _started.Task.WaitAsync(StartWait, _services.Time, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("The run engine was not up within {Wait}", StartWait);
            return null;
        }
    }

    private async Task TickLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The tick loop waits before its first tick, so no tick runs right after start.
                await Task.Delay(RunReconciler.TickInterval, _services.Time, ct).ConfigureAwait(false);
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) // observability must never stop the system it observes
            {
                _logger.LogWarning(ex, "A run-engine tick failed");
            }
        }
    }

    /// <summary>
    /// One reconciler pass — only while the automation is on. Exposed to the tests, which run the
    /// engine without its loop. Reports whether anything was done.
    /// </summary>
    internal async Task<bool> TickAsync(CancellationToken ct)
    {
        Engine? engine = _engine;
        // The switch is read only when the engine is up, and the reconciler runs only when it is
        // on.
        if (engine is null || !await IsOnAsync(ct).ConfigureAwait(false))
        {
            return false;
        }

        // Schedule triggers fire from the same tick: a slot that came due is published once.
        if (engine.Schedule is { } schedule)
        {
            await schedule.PollAsync(ct).ConfigureAwait(false);
        }

        return await engine.Reconciler.TickAsync(ct).ConfigureAwait(false);
    }

    private async Task MaintainLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The maintenance pass runs once at start, then every MaintenanceInterval. A
                // failed pass waits out the same interval before it is tried again.
                await MaintainAsync(ct).ConfigureAwait(false);
                await Task.Delay(MaintenanceInterval, _services.Time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) // observability must never stop the system it observes
            {
                _logger.LogWarning(ex, "The run engine's maintenance pass failed");
                await Task.Delay(MaintenanceInterval, _services.Time, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// One maintenance pass — only while the automation is on. Exposed to the tests. Reports the
    /// number of reposted questions.
    /// </summary>
    internal async Task<int> MaintainAsync(CancellationToken ct)
    {
        Engine? engine = _engine;
        if (engine is null || !await IsOnAsync(ct).ConfigureAwait(false))
        {
            return 0;
        }

        int reposted = 0;
        foreach (RunActor actor in engine.Runs.Actors)
        {
            reposted += actor.RepostUnposted();

            // An answered habit question is looked at again, in case the look that followed its
            // save was missed.
            if (actor.Run.Questions.Any(q => q.Kind == "habit" && q.Answer is not null))
            {
                OnHabitsChanged(actor.Run);
            }
        }

        await CloseRecentAsync(engine, ct).ConfigureAwait(false);

        return reposted;
    }

    /// <summary>
    /// Closes, again, the topic of a completed run whose close never arrived. The close waits out
    /// a conversation turn that may be running minutes, and the application can die inside that
    /// wait — and there is no other trigger: the actor exists only while its run's agent is
    /// running, and the answer message could exhaust the chat client's own retries the same way.
    /// </summary>
    private async Task CloseRecentAsync(Engine engine, CancellationToken ct)
    {
        IRunConversation? conversation = _services.Conversation;
        if (conversation is null)
        {
            return;
        }

        DateTimeOffset now = Now;
        // Only the SummaryRetryRuns most recently archived runs are considered. A run pushed
        // further back by ten newer ones is never closed again.
        IReadOnlyList<AutomationRun> recent = await _services.Store.LoadArchivedAsync(SummaryRetryRuns, ct)
            .ConfigureAwait(false);
        foreach (AutomationRun run in recent)
        {
            if (run.Status != RunStatus.Completed || now - run.UpdatedAt > SummaryRetryWindow)
            {
                continue;
            }

            (int tries, DateTimeOffset at) = _summaryRetries.GetValueOrDefault(run.Id);
            // A run gets at most SummaryRetries closes, at least SummaryRetryEvery apart, and only
            // within SummaryRetryWindow of its last update. Four tries at 0, 30, 60 and 90 minutes
            // fit easily in one day. The first try (tries == 0) is never delayed.
            if (tries >= SummaryRetries || tries > 0 && now - at < SummaryRetryEvery)
            {
                continue;
            }

            // The try is counted before the graph and the actor are checked. A run without a
            // pinned graph, or with a live actor, therefore uses up its tries too, and is not
            // looked at on every pass forever.
            _summaryRetries[run.Id] = (tries + 1, now);
            WorkflowGraph? graph = await GraphOfAsync(run.Id, ct).ConfigureAwait(false);
            if (graph is null)
            {
                continue;
            }

            // The topic is closed with the pinned graph. A run whose actor still exists is the
            // interpreter's business: it closes its own topic when it is done with it.
            if (engine.Runs.Find(run.Id) is not null)
            {
                continue;
            }

            // The store is re-read rather than the run that was loaded above: a run that has
            // changed since then must never be closed over with what it replaced.
            AutomationRun? fresh = await _services.Store.ReadAsync(run.Id, ct).ConfigureAwait(false);
            // The run must still be completed and unchanged since the archive was loaded; any
            // difference in revision skips it until a later pass.
            if (fresh is null || fresh.Status != RunStatus.Completed || fresh.Revision != run.Revision)
            {
                continue;
            }

            // The key is the close's own, not the run's current one — see RunActor.CloseKeyOf —
            // so the close that was lost, and the one made here, are the same message.
            string key = RunActor.CloseKeyOf(run);
            try
            {
                await conversation.CloseAsync(
                        run, RunActor.SummaryOf(run, graph, engine.Interpreter.Texts), key, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogInformation(ex, "Run {RunId}: its topic was not closed again", run.Id);
            }
        }
    }

    /// <summary>
    /// This is raised by the registry for every save. It must return quickly, so listener calls run
    /// on the pool and habit work is only queued.
    /// </summary>
    private void OnRunSaved(AutomationRun run)
    {
        // The listeners are told off the thread that saved the run, and the run's habits are
        // looked at.
        string runId = run.Id;
        Track(Task.Run(() =>
        {
            try
            {
                RunChanged?.Invoke(this, runId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Run {RunId}: a run-changed listener failed", runId);
            }
        }));

        OnHabitsChanged(run);
    }

    /// <summary>
    /// Every fire-and-forget task is tracked until it ends, so stopping and the tests can wait for
    /// it. The continuation removes the task whatever its outcome, and the dictionary is passed as
    /// state so the lambda captures nothing.
    /// </summary>
    private void Track(Task task)
    {
        _background[task] = 0;
        _ = task.ContinueWith(static (t, s) => ((ConcurrentDictionary<Task, byte>)s!).TryRemove(t, out _), _background,
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Both the interpreters and the work they triggered have gone quiet. Exposed to the tests.
    /// </summary>
    internal async Task WhenIdleAsync()
    {
        // Four passes, because draining the interpreters can queue background work, and that work
        // can post to runs again. One pass would report quiet too early.
        for (int pass = 0; pass < 4; pass++)
        {
            Engine? engine = _engine;
            if (engine is not null)
            {
                await engine.Runs.WhenIdleAsync().ConfigureAwait(false);
            }

            await WhenBackgroundIdleAsync().ConfigureAwait(false);
        }
    }

    private async Task WhenBackgroundIdleAsync()
    {
        // The loop repeats while tasks remain, since new ones may be tracked during the wait.
        // Failures are swallowed because each task logs its own.
        while (!_background.IsEmpty)
        {
            try
            {
                await Task.WhenAll(_background.Keys.ToArray()).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // logged where it happened
            }
        }
    }

    private async Task<WorkflowGraph?> GraphOfAsync(string runId, CancellationToken ct)
    {
        if (_engine?.Runs.Find(runId) is { } actor)
        {
            return actor.Graph;
        }

        // Graphs of runs without an actor are cached for the life of the host. A pinned workflow
        // that does not parse is never cached and is read again each time.
        if (_graphs.TryGetValue(runId, out WorkflowGraph? known))
        {
            return known;
        }

        string? pinned = await _services.Store.ReadPinnedWorkflowAsync(runId, ct).ConfigureAwait(false);
        WorkflowGraph? graph = pinned is null ? null : WorkflowDocuments.Parse(pinned).Document?.Graph;
        if (graph is not null)
        {
            _graphs[runId] = graph;
        }
        return graph;
    }

    // ------------------------------------------------------------ the API

    /// <inheritdoc />
    public async Task<IngressResult> PublishAsync(AutomationEvent automationEvent, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(automationEvent);
        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        return engine is null
            ? new IngressResult(false, false, null)
            : await engine.Router.PublishAsync(automationEvent, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<StartResult> StartAsync(string workflowId, RunValue input, CancellationToken ct)
    {
        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        return engine is null
            ? new StartResult(null, OffRefusal)
            : await engine.Router.StartAsync(workflowId, input, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<StartResult> StartOrFindForIssueAsync(
        string connection, string issueKey, string workflowId, CancellationToken ct)
    {
        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        return engine is null
            ? new StartResult(null, OffRefusal)
            : await engine.Router.StartOrFindForIssueAsync(connection, issueKey, workflowId, ct)
                .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<string?> AnswerAsync(string questionId, RunAnswer answer, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(questionId);
        ArgumentNullException.ThrowIfNull(answer);

        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        if (engine is null)
        {
            return OffRefusal;
        }

        List<RunActor> runs = engine.Runs.Actors
            .Where(actor => actor.Run.Questions.Any(q => q.IsPending && string.Equals(q.Id, questionId, StringComparison.Ordinal)))
            .ToList();
        // The same question id pending in several runs is ambiguous and is never answered on a
        // guess.
        switch (runs.Count)
        {
            case 0:
                return "No pending question " + questionId + ".";
            case 1:
                return await AnswerAsync(runs[0].RunId, questionId, answer, ct).ConfigureAwait(false);
            default:
                return "Several runs wait on a question " + questionId + "; answer it from its run's page or topic.";
        }
    }

    /// <inheritdoc />
    public async Task<string?> AnswerAsync(string runId, string questionId, RunAnswer answer, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(runId);
        ArgumentNullException.ThrowIfNull(questionId);
        ArgumentNullException.ThrowIfNull(answer);

        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        if (engine is null)
        {
            return OffRefusal;
        }

        if (engine.Runs.Find(runId) is not { } actor)
        {
            return await NotLiveAsync(runId, ct).ConfigureAwait(false);
        }

        if (actor.Run.IsFinished)
        {
            return "The run has already finished.";
        }

        if (actor.Run.Questions.FirstOrDefault(q => string.Equals(q.Id, questionId, StringComparison.Ordinal)) is not { } question)
        {
            return "No such question " + questionId + " in this run.";
        }

        // Checked first, and only then posted: the refusal is immediate, and the
        // workflow is never told that something was answered when nothing was.
        if (RunQuestionFactory.Refusal(question, answer) is { } rejection)
        {
            return rejection;
        }

        // Sent rather than posted: the answer may end the run, and whoever asks is
        // told, deterministically, what the state is — not a guess that a reconciler
        // tick will happen to be looking.
        RunStepResult? after = await actor.SendAsync(new RunInput.Answer(Now, questionId, answer)).ConfigureAwait(false);
        if (after is null)
        {
            return "The run has already finished.";
        }

        RunQuestion? left = after.Run.Questions.FirstOrDefault(q =>
            string.Equals(q.Id, questionId, StringComparison.Ordinal));
        // An answer the run refused leaves the question pending. A question that disappeared is
        // reported as no longer waiting.
        if (left is null || left.IsPending)
        {
            // Still pending: the run did not accept the answer.
            return left is not null && !left.Options.IsEmpty
                ? "Pick one of: " + string.Join(", ", left.Options) + " (a reply may start with one)."
                : "This question no longer waits for an answer.";
        }

        // A different stored answer means someone else answered first.
        return left.Answer == answer ? null : "This question was already answered.";
    }

    /// <inheritdoc />
    public async Task<string?> InstructAsync(string runId, string text, string source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(runId);
        if (string.IsNullOrWhiteSpace(text))
        {
            return "The answer is empty.";
        }

        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        if (engine is null)
        {
            return OffRefusal;
        }

        if (engine.Runs.Find(runId) is not { } actor)
        {
            return await NotLiveAsync(runId, ct).ConfigureAwait(false);
        }

        if (actor.Run.IsFinished)
        {
            return "The run has already finished.";
        }

        // Only the exact, case-sensitive source "telegram" is treated as a chat reply; anything
        // else counts as a manual instruction.
        bool telegram = string.Equals(source, "telegram", StringComparison.Ordinal);
        string trimmed = text.Trim();
        (string type, string cause) = telegram
            ? ("telegram.reply", "telegram")
            : ("zensavex.instruction", "manual");

        AutomationEvent automationEvent = new(
            type,
            Connection: "",
            DedupeKey: "instruct:" + Guid.NewGuid().ToString("N"),
            CorrelationKey: "",
            OccurredAt: Now,
            Payload: RunValue.Map(
                ("text", RunValue.Of(trimmed)),
                ("body", RunValue.Of(trimmed)),
                ("source", RunValue.Of(source))),
            Source: cause);

        return actor.Post(new RunInput.Instruction(Now, trimmed, automationEvent))
            ? null
            : "The run has already finished.";
    }

    /// <inheritdoc />
    public async Task<ReceiptStartResult> StartForReceiptAsync(ExternalRunStart start, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(start);
        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        // Automation that is off defers the receipt: the delivery is kept and offered again.
        return engine is null
            ? new ReceiptStartResult(ReceiptStartOutcome.Deferred, start.RunId, "automation_off")
            : await engine.Router.StartForReceiptAsync(start, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<StartResult> StartTestRunAsync(string workflowId, RunValue data, CancellationToken ct)
    {
        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        return engine is null
            ? new StartResult(null, OffRefusal)
            : await engine.Router.StartTestRunAsync(workflowId, data, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<string> StopExternalRunAsync(string runId, string reason, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(runId);
        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        if (engine is null)
        {
            return OffRefusal;
        }

        if (engine.Runs.Find(runId) is not { } actor || actor.Run.IsFinished)
        {
            return "The run has already finished.";
        }

        RunStepResult? after = await actor.SendAsync(new RunInput.Cancel(Now, reason)).ConfigureAwait(false);
        return after?.Run.Status == RunStatus.Cancelled ? null! : "The run has already finished.";
    }

    /// <inheritdoc />
    public async Task<string?> CancelAsync(string runId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(runId);

        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        if (engine is null)
        {
            return OffRefusal;
        }

        if (engine.Runs.Find(runId) is not { } actor)
        {
            return await NotLiveAsync(runId, ct).ConfigureAwait(false);
        }

        if (actor.Run.IsFinished)
        {
            return "The run has already finished.";
        }

        // Sent rather than posted: whoever asks is told, when the method returns, what the run is.
        RunStepResult? after = await actor.SendAsync(new RunInput.Cancel(Now, "Cancelled by the user."))
            .ConfigureAwait(false);
        // Any outcome other than Cancelled, including a null result, is reported as already
        // finished.
        return after?.Run.Status == RunStatus.Cancelled ? null : "The run has already finished.";
    }

    /// <inheritdoc />
    public async Task<string?> SetHandedOffAsync(StepKey key, bool handedOff, CancellationToken ct)
    {
        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        if (engine is null)
        {
            return OffRefusal;
        }

        if (engine.Runs.Find(key.RunId) is not { } actor)
        {
            return await NotLiveAsync(key.RunId, ct).ConfigureAwait(false);
        }

        if (actor.Run.FindExecution(key.ExecId) is null)
        {
            return "No step " + key.ExecId + " in this run.";
        }

        // Refused with the step's own reason: a step that is not running or that never had a
        // session cannot be handed off, and saying so is what the screen's menu item is for.
        RunStepResult? after = await actor.SendAsync(new RunInput.HandOff(Now, key.ExecId, handedOff))
            .ConfigureAwait(false);
        ExecutionStatus? status = after?.Run.FindExecution(key.ExecId)?.Status;
        // The result depends on the status after the hand-off was processed. Continuing requires
        // the status HandedOff; taking back requires any other status.
        return handedOff
            ? status == ExecutionStatus.HandedOff ? null : "Only an agent that is not working and has a session can be continued in a terminal."
            : status != ExecutionStatus.HandedOff ? null : "The step is not continued in a terminal.";
    }

    private async Task<string?> NotLiveAsync(string runId, CancellationToken ct)
    {
        AutomationRun? finished = await _services.Store.ReadAsync(runId, ct).ConfigureAwait(false);
        // A run with no live actor is reported as finished only if the store says so; otherwise it
        // does not exist.
        return finished is not null && finished.IsFinished
            ? "The run has already finished."
            : "No such run " + runId + ".";
    }

    /// <inheritdoc />
    public async Task<RunVerbResult> ApplyAsync(RunVerb verb, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verb);

        RunVerbResult result;
        if (await EngineAsync(ct).ConfigureAwait(false) is not { } engine)
        {
            result = new RunVerbResult(false, null, OffRefusal);
        }
        else
        {
            result = await ApplyCoreAsync(engine, verb).ConfigureAwait(false);
        }

        try
        {
            // The observer also sees refusals, including the off refusal, and its failure never
            // changes the result.
            _services.VerbObserver?.Observed(verb, result);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The verb observer failed on {Op}", verb.Op);
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<RunStatusView?> StatusAsync(RunVerbOrigin origin, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(origin);
        Engine? engine = await EngineAsync(ct).ConfigureAwait(false);
        if (engine is null)
        {
            return null;
        }

        var target = Resolve(engine, origin);
        // StatusAsync returns null for every refusal, including a wrong token.
        if (target.Refusal is not null)
        {
            return null;
        }

        (RunActor actor, NodeExecution execution) = (target.Actor!, target.Execution!);
        WorkflowNode? node = actor.Graph.FindNode(execution.NodeId);

        // The log the agent wrote down, oldest first — which is where it stands now.
        List<string> steps = execution.Steps.Select(s =>
                $"{s.Id} [{s.Status}] {s.Title}" + (string.IsNullOrWhiteSpace(s.Result) ? "" : " — " + s.Result))
            .ToList();

        // Its own question, if it has one waiting — the one thing a waiting agent needs to repeat.
        RunQuestion? question = actor.Run.Questions
            .FirstOrDefault(q => q.IsPending && string.Equals(q.ExecId, execution.Id, StringComparison.Ordinal));

        return new RunStatusView(
            actor.RunId,
            execution.Id,
            node is null ? execution.NodeId : RunStepContext.StageName(node),
            JsonNamingPolicy.CamelCase.ConvertName(execution.Status.ToString()),
            steps,
            question?.Text);
    }

    private async Task<RunVerbResult> ApplyCoreAsync(Engine engine, RunVerb verb)
    {
        VerbTarget target = Resolve(engine, verb.Origin);
        if (target.Refusal is not null)
        {
            return new RunVerbResult(false, null, target.Refusal, null, Forbidden: target.Forbidden);
        }

        (RunActor actor, NodeExecution execution) = (target.Actor!, target.Execution!);

        // The run and step are rewritten to the ones the origin resolved to, so a verb can never
        // act on a step other than the one its token or session identifies.
        verb = verb with { RunId = actor.RunId, Exec = execution.Id };

        if (!RunStepContext.IsLive(execution))
        {
            return new RunVerbResult(false, null, "The step " + execution.Id + " is over.");
        }

        // The agent re-sends a request it got no answer to; the run answers on its behalf,
        // because the first attempt already did the work. A request without a client id is never
        // deduplicated. And a verb that the log already holds — the run was restarted between
        // the delivery and the answer — is not delivered a second time: a repeated `ask` would
        // open a second question.
        string? key = !string.IsNullOrEmpty(verb.ClientId) ? actor.RunId + "/" + verb.ClientId : null;
        if (key is not null && _applied.TryGetValue(key, out RunVerbResult? answered))
        {
            return answered;
        }

        // If the run restarted after delivering the verb but before answering, the cache is empty
        // while the run's log already holds "verb:" plus the client id. Success is reported
        // without sending the verb again, and for step.add the id falls back to the client id, the
        // same one the first delivery assigned.
        if (key is not null
            && actor.Run.SeenEvents.Contains("verb:" + verb.ClientId, StringComparer.Ordinal))
        {
            return new RunVerbResult(true, verb.Id ?? (verb.Op == "step.add" ? verb.ClientId : null));
        }

        switch (verb.Op)
        {
            case "step.add":
                // The step id is the agent's own id first, then its client id, and only then a
                // random one. A retried step.add therefore lands on the same id. The random form
                // is "s-" followed by 8 lowercase hex characters, from 4 random bytes.
                verb = verb with
                {
                    Id = !string.IsNullOrEmpty(verb.Id)
                        ? verb.Id
                        : !string.IsNullOrEmpty(verb.ClientId)
                            ? verb.ClientId
                            : "s-" + Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)),
                };
                break;

            case "step.update":
                string? stepId = verb.Id;
                if (stepId is null or { Length: 0 })
                {
                    return new RunVerbResult(false, null, "Name the step to update.");
                }

                if (!execution.Steps.Any(s => string.Equals(s.Id, stepId, StringComparison.Ordinal)))
                {
                    return new RunVerbResult(false, null, "No step " + stepId + " on this stage.");
                }

                break;

            case "expect":
                if (string.IsNullOrWhiteSpace(verb.Event))
                {
                    return new RunVerbResult(false, null, "Name the event to wait for.");
                }

                break;

            case "finish":
                // A stage reports a refusal, not a failure it can see: `agent fail` says the work
                // is broken, and that is the agent telling the truth about its run, whatever the
                // stage's contract says. Only a result that claims success is checked.
                if (!string.Equals(verb.Status, "failed", StringComparison.OrdinalIgnoreCase)
                    && FinishErrors(target.Actor!.Graph.FindNode(execution.NodeId), verb) is { IsEmpty: false } problems)
                {
                    return new RunVerbResult(false, null, "The result does not match the stage's output.", problems);
                }

                break;
        }

        // This is the run before the verb. The id of a new question or expectation is found as the
        // last one of this stage that the earlier snapshot did not have.
        AutomationRun before = actor.Run;
        var step = await actor.SendAsync(new RunInput.AgentVerb(Now, verb)).ConfigureAwait(false);
        if (step is null)
        {
            return new RunVerbResult(false, null, "The run has already finished.");
        }

        // Only step, question and expectation verbs report an id; every other op answers with
        // null.
        string? id = verb.Op switch
        {
            "step.add" or "step.update" => verb.Id,
            "ask" or "propose" =>
                step.Run.Questions.LastOrDefault(q => q.ExecId == execution.Id && !before.Questions.Any(b => string.Equals(b.Id, q.Id, StringComparison.Ordinal)))?.Id,
            "expect" =>
                step.Run.Expectations.LastOrDefault(x => x.ExecId == execution.Id && !before.Expectations.Any(b => string.Equals(b.Id, x.Id, StringComparison.Ordinal)))?.Id,
            _ => null,
        };

        RunVerbResult answer = new(true, id);
        // Only a verb with a client id is remembered, and only once per key. The cache is kept to
        // RememberedVerbs entries by evicting the oldest key first. With 2000 kept, the 2001st
        // accepted verb drops the first, and a retry of that first verb is then answered from the
        // run's SeenEvents check further up.
        if (key is not null && _applied.TryAdd(key, answer))
        {
            _appliedOrder.Enqueue(key);
            while (_appliedOrder.Count > RememberedVerbs && _appliedOrder.TryDequeue(out string? old))
            {
                _applied.TryRemove(old, out _);
            }
        }

        return answer;
    }

    /// <summary>
    /// The problems in a finish's output against its node's, the way a step's output is checked:
    /// nothing when the node declares none, and otherwise whatever is missing, wrongly typed or
    /// outside the choices. A bare <c>summary</c> is folded into the output under the name the
    /// output declares — <c>text</c> when it declares only that — so a stage may report as plainly
    /// as it always has, and a declared output is filled in and checked in the same breath.
    /// </summary>
    private static ImmutableArray<string> FinishErrors(WorkflowNode? node, RunVerb verb)
    {
        // A stage unknown to the graph has nothing to check against, so its finish is never
        // refused here.
        if (node is null)
        {
            return ImmutableArray<string>.Empty;
        }

        RunValue output;
        if (verb.OutputJson is { } json)
        {
            if (!RunValue.TryParseJson(json, out RunValue parsed))
            {
                return ["The output is not valid JSON."];
            }

            // A JSON null output counts as an empty map, so only the declared fields decide the
            // outcome.
            output = parsed.IsNull ? RunValue.EmptyMap : parsed;
        }
        else
        {
            output = RunValue.EmptyMap;
        }

        // A summary is folded in only when the output is a map that has neither "summary" nor
        // "text". With no output JSON it goes under "text"; with output JSON it goes under
        // "summary".
        if (!string.IsNullOrWhiteSpace(verb.Summary) && output is RunMap map
                                                     && map["summary"].IsNull && map["text"].IsNull)
        {
            output = map.With(verb.OutputJson is null ? "text" : "summary", RunValue.Of(verb.Summary.Trim()));
        }

        return RunOutputSchema.Check(RunOutputSchema.FieldsOf(node.Get("output")), output);
    }

    /// <summary>The run and step one of the four agent verbs refers to, or the refusal.</summary>
    private sealed record VerbTarget(RunActor? Actor, NodeExecution? Execution, string? Refusal, bool Forbidden = false);

    private static VerbTarget Resolve(Engine engine, RunVerbOrigin origin)
    {
        if (origin.Key is { } key)
        {
            if (engine.Runs.Find(key.RunId) is not { } actor)
            {
                return new VerbTarget(null, null, "No active run " + key.RunId + ".", false);
            }

            NodeExecution? execution = actor.Run.FindExecution(key.ExecId);
            if (execution is null)
            {
                return new VerbTarget(actor, null, $"No step {key.ExecId} in run {key.RunId}.", false);
            }

            // The step's own token, or the verb fails: the invocation comes from a process inside
            // the worktree, and a worktree is a checkout anyone can make — so its path on its own
            // identifies no one. The run and the step ride in the same sandbox variables, which a
            // process can set for itself: the token is what the application granted this step.
            if (execution.Agent is not { Token.Length: > 0 } agent || !SameToken(agent.Token, origin.Token))
            {
                return new VerbTarget(actor, execution, "The token is not this step's.", Forbidden: true);
            }

            return new VerbTarget(actor, execution, null);
        }

        // A verb without a key can only reach a handed-off step that has an agent. Steps running
        // under the interpreter are reachable only through their key and token.
        List<(RunActor Actor, NodeExecution Execution)> handedOff = engine.Runs.Actors
            .SelectMany(a => a.Run.Executions.Where(e => e.Status == ExecutionStatus.HandedOff && e.Agent is not null)
                .Select(e => (Actor: a, Execution: e)))
            .ToList();

        // The agent's own session identifies a handed-off step first.
        string? session = origin.SessionId;
        if (session is { Length: > 0 })
        {
            var bySession = handedOff
                .Where(h => string.Equals(h.Execution.Agent!.SessionId, session, StringComparison.Ordinal))
                .ToList();
            // A session id that matches several handed-off steps, or none, identifies nothing, and
            // matching falls through to the folder.
            if (bySession is { Count: 1 } one)
            {
                return new VerbTarget(one[0].Actor, one[0].Execution, null);
            }
        }

        // Otherwise the step running in the same folder.
        var byCwd = handedOff.Where(h => SameFolder(h.Execution.Agent!.WorktreePath, origin.Cwd)).ToList();
        // Exactly one handed-off step in the agent's folder is required. Two steps sharing a
        // worktree path are refused rather than guessed between.
        return byCwd is { Count: 1 } folder
            ? new VerbTarget(folder[0].Actor, folder[0].Execution, null)
            : new VerbTarget(null, null, "No step of a Zensavex run matches this agent.", false);
    }

    /// <summary>
    /// This compares the UTF-8 bytes in fixed time. A missing token never matches, and tokens of
    /// different lengths are unequal.
    /// </summary>
    private static bool SameToken(string expected, string? given)
    {
        return given is not null
               && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                   System.Text.Encoding.UTF8.GetBytes(expected), System.Text.Encoding.UTF8.GetBytes(given));
    }

    private static bool SameFolder(string? a, string? b)
    {
        // Trailing separators are ignored, so "/w/a/" and "/w/a" are the same folder. Case matters
        // only on Linux, and blank paths never match.
        static string Trimmed(string path) => path.TrimEnd('/', '\\');
        return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
                                             && string.Equals(Trimmed(a), Trimmed(b),
                                                 OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<WorkflowRunSummary>> ListAsync(string? workflowId, bool includeFinished, CancellationToken ct)
    {
        Engine? engine = _engine;
        IReadOnlyList<AutomationRun> active;
        if (engine is not null)
        {
            // Once the engine is up, the live actors are the active runs; before that, the store
            // is read.
            active = [.. engine.Runs.Actors.Select(a => a.Run)];
        }
        else
        {
            active = await _services.Store.LoadActiveAsync(ct).ConfigureAwait(false);
        }

        List<WorkflowRunSummary> rows = [];
        foreach (AutomationRun run in active
                     .Where(r => workflowId is null || string.Equals(r.WorkflowId, workflowId, StringComparison.Ordinal))
                     .OrderByDescending(r => r.UpdatedAt))
        {
            rows.Add(WorkflowRunViewProjector.Summarize(run, await GraphOfAsync(run.Id, ct).ConfigureAwait(false)));
        }

        // A run whose log broke is still worth seeing, and being deleted, from the same list.
        if (workflowId is null)
        {
            foreach (UnreadableRun unreadable in _services.Store.ListUnreadable())
            {
                rows.Add(WorkflowRunViewProjector.Unreadable(unreadable, Now));
            }
        }

        if (includeFinished)
        {
            // Archived runs already listed as active are not listed twice.
            HashSet<string> listed = rows.Select(r => r.RunId).ToHashSet(StringComparer.Ordinal);
            IReadOnlyList<AutomationRun> recent = await _services.Store.LoadArchivedAsync(RecentFinishedRuns, ct)
                .ConfigureAwait(false);
            foreach (AutomationRun run in recent)
            {
                if (workflowId is not null && !string.Equals(run.WorkflowId, workflowId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (listed.Add(run.Id))
                {
                    rows.Add(WorkflowRunViewProjector.Summarize(run, await GraphOfAsync(run.Id, ct).ConfigureAwait(false)));
                }
            }
        }

        return rows;
    }

    /// <inheritdoc />
    public async Task<WorkflowRunView?> GetAsync(string runId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(runId);

        // A live actor's run is preferred to the stored one, which may lag behind it.
        AutomationRun? run = _engine?.Runs.Find(runId)?.Run ?? await _services.Store.ReadAsync(runId, ct).ConfigureAwait(false);
        if (run is null)
        {
            return null;
        }

        string? text = await _services.Store.ReadPinnedWorkflowAsync(runId, ct).ConfigureAwait(false);
        // The pinned text is read even when a graph is cached, because the view needs the text as
        // well. A run without a pinned workflow has no view.
        WorkflowGraph? pinned = text is null ? null : await GraphOfAsync(runId, ct).ConfigureAwait(false);
        if (pinned is null)
        {
            return null;
        }

        IAgentStepRunner? agents = _services.Agents;
        return WorkflowRunViewProjector.Project(
            run, pinned, text, pinned.Name, agents is null ? null : agents.IsRunning);
    }

    // ------------------------------------------------------------ habits

    /// <summary>
    /// Runs after a run was saved: a new decision may make a habit worth offering, and an
    /// answered habit question is resolved. The decision loop is never waited on.
    /// </summary>
    private void OnHabitsChanged(AutomationRun run)
    {
        if (_services.Habits is null || _services.Library is null)
        {
            return;
        }

        // A decision counts as new only when the run has more decisions than last seen. The count
        // is stored even when nothing follows from it.
        bool decided = run.Decisions.Length > _decisionsSeen.GetValueOrDefault(run.Id);
        _decisionsSeen[run.Id] = run.Decisions.Length;

        bool answered = run.Questions.Any(q =>
            q.Kind == "habit" && q.Answer is not null
            && !_habitAnswersSeen.ContainsKey(run.Id + "/" + q.Id));

        if (!decided && !answered)
        {
            return;
        }

        // Habit work runs off the saving thread. The run passed in may be older than the actor's
        // when the work starts.
        Track(Task.Run(() => HabitsAsync(run, decided)));
    }

    private async Task HabitsAsync(AutomationRun saved, bool decided)
    {
        // One habit pass at a time, so that reads and writes of the habit store never interleave
        // between runs.
        await _habitsGate.WaitAsync().ConfigureAwait(false);
        try
        {
            RunActor? actor = _engine?.Runs.Find(saved.Id);
            // The actor's current run is preferred to the saved snapshot, which may already be
            // stale.
            await ApplyAnsweredAsync(actor?.Run ?? saved).ConfigureAwait(false);

            if (decided && actor is not null)
            {
                await OfferAsync(actor).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Run {RunId}: its habits could not be looked at", saved.Id);
        }
        finally
        {
            _habitsGate.Release();
        }
    }

    private async Task OfferAsync(RunActor actor)
    {
        AutomationRun run = actor.Run;
        if (run.IsFinished || run.Decisions.IsEmpty || _services.Habits is not { } store)
        {
            return;
        }

        RunDecision latest = run.Decisions[^1];

        // The move is sought across every run of the same programme that is still open and the
        // recent ones, so a habit that becomes true in a different chat than the one being read
        // is found as well.
        List<RunDecision> decisions = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        // The seen set keeps a run that is both live and archived from counting its decisions
        // twice.
        foreach (AutomationRun other in (_engine?.Runs.Actors ?? Array.Empty<RunActor>()).Select(a => a.Run))
        {
            if (string.Equals(other.WorkflowId, run.WorkflowId, StringComparison.Ordinal) && seen.Add(other.Id))
            {
                decisions.AddRange(other.Decisions);
            }
        }

        foreach (AutomationRun other in await _services.Store.LoadArchivedAsync(HabitHistoryRuns, CancellationToken.None)
                     .ConfigureAwait(false))
        {
            if (string.Equals(other.WorkflowId, run.WorkflowId, StringComparison.Ordinal) && seen.Add(other.Id))
            {
                decisions.AddRange(other.Decisions);
            }
        }

        // Only a habit on the node of the latest decision is offered, so the offer follows the
        // move just made.
        HabitSuggestion? suggestion = HabitDetector.Detect(actor.Graph, decisions)
            .FirstOrDefault(s => string.Equals(s.NodeId, latest.NodeId, StringComparison.Ordinal));
        if (suggestion is null)
        {
            return;
        }

        List<HabitRecord> habits = store.ListHabits(run.WorkflowId).ToList();
        HabitRecord? noted = habits.FirstOrDefault(h => string.Equals(h.Id, suggestion.Id, StringComparison.Ordinal));

        // A habit the user already answered is never offered again. One still open in another
        // run is left alone: one question per moment is enough, however many runs turn up.
        if (noted is not null && (noted.DismissedAt is not null || noted.AcceptedAt is not null))
        {
            return;
        }

        string? pendingIn = noted?.RunId;
        // A habit still pending in another live run is not offered again. If that run is gone, the
        // note is taken over by this run.
        if (pendingIn is not null && !string.Equals(pendingIn, run.Id, StringComparison.Ordinal) && IsOffered(pendingIn, suggestion.Id))
        {
            return;
        }

        // Verified on a copy, never as an edit: a habit the programme cannot take is not offered.
        if (!await CanMakeDefaultAsync(run.WorkflowId, suggestion).ConfigureAwait(false))
        {
            return;
        }

        // The note is replaced, not added, so the store keeps a single record per habit.
        habits.RemoveAll(h => string.Equals(h.Id, suggestion.Id, StringComparison.Ordinal));
        habits.Add(new HabitRecord(suggestion.Id, suggestion.NodeId, suggestion.Answer, suggestion.Count,
            Now, null, null, run.Id));
        store.WriteHabits(run.WorkflowId, habits);

        // Anything other than "en" reads as Russian, including no engine.
        bool russian = _engine?.Interpreter.Language != "en";
        string text = HabitDetector.QuestionText(suggestion, actor.Graph, russian);

        // Posted, not sent: the decision loop is not waited on, and the answer arrives on this
        // run's loop like any other.
        actor.Post(new RunInput.HostQuestion(
            Now,
            "habit",
            latest.ExecId,
            text,
            ["Make default", "Keep asking"],
            "habit:" + suggestion.Id));

        _logger.LogInformation("Run {RunId}: offered the habit {Habit} of {NodeId}",
            run.Id, suggestion.Id, suggestion.NodeId);
    }

    /// <summary>
    /// Whether the habit is an open question in the run — so a habit can never be offered twice,
    /// even by a pass that saw an older picture of the store.
    /// </summary>
    private bool IsOffered(string runId, string habitId)
    {
        Engine? engine = _engine;
        return engine?.Runs.Find(runId) is { } actor
               && actor.Run.Questions.Any(q => q.IsPending && HabitDetector.HabitIdOf(q) == habitId);
    }

    /// <summary>
    /// Resolves every logged answer of a habit with a question in it. An agreeing habit is
    /// applied to the saved programme; a dismissed one stays, quiet.
    /// </summary>
    private async Task ApplyAnsweredAsync(AutomationRun run)
    {
        if (_services.Habits is not { } store)
        {
            return;
        }

        foreach (RunQuestion question in run.Questions)
        {
            RunAnswer? answer = question.Answer;
            if (answer is null)
            {
                continue;
            }

            string? habitId = HabitDetector.HabitIdOf(question);
            // Each answered question is handled at most once per host. It is marked seen before
            // the habit store is touched, so a failed pass does not repeat it.
            if (habitId is null || !_habitAnswersSeen.TryAdd(run.Id + "/" + question.Id, 0))
            {
                continue;
            }

            List<HabitRecord> habits = store.ListHabits(run.WorkflowId).ToList();
            int at = habits.FindIndex(h => string.Equals(h.Id, habitId, StringComparison.Ordinal));
            // Only a note still open is resolved. An accepted or dismissed habit keeps its
            // outcome.
            if (at < 0 || habits[at] is not { DismissedAt: null, AcceptedAt: null } stored)
            {
                continue;
            }

            // The note stops pointing at this run's question — it is answered — so the next
            // run from the same chat can be suggested again.
            string? settled = RunQuestionFactory.Match(question, answer.Option ?? answer.Text ?? "");

            // A question that was withdrawn, or an answer that matches no option, says nothing
            // about the habit: the note is only released.
            if (answer.By == RunStepContext.Withdrawn.By || settled is null)
            {
                habits[at] = stored with { RunId = null };
                store.WriteHabits(run.WorkflowId, habits);
                continue;
            }

            if (settled == "Keep asking")
            {
                habits[at] = stored with { DismissedAt = Now, RunId = null };
                store.WriteHabits(run.WorkflowId, habits);
                continue;
            }

            bool agreed = await MakeDefaultAsync(run.WorkflowId, habits[at]).ConfigureAwait(false);
            // If the default could not be written, the note only stops pointing at the run and
            // stays open, so it can be offered again.
            habits[at] = agreed
                ? stored with { AcceptedAt = Now, RunId = null }
                : stored with { RunId = null };
            store.WriteHabits(run.WorkflowId, habits);
        }
    }

    private async Task<bool> CanMakeDefaultAsync(string workflowId, HabitSuggestion suggestion)
    {
        // The edit is tried on a parsed copy and never written, so a habit the workflow refuses is
        // never offered.
        if (_services.Library is not { } library
            || await library.ReadAsync(workflowId, CancellationToken.None).ConfigureAwait(false) is not { } content
            || WorkflowDocuments.Parse(content.Text).Document is not { } document)
        {
            return false;
        }

        WorkflowEditResult applied = HabitDetector.Apply(document, suggestion.NodeId, suggestion.Answer);
        if (applied.IsRefused)
        {
            _logger.LogInformation("The habit {Habit} of {WorkflowId} is not offered: {Refusal}",
                suggestion.Id, workflowId, applied.Refusal);
        }

        return !applied.IsRefused;
    }

    /// <summary>
    /// Writes an agreed habit back as the programme's default, under the store's own seam and
    /// revision check. The programme in hand no longer holds the same answer? The habit is
    /// dropped and nothing is written — the log must never say one thing while the workflow
    /// says another.
    /// </summary>
    private async Task<bool> MakeDefaultAsync(string workflowId, HabitRecord habit)
    {
        if (_services.Library is not { } library
            || await library.ReadAsync(workflowId, CancellationToken.None).ConfigureAwait(false) is not { } content
            || WorkflowDocuments.Parse(content.Text).Document is not { } document)
        {
            return false;
        }

        WorkflowEditResult applied = HabitDetector.Apply(document, habit.NodeId, habit.Answer);
        if (applied.IsRefused)
        {
            _logger.LogInformation("The habit {Habit} of {WorkflowId} was not applied: {Refusal}",
                habit.Id, workflowId, applied.Refusal);
            return false;
        }

        string written = WorkflowDocuments.Render(applied.Document!);

        // The text is parsed back before anything is written: a text that does not read back
        // cleanly is never written.
        if (WorkflowDocuments.Parse(written).Document is not { HasErrors: false })
        {
            return false;
        }

        // The replacement is conditional on the hash that was read. A workflow changed in between
        // is not overwritten and the habit is dropped.
        WorkflowWriteResult result = await library.ReplaceAsync(
            workflowId, written, content.Stamp.Hash).ConfigureAwait(false);
        if (!result.IsWritten)
        {
            _logger.LogInformation("The habit {Habit} of {WorkflowId} was dropped: the workflow changed meanwhile ({Outcome})",
                habit.Id, workflowId, result.Outcome);
            return false;
        }

        _logger.LogInformation("The habit {Habit} is now the default of {WorkflowId}", habit.Id, workflowId);
        return true;
    }

    /// <summary>The interpreter, the registry, the router, the reconciler and the pollers.</summary>
    internal sealed record Engine(
        RunEngine Interpreter,
        RunActorRegistry Runs,
        AutomationEventRouter Router,
        RunReconciler Reconciler,
        JiraAutomationPoller? Jira,
        PullRequestAutomationPoller? PullRequests,
        ScheduleAutomationPoller? Schedule = null);
}
