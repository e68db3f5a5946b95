using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Model;

using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// One automation's owner in this process. Every input it sees is handed to the engine
/// one at a time, in order, and the run it saves is the one it keeps: the object the
/// cockpit reads from memory is never a copy that might be overwritten by one produced
/// a moment later. The work the engine asks for --- the agent, the probes, the model
/// that routes, the timers, the rules --- runs beside the loop and reports back
/// through the mailbox like everything else, keyed by the input and attempt it
/// answers, so one reply cannot cross the run it is part of.
/// </summary>
public sealed partial class RunActor : IAsyncDisposable
{
    /// <summary>
    /// A timer is armed with the time it has left, but never for longer than this. The
    /// remainder is carried by re-arming at this interval; when it fires, whether the
    /// timer is due is recomputed from the run rather than counted down.
    /// </summary>
    private static readonly TimeSpan MaxTimerSpan = TimeSpan.FromDays(40);

    /// <summary>
    /// The loop is the only reader, so the channel may assume one consumer; unbounded means
    /// TryWrite fails only once the writer is completed, never because it is full.
    /// </summary>
    private readonly Channel<Item> _mailbox = Channel.CreateUnbounded<Item>(new UnboundedChannelOptions
    {
        SingleReader = true
    });

    private readonly Lock _timersGate = new();
    private readonly Dictionary<string, ITimer> _timers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RunTimer> _armedTimers = new(StringComparer.Ordinal);

    /// <summary>
    /// One turn per execution at a time: the agent's. Its continuation rides in a later
    /// input (the answer to its question), so it needs the same ordering the loop gives
    /// everything else much more than it needs to run beside it.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _turns = new(StringComparer.Ordinal);

    private readonly Lock _effectsGate = new();

    /// <summary>
    /// Which attempt each in-flight effect belongs to, by effect key. An answer arriving
    /// in the moment between a newer attempt's claim and the older one's release must be
    /// taken for the attempt that is still asking.
    /// </summary>
    private readonly Dictionary<string, int> _effectsInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Calls that are running beside the loop rather than being dealt with by it --- a
    /// question being posted, a classification, a memory operation, an artifact
    /// collection. Keyed by call, because each key carries the attempt it was started
    /// under, so the same call is never started twice while it runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _callsInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// The executions whose agent is running right now, for the run's whole time.
    /// Startup's reconciliation consults the sessions the engine records, but a turn can
    /// be running under a window where none is recorded (started, not yet taken), and
    /// then it must not be reported as abandoned.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _turnsInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// The count of inputs posted or being processed, and the task completed when it
    /// returns to zero. This is how startup learns that a run has caught up with its
    /// source before that source is allowed to advance --- without it, news already
    /// applied could be applied again.
    /// </summary>
    private readonly Lock _idleGate = new();
    private int _busy;
    private TaskCompletionSource? _idle;

    private readonly RunEngine _engine;
    private readonly WorkflowGraph _graph;
    private readonly RunActorPorts _ports;
    private readonly CancellationToken _lifetime;
    private readonly ILogger _logger;

    /// <summary>
    /// One entry of the mailbox: an input, with whoever waits for its result and the
    /// effect it answers, or a request to archive the run.
    /// </summary>
    private sealed record Item(
        RunInput? Input,
        TaskCompletionSource<RunStepResult?>? Done,
        string? Effect = null,
        ArchiveRequest? Archive = null);

    /// <summary>
    /// Archival, which the mailbox performs only when nothing else is queued (or the
    /// process is letting go): a message posted before the request must be applied
    /// first, and one that arrives after is refused.
    /// </summary>
    private sealed record ArchiveRequest(bool TopicClosed);

    /// <summary>Guards posting against the run being let go.</summary>
    private readonly Lock _postGate = new();

    /// <summary>True once this process has let the run go; the only way back is a new object for it.</summary>
    private bool _retired;
    private Task? _loop;
    private volatile AutomationRun _run;
    private int _queued;

    public RunActor(
        AutomationRun run,
        WorkflowGraph graph,
        RunEngine engine,
        RunActorPorts ports,
        CancellationToken appLifetime = default)
    {
        _run = run ?? throw new ArgumentNullException(nameof(run));
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _ports = ports ?? throw new ArgumentNullException(nameof(ports));
        _lifetime = appLifetime;
        _logger = ports.Logger;
    }

    public string RunId => _run.Id;

    /// <summary>The run as it stands; read it, then do not keep the reference.</summary>
    public AutomationRun Run => _run;

    /// <summary>The graph this run is of, pinned at start.</summary>
    public WorkflowGraph Graph => _graph;

    /// <summary>Raised after each save, with the run now on disk. Handlers must not block.</summary>
    public event Action<AutomationRun>? Saved;

    /// <summary>
    /// Raised after an attempt to archive the finished run: the flag is false when it
    /// could not be moved, so the caller can warn.
    /// </summary>
    public event Action<AutomationRun, bool>? Archived;

    /// <summary>Starts the loop and arms the run's timers. Call once, after <see cref="Recover"/> if the run is recovering.</summary>
    public void Start()
    {
        // A second Start is ignored, so timers are armed only once per loop.
        if (_loop is not null) return;
        _loop = Task.Run(LoopAsync);
        // Timers are armed after the loop starts because a timer already due posts straight into
        // the mailbox.
        foreach (var timer in _run.Timers) Arm(timer);
    }

    /// <summary>
    /// Startup's account of what this process cannot otherwise return to: an agent that
    /// was running when Zensavex went down is reported as interrupted, a run that had
    /// finished is archived, and anything else is reconciled through the mailbox, which
    /// keeps it ordered with everything already queued.
    /// </summary>
    public void Recover(IReadOnlyList<InterruptedStep> interrupted)
    {
        ArgumentNullException.ThrowIfNull(interrupted);
        var now = _ports.Time.GetUtcNow();

        // Every running agent execution either has a turn in flight in this process, or
        // a session the engine recorded, or it is exactly a window: it was started, and
        // Zensavex went down before the harness took the identity.
        foreach (var execution in _run.Executions)
        {
            if (execution.Status != ExecutionStatus.Running) continue;
            if (_graph.FindNode(execution.NodeId)?.Type != WorkflowNodeType.Agent) continue;
            // A turn still running in this process is not stale and must not be reported as
            // interrupted.
            if (_turnsInFlight.ContainsKey(execution.Id)) continue;

            var key = _run.KeyOf(execution);
            // A session the harness recorded at shutdown wins over the one saved in the run, which
            // may be older or absent.
            var session = interrupted.FirstOrDefault(i => i.Key == key)?.SessionId ?? execution.Agent?.SessionId;
            Post(new RunInput.AgentFinished(now, execution.Id, execution.Attempt, new AgentTurnResult(
                AgentTurnOutcome.Interrupted,
                session,
                null,
                null,
                [],
                "Zensavex was restarted while the agent worked.")));
        }

        // A run that finished but that this process found still active (it finished,
        // then went down before the move) is archived now.
        if (_run.IsFinished)
        {
            var finished = _run;
            // Archival goes through ArchiveAsync so a completed run still gets its closing summary
            // before the move.
            Background(() => ArchiveAsync(finished, finished.Status));
            return;
        }

        // Nothing known happened while this process was away; a source re-reports what
        // it still sees, and this catches a timer that the window swallowed.
        Post(new RunInput.Reconcile(now));
    }

    /// <summary>
    /// Posts a question that never reached the conversation: the run was saved but
    /// this process went down before the message did. The question's id makes the
    /// post the same operation every time it is repeated.
    /// </summary>
    public int RepostUnposted()
    {
        if (_ports.Conversation is null) return 0;
        var run = _run;
        if (run.IsFinished) return 0;

        var posted = 0;
        foreach (var question in run.Questions)
        {
            // A question with a message id already reached the conversation; only pending ones
            // without one are reposted.
            if (!question.IsPending || question.TelegramMessageId is not null) continue;
            if (_graph.FindNode(question.NodeId) is not { } node || !Postable(question, node)) continue;

            var ask = new RunCommand.Ask(question.Id, question.ExecId, RunStepContext.StageName(node));
            // The same key as the Ask command, so a repost and an engine-issued ask for one
            // question cannot both run.
            if (Once("ask:" + question.Id, () => AskAsync(ask, _run))) posted++;
        }

        return posted;
    }

    /// <summary>
    /// A question waits for a channel this process can type into: a node that names
    /// none, or names Telegram, is only sent through this one, and every other
    /// channel the node names is answered elsewhere.
    /// </summary>
    private static bool Postable(RunQuestion question, WorkflowNode node)
    {
        // Only questions of kind "human" depend on the node's channels; every other kind is always
        // posted here.
        if (question.Kind != "human") return true;

        var channels = node.GetList("channels");
        return channels.IsEmpty
               || channels.Contains("telegram", StringComparer.Ordinal);
    }

    /// <summary>
    /// Queues an input without waiting for the step: for input from outside this
    /// process (a process that exited, a watched file), where there is nobody to hand
    /// a result to. Returns false when the run has been let go or the mailbox is closed,
    /// so the input is not gone in silence.
    /// </summary>
    public bool Post(RunInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return Enqueue(new Item(input, null));
    }

    /// <summary>Queues an input and waits for the step's result and fresh snapshot.</summary>
    public Task<RunStepResult?> SendAsync(RunInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var done = new TaskCompletionSource<RunStepResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A refused write completes with null at once, so the caller never waits on an item that
        // was not queued.
        if (!Enqueue(new Item(input, done)))
            done.TrySetResult(null);
        return done.Task;
    }

    /// <summary>Completes once the run has processed everything queued at the moment of the call.</summary>
    public Task WhenIdleAsync()
    {
        using (_idleGate.EnterScope())
        {
            if (_busy == 0) return Task.CompletedTask;
            // One shared task for every caller that waits while busy; it is replaced after each
            // return to zero.
            _idle ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _idle.Task;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer lets the loop drain what is already queued and then end; later
        // posts fail.
        _mailbox.Writer.TryComplete();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        using (_timersGate.EnterScope())
        {
            foreach (var timer in _timers.Values) timer.Dispose();
            _timers.Clear();
        }
    }

    /// <summary>
    /// Writes an item into the mailbox unless the run has been let go. Posting and
    /// retiring share one gate, so nothing is written after the run was archived.
    /// </summary>
    private bool Enqueue(Item item)
    {
        using var gate = _postGate.EnterScope();
        // The retired check and the write share the post gate with ArchiveNow, so nothing slips in
        // between an archive's check and its move.
        return !_retired && Write(item);
    }

    /// <summary>The one place the counter is held and released; callers decided what to post first.</summary>
    private bool Write(Item item)
    {
        // Enter comes before the write, so the loop's Exit for this item can never drive the busy
        // count below zero or signal idle early.
        Enter();
        // _queued counts only items waiting in the mailbox, separately from _busy, which also
        // counts background work; archival looks at _queued alone to decide whether inputs are
        // still behind it.
        Interlocked.Increment(ref _queued);
        if (_mailbox.Writer.TryWrite(item)) return true;
        Interlocked.Decrement(ref _queued);
        Exit();
        return false;
    }

    /// <summary>
    /// Read under the post gate so it agrees with the last archive decision rather than a stale
    /// value.
    /// </summary>
    private bool IsRetired { get { using (_postGate.EnterScope()) return _retired; } }

    private async Task LoopAsync()
    {
        // ConfigureAwait(false) keeps the loop off any captured context; items are handled
        // strictly one at a time.
        await foreach (var item in _mailbox.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // Decremented as soon as the item is taken, so an archive request that sees zero here
            // knows nothing is waiting behind it.
            Interlocked.Decrement(ref _queued);
            RunStepResult? result = null;
            try
            {
                // Archive requests carry no input and no waiter, so they bypass Process entirely.
                if (item.Archive is { } archive)
                {
                    ArchiveNow(archive, drained: false);
                    continue;
                }

                if (item.Input is { } input)
                    // The owner of an in-flight effect is its newest attempt, and that
                    // is what the step is told, whatever the envelope says: otherwise an
                    // older attempt's answer would be taken for the newer attempt's
                    // question, while it is still asking.
                    result = Process(
                        item.Effect is { } key ? AttributedToNewest(input, key) : input,
                        item.Effect);
            }
            // The step contains its own failures into the run; what reaches here is a
            // fault in this process's plumbing, and one input must not stop the loop.
            catch (Exception ex)
            {
                _logger.LogError(ex, "Run {RunId}: an input could not be processed ({Input})",
                    _run.Id, item.Input?.GetType().Name ?? "archive");
            }
            finally
            {
                // Set in finally, so a caller of SendAsync always gets an answer, null when the
                // step failed or the item was an archive request.
                item.Done?.TrySetResult(result);
                // Pairs with the Enter in Write; every item read balances the count whether it
                // succeeded, failed or was archival.
                Exit();
            }
        }
    }

    /// <summary>
    /// Applies one input, saves the run it produced, and --- only then --- acts on the
    /// commands it asked for. The order is the whole point: what is launched is recorded,
    /// and a command whose save failed is not executed at all.
    /// </summary>
    private RunStepResult? Process(RunInput input, string? effect = null)
    {
        RunStepResult? result;
        AutomationRun? persisted;
        try
        {
            (result, persisted) = StepAndSave(input);
        }
        finally
        {
            // Released even when the step throws, so a failed save never leaves the effect key
            // claimed and blocks every later attempt.
            if (effect is not null) ReleaseEffect(effect);
        }

        // A failed save yields no persisted run, so none of the step's commands run: nothing is
        // launched that the disk does not record.
        if (persisted is null || result is null) return result;

        // Commands receive the persisted run, the same object later published, not the engine's
        // pre-save copy.
        foreach (var command in result.Commands) Execute(command, persisted);
        return result with { Run = persisted };
    }

    /// <summary>
    /// Saves the run, or reports why it could not be stored: a save that cannot
    /// complete (a path too long for the platform, a folder that cannot be written)
    /// fails the input --- the input is dropped and the run stays as it was on disk.
    /// </summary>
    private bool TrySave(AutomationRun run, out bool tooLarge)
    {
        tooLarge = false;
        try
        {
            _ports.Store.Save(run);
            return true;
        }
        catch (ArgumentException ex)
        {
            // ArgumentException from the store is taken to mean the run cannot be stored at all,
            // such as a path the platform rejects.
            tooLarge = true;
            _logger.LogError(ex, "Run {RunId} cannot be stored", run.Id);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Run {RunId} could not be saved; the input is dropped and the run stays as it was", run.Id);
            return false;
        }
    }

    /// <summary>
    /// Project rules are the one thing the user edits by hand, never through the model,
    /// so a file that changed since the run last read it enters the run here, before any
    /// transition reads the rules. Only when it changed.
    /// </summary>
    private AutomationRun WithRules(AutomationRun run)
    {
        var rules = _ports.Rules.Read(run);
        if (rules is null) return run;

        var value = ProjectRulesStore.ToRunValue(rules.Rules);
        var map = run.Target as RunMap ?? RunValue.EmptyMap;
        // Only a changed rules value produces a new run, so an unchanged file does not alter the
        // run.
        return map["rules"].Equals(value) ? run : run with { Target = map.With("rules", value) };
    }

    private void RaiseSaved(AutomationRun run)
    {
        try
        {
            // A failing listener is logged and never breaks the step that raised it.
            Saved?.Invoke(run);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Run {RunId}: a saved-run listener failed", run.Id);
        }
    }

    // --- commands -------------------------------------------------------------------------

    /// <summary>
    /// Acts on one of the engine's commands. Everything asked of the outside world goes
    /// through here, so the guarantees the engine cannot give on its own are given here:
    /// nothing is attempted twice, nothing the user said no to runs, and nothing is
    /// attempted against a step that is no longer waiting. Whatever comes back of it
    /// returns as another input.
    /// </summary>
    private void Execute(RunCommand command, AutomationRun run)
    {
        switch (command)
        {
            case RunCommand.ArmTimer(var timer):
                Arm(timer);
                break;

            case RunCommand.CancelTimer(var timerId):
                Disarm(timerId);
                break;

            // The case matches only when Once starts the work; an ask already in flight falls out
            // of the switch and does nothing.
            case RunCommand.Ask ask when Once("ask:" + ask.QuestionId, () => AskAsync(ask, run)):
                break;

            case RunCommand.MarkAnswered mark when _ports.Conversation is { } conversation
                                                   && run.Questions.FirstOrDefault(q => q.Id == mark.QuestionId) is { } asked:
                Background(() => conversation.MarkAnsweredAsync(run, asked, _lifetime));
                break;

            case RunCommand.Notify notify:
                Background(() => NotifyAsync(notify, run));
                break;

            case RunCommand.PrepareAgent prepare:
                Background(() => PrepareAsync(prepare, run));
                break;

            case RunCommand.StartAgent start:
                BackgroundTurn(start.Request, start.Attempt, session: null, message: null, start.Skills);
                break;

            case RunCommand.ResumeAgent resume:
                BackgroundTurn(resume.Request, resume.Attempt, resume.SessionId, resume.Message, resume.Skills);
                break;

            // A refused claim means an attempt is already in flight for this key; its answer is
            // relabelled to the newest attempt instead of starting a second write.
            case RunCommand.InvokeAction action when ClaimEffect(action.EffectKey, action.Attempt):
                Background(() => ActAsync(action, run));
                break;

            case RunCommand.ProbeExpectation(var expectationId):
                Background(() => ProbeAsync(expectationId));
                break;

            case RunCommand.StopExecution stop
                when _ports.Agents is { } agents && agents.IsRunning(stop.Key):
                Background(() => agents.StopAsync(stop.Key));
                break;

            case RunCommand.Archive(var status):
                Background(() => ArchiveAsync(run, status));
                break;

            case RunCommand.ReopenConversation when _ports.Conversation is { } conversation:
                Background(() => conversation.ReopenAsync(run, _lifetime));
                break;

            case RunCommand.Classify classify
                when Once($"classify:{classify.Key.ExecId}:{classify.Attempt.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)}",
                    () => ClassifyAsync(classify)):
                break;

            // ConfirmRules runs inline on the loop; only a refused confirmation reaches this log.
            case RunCommand.ConfirmRules confirm
                when !_ports.Rules.Confirm(run, confirm.ActionKind, confirm.By,
                    _ports.Time.GetUtcNow(), confirm.ExpectedHash):
                _logger.LogInformation(
                    "Run {RunId}: the rules of question {QuestionId} were not confirmed (changed since it was asked, or not writable)",
                    run.Id, confirm.QuestionId);
                break;

            case RunCommand.EditRules edit:
                Background(() => EditRulesAsync(edit, run));
                break;

            case RunCommand.GrantTool grant when !_ports.Rules.Grant(run, grant.Tool):
                _logger.LogWarning("Run {RunId}: the grant of {Tool} could not be written", run.Id, grant.Tool);
                break;

            case RunCommand.Remember remember
                when Once($"remember:{remember.Key.ExecId}:{remember.Attempt.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)}",
                    () => RememberAsync(remember, run)):
                break;

            case RunCommand.CollectArtifacts collect
                when Once($"collect:{collect.Key.ExecId}:{collect.Attempt.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)}",
                    () => CollectAsync(collect)):
                break;
        }
    }

    /// <summary>
    /// Runs the work once per call identity: the engine asks while the origin stays
    /// waiting, this is the guard that makes asking twice cost nothing. The key says
    /// which call it is; the body runs only if that key is free.
    /// </summary>
    private bool Once(string key, Func<Task> work)
    {
        // TryAdd is the claim: a second call with the same key while the first runs returns false
        // and starts nothing.
        if (!_callsInFlight.TryAdd(key, 0)) return false;

        // The key is freed only after the work ends, so the same question, classification or
        // collection can be asked again once it has finished.
        Background(work, after: () => _callsInFlight.TryRemove(key, out _));
        return true;
    }

    /// <summary>
    /// Whether a write may be started for <paramref name="key"/> now. A second attempt
    /// for a key that is already in flight is refused: two concurrent attempts at one
    /// side effect mean two results, and only one of them can be applied.
    /// </summary>
    private bool ClaimEffect(string key, int attempt)
    {
        // Claim and owner update happen under one gate with AttributedToNewest, so an answer never
        // reads an owner half-updated.
        using var gate = _effectsGate.EnterScope();
        if (_effectsInFlight.TryGetValue(key, out var owner))
        {
            // Nothing answers the older one any more, but if it finishes first it must
            // not release the key the newer one owns; it removes nothing then, and the
            // newer attempt's own finish is what empties the slot.
            _effectsInFlight[key] = Math.Max(owner, attempt);
            return false;
        }

        _effectsInFlight[key] = attempt;
        return true;
    }

    private void ReleaseEffect(string key)
    {
        using (_effectsGate.EnterScope()) _effectsInFlight.Remove(key);
    }

    /// <summary>
    /// The envelope of an answer to an effect that is still in flight, carrying the
    /// newest of its attempts: the step's own check is against that one, and an attempt
    /// that is no longer waiting is dropped as stale.
    /// </summary>
    private RunInput AttributedToNewest(RunInput input, string key)
    {
        int owner;
        using (_effectsGate.EnterScope())
            if (!_effectsInFlight.TryGetValue(key, out owner)) return input;

        return input switch
        {
            RunInput.EffectFinished finished when finished.Attempt < owner => finished with { Attempt = owner },
            RunInput.Gated gated when gated.Attempt < owner => gated with { Attempt = owner },
            _ => input,
        };
    }

    /// <summary>
    /// Runs <paramref name="work"/> beside the loop for one input waiting for its reply:
    /// a model that routes it, a probe that might never return, a file being read. Only
    /// this one input waits on it, every other input keeps moving, and what comes back is
    /// posted as-is: the work says which input and which attempt it answers, so a reply
    /// that arrives after that attempt is gone is dropped by the engine rather than
    /// applied to the attempt that replaced it.
    /// </summary>
    private void Background(Func<Task> work, Action? after = null)
    {
        // Background work counts as busy, so WhenIdleAsync also waits for replies still being
        // produced beside the loop.
        Enter();
        _ = Task.Run(async () =>
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                // The application is going away.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Run {RunId}: work outside the run failed", _run.Id);
            }
            finally
            {
                // Runs before Exit, so the in-flight key is already gone when an idle waiter
                // wakes.
                after?.Invoke();
                Exit();
            }
        });
    }

    private DateTimeOffset Now => _ports.Time.GetUtcNow();

    // --- outside work ---------------------------------------------------------------------

    private async Task AskAsync(RunCommand.Ask ask, AutomationRun run)
    {
        if (_ports.Conversation is not { } conversation || run.Questions.FirstOrDefault(q => q.Id == ask.QuestionId) is not { } question)
            return;

        var posted = await conversation.AskAsync(run, question, ask.StageName, "ask:" + question.Id, _lifetime)
            .ConfigureAwait(false);

        if (posted.MessageId is not null || posted.Topic is not null)
        {
            Post(new RunInput.ConversationPosted(Now, question.Id, posted.MessageId, posted.Topic));
        }
        else if (posted.Error is { } error)
        {
            _logger.LogWarning("Run {RunId}: question {QuestionId} was not posted: {Error}", run.Id, question.Id, error);
        }
    }

    private async Task NotifyAsync(RunCommand.Notify notify, AutomationRun run)
    {
        if (_ports.Conversation is not { } conversation) return;

        var posted = await conversation.NotifyAsync(run, notify.Text, notify.DedupeKey, _lifetime).ConfigureAwait(false);
        if (posted.Topic is not null)
            Post(new RunInput.ConversationPosted(Now, null, posted.MessageId, posted.Topic));
    }

    /// <summary>
    /// Ends a run: the conversation is closed with a summary (completed runs only), then
    /// the run is archived through the mailbox.
    /// </summary>
    private async Task ArchiveAsync(AutomationRun run, RunStatus status)
    {
        var closed = false;
        // Only completed runs close their topic; other finished statuses are archived with the
        // topic left as it is.
        if (status == RunStatus.Completed && _ports.Conversation is { } conversation)
        {
            // Set before the call, so even a failed close is reopened if the run turns out not to
            // be finished.
            closed = true;
            try
            {
                await conversation.CloseAsync(run, SummaryOf(run, _graph, _engine.Texts),
                        CloseKeyOf(run), _lifetime)
                    .ConfigureAwait(false);
            }
            // The run is settled however its last word could not be sent.
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Run {RunId}: its topic was not closed", run.Id);
            }
        }

        // Through the mailbox like everything else that changes a run: a message that
        // was posted before this one is applied first, and once the run is archived,
        // later ones are refused. When the mailbox is already closed, the archive waits
        // for the loop to end instead.
        var request = new ArchiveRequest(closed);
        var posted = Enqueue(new Item(null, null, Archive: request));
        // A refused post while not retired means the mailbox was completed; the archive then waits
        // for the loop to finish instead of being lost.
        if (!posted && !IsRetired)
            await ArchiveWhenStoppedAsync(request).ConfigureAwait(false);
    }

    /// <summary>
    /// The exit lost the race against the archive's own post and the mailbox has been
    /// closed: let the loop finish what it holds, then archive (where nothing else can
    /// be in flight).
    /// </summary>
    private async Task ArchiveWhenStoppedAsync(ArchiveRequest request)
    {
        var loop = _loop;
        if (loop is not null) await loop.ConfigureAwait(false);
        ArchiveNow(request, drained: true);
    }

    private void ArchiveNow(ArchiveRequest request, bool drained)
    {
        // A run that is not finished (any more) is not archived; a topic this request
        // closed is reopened, so the thread is not left closed around a run that goes on.
        var run = _run;
        // A run reopened after the request was queued is not archived; the request becomes a
        // no-op.
        if (!run.IsFinished)
        {
            if (request.TopicClosed && _ports.Conversation is { } conversation)
                Background(() => conversation.ReopenAsync(run, _lifetime));
            return;
        }

        // Under the post gate nothing can be posted between the checks below and the move.
        using var gate = _postGate.EnterScope();
        // A second request after a successful archive does nothing.
        if (_retired) return;

        // Inputs still queued behind this request are applied first: the request goes
        // back to the end of the mailbox, unless everything has already been drained.
        if (!drained && Volatile.Read(ref _queued) > 0)
        {
            // Write, not Enqueue: the post gate is already held, and taking it again inside
            // Enqueue would not be needed.
            if (!Write(new Item(null, null, Archive: request)))
                Background(() => ArchiveWhenStoppedAsync(request));
            return;
        }

        var archived = false;
        try
        {
            archived = _ports.Store.Archive(run.Id);
        }
        // The run stays active, and this process keeps its copy.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning(ex, "Run {RunId} could not be archived; it stays active", run.Id);
        }

        // Every later message for this run fails before it touches a file.
        _retired = archived;

        try
        {
            Archived?.Invoke(run, archived);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Run {RunId}: an archive listener failed", run.Id);
        }
    }

    /// <summary>
    /// The run's last words to its person: its subject, its status and its links, in the
    /// conversation's language.
    /// </summary>
    public static string SummaryOf(AutomationRun run, WorkflowGraph graph, RunTexts texts)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(texts);

        var subject = run.Subject is { } s
            ? (string.IsNullOrWhiteSpace(s.Title) ? s.Key : $"{s.Key} · {s.Title}")
            : graph.Name ?? run.WorkflowId;

        var links = run.Links.PullRequests.Select(p => p.Url).Concat(run.Links.Other.Select(o => o.Url)).ToList();
        // The status is rendered in camel case, the same form as JSON names.
        return texts.Summary(subject, JsonNamingPolicy.CamelCase.ConvertName(run.Status.ToString()), links);
    }

    /// <summary>
    /// The key the run's closing announcement is posted under: stable per run and
    /// cycle, the same across restarts.
    /// </summary>
    public static string CloseKeyOf(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Cycle is included so a run that reopens and finishes again posts a new closing
        // announcement rather than reusing the old key.
        return "close:" + run.Id + ":" + run.Context.Cycle.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // --- agent, actions, probes -----------------------------------------------------------

    private async Task PrepareAsync(RunCommand.PrepareAgent prepare, AutomationRun run)
    {
        var executionId = prepare.Key.ExecId;

        // Full access is a separate, explicit hold: without the user's word the agent
        // keeps asking the harness to confirm what it wants to do.
        if (string.Equals(prepare.Permissions, "fullAccess", StringComparison.Ordinal)
            && _ports.Rules.Check(run, "agent.fullAccess", _engine.Texts) is RuleGateVerdict.Ask gate)
        {
            Post(Gated(executionId, prepare.Attempt, "agent.fullAccess", gate));
            return;
        }

        RunWorkspace? workspace = null;
        string? cwd;
        if (prepare.ReuseWorktreePath is { } reused)
        {
            cwd = reused;
        }
        else if (_ports.Workspaces is { } workspaces && prepare.Repository is { } repository)
        {
            try
            {
                workspace = await workspaces.EnsureAsync(
                        run, repository, prepare.Branch, prepare.WorktreeMode, prepare.Harness, executionId, CancellationToken.None)
                    .ConfigureAwait(false);
                cwd = workspace.WorktreePath;
            }
            catch (Exception ex)
            {
                Post(new RunInput.AgentPrepared(Now, executionId, prepare.Attempt, null, null,
                    $"The workspace for “{repository}” could not be prepared: {ex.Message}"));
                return;
            }
        }
        else
        {
            Post(new RunInput.AgentPrepared(Now, executionId, prepare.Attempt, null, null,
                _ports.Workspaces is null
                    ? "No workspace service is available to run the agent in."
                    : "The agent has no repository to work in."));
            return;
        }

        // A fresh identity for this launch, so the engine can recognise the launch it was told about.
        var identity = Convert.ToHexStringLower(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        var state = new RunAgentState(
            prepare.Harness, null, prepare.Profile, prepare.Effort, cwd, identity, prepare.Model);
        Post(new RunInput.AgentPrepared(Now, executionId, prepare.Attempt, state, workspace, null));
    }

    private void BackgroundTurn(
        AgentStepRequest request, int attempt, string? session, string? message,
        ImmutableArray<string> skills)
    {
        var executionId = request.Key.ExecId;
        // Marked before the work starts, so Recover never sees a window where this turn is running
        // but unrecorded.
        _turnsInFlight[executionId] = 0;
        Background(() => TurnAsync(WithSkills(request, skills), attempt, session, message),
            after: () => _turnsInFlight.TryRemove(executionId, out _));
    }

    /// <summary>
    /// Materialises the skills the agent's workflow named for the turn about to run and
    /// hands their resources down with the request: a plugin folder, or an inline block
    /// woven into the prompt. A skill Zensavex does not have goes to the log, and the turn
    /// runs without it rather than failing on a detail of the user's setup.
    /// </summary>
    private AgentStepRequest WithSkills(AgentStepRequest request, ImmutableArray<string> skills)
    {
        // A default ImmutableArray is treated the same as an empty one.
        if (skills.IsDefaultOrEmpty) return request;
        if (_ports.Skills is not { } bundle)
        {
            _logger.LogWarning("Run {RunId}: {Exec} asks for skills, but this host has no skills bundle; they are skipped",
                _run.Id, request.Key.ExecId);
            return request;
        }

        try
        {
            var material = bundle.Materialise(skills, request.Harness);
            if (material.Missing.Count > 0)
                _logger.LogWarning("Run {RunId}: {Exec} asks for skills Zensavex does not have: {Missing}",
                    _run.Id, request.Key.ExecId, string.Join(", ", material.Missing));

            return request with
            {
                SkillsPluginDir = material.PluginDir ?? request.SkillsPluginDir,
                InlineSkills = material.InlineSkills ?? request.InlineSkills
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Run {RunId}: the skills of {Exec} could not be prepared; the turn goes on without them",
                _run.Id, request.Key.ExecId);
            return request;
        }
    }

    /// <summary>
    /// One turn of the agent's conversation, serialised per execution: an answer cannot
    /// arrive before the question that produced it, but nothing else is held up.
    /// </summary>
    private async Task TurnAsync(AgentStepRequest request, int attempt, string? session, string? message)
    {
        var executionId = request.Key.ExecId;
        if (_ports.Agents is not { } agents)
        {
            Post(new RunInput.AgentFinished(Now, executionId, attempt, new AgentTurnResult(
                AgentTurnOutcome.Failed, session, null, null, [], "No agent runner is available in this host.")));
            return;
        }

        // One semaphore per execution, never removed, so turns of one execution queue one behind
        // another.
        var gate = _turns.GetOrAdd(executionId, _ => new SemaphoreSlim(1, 1));
        // Waiting is cancelled only by application shutdown; that cancellation reaches Background
        // and is swallowed there.
        await gate.WaitAsync(_lifetime).ConfigureAwait(false);
        try
        {
            // The run's remembered grants ride along for every turn, including resumes.
            if (_ports.Rules.GrantsOf(_run) is { Length: > 0 } grants)
                request = request with
                {
                    GrantedTools = new(request.GrantedTools.Union(grants, StringComparer.Ordinal).ToList())
                };

            AgentTurnResult result;
            try
            {
                result = session is null
                    ? await agents.StartAsync(request, _lifetime).ConfigureAwait(false)
                    : await agents.ResumeAsync(request, session, message ?? _engine.Texts.AgentRestart, _lifetime)
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                // Shutdown is rethrown and posts no result; the restart's recovery reports the
                // turn as interrupted.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a Failed result so the waiting step always hears back.
                result = new AgentTurnResult(
                    AgentTurnOutcome.Failed, session, null, null, [], ex.Message);
            }

            Post(new RunInput.AgentFinished(Now, executionId, attempt, result));
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task ActAsync(RunCommand.InvokeAction invoke, AutomationRun run)
    {
        RunInput? outcome = null;
        try
        {
            outcome = await OutcomeOfAsync(invoke, run).ConfigureAwait(false);
        }
        finally
        {
            // A posted outcome releases its effect once the loop has applied it; one that
            // could not be posted releases it here, so the key does not stay claimed.
            if (outcome is null || !Enqueue(new Item(outcome, null, Effect: invoke.EffectKey)))
                ReleaseEffect(invoke.EffectKey);
        }
    }

    /// <summary>
    /// Says what the invocation did, as the engine's next input: the value it produced or
    /// the error it failed with, whether another attempt is allowed, or what the rules
    /// require.
    /// </summary>
    private async Task<RunInput> OutcomeOfAsync(RunCommand.InvokeAction invoke, AutomationRun run)
    {
        var executionId = invoke.Key.ExecId;
        if (Resolve(invoke.Uses) is not { } action)
        {
            return new RunInput.EffectFinished(Now, executionId, invoke.Attempt, invoke.EffectKey, null,
                $"No action “{invoke.Uses}” is registered in this version of Zensavex.");
        }

        // Only writing actions are gated by the rules; reads run without asking.
        if (action.Info.Writes
            && _ports.Rules.Check(run, action.Uses, _engine.Texts) is RuleGateVerdict.Ask gate)
        {
            return Gated(executionId, invoke.Attempt, action.Uses, gate);
        }

        var request = new ActionRequest(
            invoke.Key, run, invoke.NodeId, invoke.Uses, invoke.Connection, invoke.With,
            invoke.EffectKey, invoke.Marker);

        // Asking what already happened is a read, and it decides between finishing
        // what is under way and starting over: after a shutdown the provider may have
        // applied the change a moment before the process went away. A failed ask is
        // reported rather than taken as “not yet”, because the next step would be wrong.
        if (invoke.ProbeFirst)
        {
            RunValue? applied;
            try
            {
                applied = await action.ProbeAsync(request, _lifetime).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && _lifetime.IsCancellationRequested))
            {
                return new RunInput.EffectFinished(Now, executionId, invoke.Attempt, invoke.EffectKey, null,
                    $"Could not tell whether “{invoke.Uses}” already happened: {ex.Message}", retryable: true);
            }

            // A non-null probe value is taken as the change having already been applied, and that
            // value is the result.
            if (applied is not null)
                return new RunInput.EffectFinished(Now, executionId, invoke.Attempt, invoke.EffectKey, applied, null);
        }

        try
        {
            // Not linked to the application's stopping: the user asked for this change
            // and has the right to see the end of it --- stopping Zensavex right after the
            // ask must not turn a running change into a reported error.
            var value = await action.ExecuteAsync(request, CancellationToken.None).ConfigureAwait(false);
            return new RunInput.EffectFinished(Now, executionId, invoke.Attempt, invoke.EffectKey, value, null);
        }
        catch (Exception ex)
        {
            // Transient provider trouble may be retried later; contract violations are
            // permanent --- the same request would be refused the same way.
            var retryable = IsRetryable(ex);
            return new RunInput.EffectFinished(Now, executionId, invoke.Attempt, invoke.EffectKey, null, ex.Message, retryable);
        }
    }

    /// <summary>
    /// The input that tells the waiting step the rules ask the user first: the question's
    /// text and the hash of the rules it was shown for.
    /// </summary>
    private RunInput.Gated Gated(string execId, int attempt, string actionKind, RuleGateVerdict.Ask ask)
        // Quoted text comes out of the rules, not the caller, so the hash is computed
        // here to keep them in step.
        => new(Now, execId, attempt, actionKind, ask.Text, ProjectRulesStore.HashOf(ask.Proposed.Rules));

    /// <summary>
    /// An action by its name, then by one of its aliases, then through the host's own lookup.
    /// </summary>
    private IRunAction? Resolve(string uses)
        => _ports.Actions.FirstOrDefault(a => string.Equals(a.Uses, uses, StringComparison.Ordinal))
           ?? _ports.Actions.FirstOrDefault(a => a.Info.Aliases.Contains(uses, StringComparer.Ordinal))
           ?? _ports.FindAction?.Invoke(uses);

    /// <summary>
    /// Transient provider trouble is retryable, while validation and contract violations
    /// stay non-retryable until the graph changes.
    /// </summary>
    private static bool IsRetryable(Exception ex) => ex switch
    {
        Domain.Exceptions.ProviderRateLimitedException => true,
        Domain.Exceptions.ProviderWriteException => false,
        ArgumentException or NotSupportedException or InvalidOperationException => false,
        _ => true,
    };

    private async Task ProbeAsync(string expectationId)
    {
        var run = _run;
        if (run.Expectations.FirstOrDefault(x => x.Id == expectationId) is not { } expectation
            || _ports.Probes.FirstOrDefault(p => p.Handles(expectation.Event)) is not { } probe)
            return;

        ProbeResult result;
        try
        {
            result = await probe.ProbeAsync(run, expectation, _lifetime).ConfigureAwait(false);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && _lifetime.IsCancellationRequested))
        {
            _logger.LogInformation(ex, "Run {RunId}: probing {Event} failed", run.Id, expectation.Event);
            return;
        }

        // A probe that saw nothing and set no baseline posts nothing, so empty probes do not add
        // inputs.
        if (result.Satisfied || result.Baseline is not null || !result.Seen.IsEmpty)
            Post(new RunInput.ExpectationProbed(Now, expectationId, result));
    }

    /// <summary>
    /// Asks the headless model which route an input belongs on. No usable model is a
    /// reported answer the rules fall back from, never a decision taken in its place.
    /// </summary>
    private async Task ClassifyAsync(RunCommand.Classify classify)
    {
        var executionId = classify.Key.ExecId;

        var model = _ports.Model;
        // AvailableEngine null is treated the same as no model, and reported back rather than
        // choosing a route.
        if (model is null || model.AvailableEngine is null)
        {
            Post(new RunInput.Classified(Now, executionId, classify.Attempt, null, 0, null,
                "No model is available to route (Claude Code or Codex is needed)."));
            return;
        }

        var routes = string.Join("\n", classify.Routes.Select(r =>
            string.IsNullOrWhiteSpace(r.Description) ? "- " + r.Key : "- " + r.Key + ": " + r.Description));
        var system = "You route one input of a Zensavex workflow. Pick exactly one route key from the list, " +
                     "copied verbatim, with your confidence from 0 to 1 and one short reason. If none fits, " +
                     "pick the closest with a low confidence.";
        var prompt = "Routes:\n" + routes + "\n\nInput:\n" + classify.Input;

        var response = await model.AskAsync(
            new HeadlessModelRequest(system, prompt, RouterSchema, TimeSpan.FromMinutes(2), "router"),
            _lifetime).ConfigureAwait(false);

        if (response.Failure != ModelFailure.None || response.Json is null)
        {
            Post(new RunInput.Classified(Now, executionId, classify.Attempt, null, 0, null,
                response.Detail ?? $"The model gave no answer ({response.Failure})."));
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(response.Json);
            var root = document.RootElement;
            string? route = null;
            // Each field is taken only if it has the expected JSON type; otherwise it stays null
            // or zero instead of failing the parse.
            if (root.TryGetProperty("route", out var r) && r.ValueKind == JsonValueKind.String) route = r.GetString();
            double confidence = 0;
            if (root.TryGetProperty("confidence", out var c) && c.ValueKind == JsonValueKind.Number) confidence = c.GetDouble();
            string? reason = null;
            if (root.TryGetProperty("reason", out var re) && re.ValueKind == JsonValueKind.String) reason = re.GetString();
            Post(new RunInput.Classified(Now, executionId, classify.Attempt, route, confidence, reason));
        }
        catch (JsonException ex)
        {
            Post(new RunInput.Classified(Now, executionId, classify.Attempt, null, 0, null,
                "The model's answer is not JSON: " + ex.Message));
        }
    }

    /// <summary>The one schema the headless router must always return.</summary>
    internal const string RouterSchema =
        "{\"type\":\"object\",\"properties\":{\"route\":{\"type\":\"string\"},\"confidence\":{\"type\":\"number\"},\"reason\":{\"type\":\"string\"}},\"required\":[\"route\",\"confidence\",\"reason\"],\"additionalProperties\":false}";

    /// <summary>
    /// Has the rule editor rewrite the project's rules from what the user said instead of
    /// confirming them as shown, then show the result as a fresh ask (which may be the
    /// block again, when the correction asked for a write that is still not allowed).
    /// </summary>
    /// <remarks>
    /// A failure is never a reason to fall back on the rules as they were: the correction
    /// is part of the request, so proposing the old rules instead would run something the
    /// user did not ask for. The reply says what did not happen and asks again.
    /// </remarks>
    private async Task EditRulesAsync(RunCommand.EditRules edit, AutomationRun run)
    {
        string text;
        if (_ports.RuleEditor is not { } editor)
        {
            text = "No rule editor is available; confirm the rules as shown or stop.";
        }
        else
        {
            var current = _ports.Rules.Read(run)?.Rules ?? ProjectRuleBody.Empty;
            var result = await editor.ApplyAsync(current, edit.Correction, _engine.Language, _lifetime)
                .ConfigureAwait(false);

            if (result.Body is { } corrected)
            {
                // The summary is used only when the editor returned a body, where it is expected
                // to be set.
                text = _ports.Rules.Replace(run, corrected)
                    ? result.Summary!
                    : "The corrected rules could not be written.";
            }
            else
            {
                text = result.Error ?? result.Summary!;
            }
        }

        // What this run is now permitted to do is recomputed, never carried over.
        if (_ports.Rules.Check(_run, edit.ActionKind, _engine.Texts) is RuleGateVerdict.Ask ask)
            Post(Gated(edit.Key.ExecId, edit.Attempt, edit.ActionKind, ask) with
            {
                Text = string.IsNullOrWhiteSpace(text) ? ask.Text : text.Trim() + "\n\n" + ask.Text
            });
        else
            Post(new RunInput.Gated(Now, edit.Key.ExecId, edit.Attempt, edit.ActionKind, "", null));
    }

    /// <summary>
    /// The memory operation a step asked for. Its reply is the same effect answer an
    /// action makes, so the waiting step takes it exactly as one; the key says which of
    /// a step's calls this is.
    /// </summary>
    private Task RememberAsync(RunCommand.Remember remember, AutomationRun run)
    {
        var executionId = remember.Key.ExecId;
        if (_ports.Memory is not { } memory)
        {
            // Memory and artifact answers use an empty effect key; they are told apart by
            // execution and attempt only.
            Post(new RunInput.EffectFinished(Now, executionId, remember.Attempt, "", null,
                "No memory store is available in this host."));
            return Task.CompletedTask;
        }

        try
        {
            var value = memory.Apply(
                run.WorkflowId, remember.Operation, remember.Query, remember.Record, remember.Limit,
                remember.RecordId, Now);
            Post(new RunInput.EffectFinished(Now, executionId, remember.Attempt, "", value, null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Post(new RunInput.EffectFinished(Now, executionId, remember.Attempt, "", null, ex.Message,
                retryable: ex is not ArgumentException));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The declared artifacts the step left behind, collected into this run's own
    /// artifacts folder; what was found comes back as the effect's value.
    /// </summary>
    private Task CollectAsync(RunCommand.CollectArtifacts collect)
    {
        var executionId = collect.Key.ExecId;
        if (_ports.Artifacts is not { } collector)
        {
            Post(new RunInput.EffectFinished(Now, executionId, collect.Attempt, "", null,
                "No artifact collector is available in this host."));
            return Task.CompletedTask;
        }

        try
        {
            var folder = System.IO.Path.Combine(_ports.Store.RunFolder(collect.Key.RunId), "artifacts");
            var value = collector.Collect(folder, collect.Sources);
            Post(new RunInput.EffectFinished(Now, executionId, collect.Attempt, "", value, null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                                  or System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            Post(new RunInput.EffectFinished(Now, executionId, collect.Attempt, "", null, ex.Message,
                retryable: true));
        }

        return Task.CompletedTask;
    }

    // --- timers ---------------------------------------------------------------------------

    private void Arm(RunTimer timer)
    {
        var remaining = timer.DueAt - Now;
        // A timer already due is never scheduled; it posts TimerDue at once, which also covers
        // timers overdue at startup.
        if (remaining <= TimeSpan.Zero)
        {
            Post(new RunInput.TimerDue(Now, timer.Id));
            return;
        }

        // Example: due in 100 days, the first wait is 40 days; on firing, Fire re-arms for the
        // remaining 60, then again for 20.
        var wait = remaining > MaxTimerSpan ? MaxTimerSpan : remaining;
        using (_timersGate.EnterScope())
        {
            // Re-arming replaces (a timer that moves later, after its question is answered).
            if (_timers.Remove(timer.Id, out var previous)) previous.Dispose();
            _armedTimers[timer.Id] = timer;
            // One-shot: the period is infinite, and each firing re-arms explicitly if needed.
            _timers[timer.Id] = _ports.Time.CreateTimer(_ => Fire(timer), null, wait, Timeout.InfiniteTimeSpan);
        }
    }

    private void Fire(RunTimer timer)
    {
        using (_timersGate.EnterScope())
        {
            // A timer that was disarmed or re-armed in the meantime says nothing.
            if (!_armedTimers.TryGetValue(timer.Id, out var armed) || !Equals(armed, timer)) return;
            _armedTimers.Remove(timer.Id);
            if (!_timers.Remove(timer.Id, out var timerHandle)) return;
            timerHandle.Dispose();
        }

        // Due-ness is recomputed from the clock, so a capped or early wake re-arms instead of
        // firing.
        if (timer.DueAt > Now)
        {
            // The wait was capped, or the host woke early; the timer is not due yet.
            Arm(timer);
            return;
        }

        Post(new RunInput.TimerDue(Now, timer.Id));
    }

    private void Disarm(string timerId)
    {
        using (_timersGate.EnterScope())
        {
            _armedTimers.Remove(timerId);
            if (_timers.Remove(timerId, out var timer)) timer.Dispose();
        }
    }

    private void Enter()
    {
        using (_idleGate.EnterScope()) _busy++;
    }

    private void Exit()
    {
        TaskCompletionSource? waiting = null;
        using (_idleGate.EnterScope())
        {
            // Only the transition to zero completes the waiter; a later Enter starts a fresh task,
            // so a caller of WhenIdleAsync is released once and never by work queued after it was
            // handed its task.
            if (--_busy == 0)
            {
                waiting = _idle;
                _idle = null;
            }
        }

        // Completed outside the gate, so continuations never run while the idle lock is held.
        waiting?.TrySetResult();
    }
}
