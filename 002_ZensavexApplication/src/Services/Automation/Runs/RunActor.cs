using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// One run, and the only thing that ever changes it.
///
/// Events, agent results, timers, approvals and receipts all arrive by <see cref="Post"/> and are handled one at a
/// time, in order, by <see cref="RunEngine.Step"/> — the engine decides, the actor acts. Execution never blocks: an
/// action that needs the outside world (a model, a workspace, a conversation post) runs in the background and comes
/// back as another input.
///
/// The mailbox is unbounded because agent work and conversation posts are background tasks that must never block
/// the engine.
/// </summary>
public sealed partial class RunActor : IAsyncDisposable
{
    // The model's answer to "which way should this be routed?"; the host is asked to enforce it, and this is read
    // again when it is taken up.
    internal const string RouterSchema =
        "{\"type\":\"object\",\"properties\":{\"route\":{\"type\":\"string\"},\"confidence\":{\"type\":\"number\"},\"reason\":{\"type\":\"string\"}},\"required\":[\"route\",\"confidence\",\"reason\"],\"additionalProperties\":false}";

    private sealed record Item(RunInput? Input, TaskCompletionSource<RunStepResult?>? Done, string? Effect = null,
        ArchiveRequest? Archive = null);

    // Archiving needs the mailbox drained first, so the archive is queued like anything else, with a record of
    // whether its topic was closed so that a run that comes back to life can have it reopened.
    private sealed record ArchiveRequest(bool TopicClosed);

    private static readonly TimeSpan MaxTimerSpan = TimeSpan.FromDays(40);

    private readonly RunEngine _engine;
    private readonly RunActorPorts _ports;
    private readonly IExternalEffectGate _effects;
    private readonly CancellationToken _lifetime;
    private readonly ILogger _logger;
    /// <summary>
    /// Only LoopAsync reads the channel, which allows the single-reader optimisation and keeps
    /// inputs in order.
    /// </summary>
    private readonly Channel<Item> _mailbox = Channel.CreateUnbounded<Item>(new UnboundedChannelOptions
    {
        SingleReader = true
    });

    private readonly Lock _timersGate = new();
    private readonly Dictionary<string, ITimer> _timers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RunTimer> _armedTimers = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _turns = new(StringComparer.Ordinal);
    private readonly Lock _effectsGate = new();
    private readonly Dictionary<string, int> _effectsInFlight = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _callsInFlight = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _turnsInFlight = new(StringComparer.Ordinal);
    private readonly Lock _idleGate = new();
    private readonly Lock _postGate = new();

    private int _busy;
    private TaskCompletionSource? _idle;
    private Task? _loop;
    /// <summary>
    /// Written by the loop and read by background tasks and public getters without a lock. Volatile
    /// makes every reader see the latest saved run.
    /// </summary>
    private volatile AutomationRun _run;
    private int _queued;
    private bool _retired;

    public RunActor(AutomationRun run, WorkflowGraph graph, RunEngine engine, RunActorPorts ports,
        CancellationToken appLifetime = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        _run = run;
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        ArgumentNullException.ThrowIfNull(ports);
        // With no gate supplied, the no-server gate is used, so _effects is never null.
        _effects = ports.ExternalEffects ?? NoServerExternalEffectGate.Instance;
        // Every conversation call made by this actor goes through the effect gate. Passing the
        // unwrapped ports.Conversation anywhere would bypass it.
        _ports = ports with { Conversation = ExternalEffectConversation.Wrap(ports.Conversation, _effects) };
        _lifetime = appLifetime;
        _logger = ports.Logger;
    }

    /// <summary>The run is saved.</summary>
    public event Action<AutomationRun>? Saved;

    /// <summary>
    /// The run is finished and the move to the archive was attempted. The bool is whether the move succeeded — when
    /// it did not, the run stays active, so that the next attempt can pick the archive up again.
    /// </summary>
    public event Action<AutomationRun, bool>? Archived;

    public string RunId => _run.Id;

    public AutomationRun Run => _run;

    public WorkflowGraph Graph => _graph;

    private readonly WorkflowGraph _graph;

    /// <summary>
    /// Start the mailbox and arm the timers of the run. The reconcile it needs (anything that was interrupted
    /// becomes an input) belongs to the caller, through <see cref="Recover"/>.
    /// </summary>
    public void Start()
    {
        // A second Start does nothing. Timers are armed only once, by the first call.
        if (_loop is not null)
        {
            return;
        }

        _loop = Task.Run(LoopAsync);
        foreach (var timer in _run.Timers)
        {
            // Timers are armed after the loop exists, because a past-due timer posts straight into
            // the mailbox.
            Arm(timer);
        }
    }

    /// <summary>
    /// What was still producing output when the host stopped or the run was brought back. An agent turn that was
    /// interrupted becomes an input — which either restarts it or stops, never silently; everything else simply
    /// starts again, because a dispatched request is not persisted and local bookkeeping ends at the restart.
    /// </summary>
    public void Recover(IReadOnlyList<InterruptedStep> interrupted)
    {
        ArgumentNullException.ThrowIfNull(interrupted);
        var now = _ports.Time.GetUtcNow();

        // A scheduled run that died before anything had started knew only the schedule's node for its trigger, so
        // the start the interruption stopped is finished here.
        if (_run.Executions.IsEmpty && _run.Tokens.IsEmpty && !_run.IsFinished &&
            _run.Trigger["scheduleNode"].AsText() is { } scheduleNodeId &&
            _run.CorrelationKeys.Any(key => key.StartsWith(ScheduleAutomationPoller.Prefix(_run.WorkflowId), StringComparison.Ordinal)))
        {
            Post(new RunInput.Start(now, scheduleNodeId, _run.Context.ConfirmStart));
            return;
        }

        foreach (var execution in _run.Executions)
        {
            if (execution.Status != ExecutionStatus.Running)
            {
                continue;
            }

            var node = _graph.FindNode(execution.NodeId);
            if (node is not { Type: WorkflowNodeType.Agent })
            {
                continue; // actions and waits are safe to just start again
            }

            // An agent turn this actor still has in flight is not interrupted.
            if (_turnsInFlight.ContainsKey(execution.Id)) { continue; }
            var key = _run.KeyOf(execution);
            // The session recorded by the interrupted-step list wins. The execution's own saved
            // session is the fallback, and null means the turn has no session to resume.
            var sessionId = interrupted.FirstOrDefault(i => i.Key == key)?.SessionId ?? execution.Agent?.SessionId;
            Post(new RunInput.AgentFinished(now, execution.Id, execution.Attempt,
                new AgentTurnResult(AgentTurnOutcome.Interrupted, sessionId, null, null, [],
                    "Zensavex was restarted while the agent worked.")));
        }

        if (_run.IsFinished)
        {
            // The run is captured once, so the archive works on the finished state even if _run
            // changes before the background task runs.
            var finished = _run;
            Background(() => ArchiveAsync(finished, finished.Status));
            return;
        }

        // Reached only for an unfinished run. The Reconcile input is queued after any Interrupted
        // results posted above.
        Post(new RunInput.Reconcile(now));
    }

    /// <summary>
    /// Re-ask anything that is still open but never reached its topic — a launch that died after logging an ask and
    /// before anything about it was sent. Does nothing when there is no conversation.
    /// </summary>
    public int RepostUnposted()
    {
        if (_ports.Conversation is null)
        {
            return 0;
        }
        var run = _run;
        if (run.IsFinished)
        {
            return 0;
        }

        var posted = 0;
        foreach (var question in run.Questions)
        {
            // Only questions still pending and never posted (no message id) are asked again.
            if (!question.IsPending || question.TelegramMessageId is not null)
            {
                continue;
            }
            var node = _graph.FindNode(question.NodeId);
            if (node is null || !Postable(question, node))
            {
                continue;
            }
            var ask = new RunCommand.Ask(question.Id, question.ExecId, RunStepContext.StageName(node));
            // Uses the same "ask:" key as Execute, so a repost cannot overlap an ask that is
            // already in flight for the same question.
            if (Once("ask:" + question.Id, () => AskAsync(ask, _run)))
            {
                posted++;
            }
        }
        return posted;
    }

    private bool Postable(RunQuestion question, WorkflowNode node)
    {
        if (!ExternalRunPolicy.PostsQuestion(_run, _graph, question.Kind, node))
        {
            return false;
        }

        // A human question is posted here when its node names no channels, or names telegram among them.
        if (question.Kind != "human")
        {
            return true;
        }
        var channels = node.GetList("channels");
        // Channel names are compared ordinally, so "Telegram" does not match.
        return channels.IsEmpty || channels.Contains("telegram", StringComparer.Ordinal);
    }

    /// <summary>
    /// Queue a fact about the world. Returns false only when the actor has already been retired behind an archived
    /// run; every ordinary input is accepted for processing in order.
    /// </summary>
    public bool Post(RunInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return Enqueue(new Item(input, null));
    }

    /// <summary>
    /// Queue an input and wait for the step it produced. Null when the run is already retired behind an archived
    /// file.
    /// </summary>
    public Task<RunStepResult?> SendAsync(RunInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Continuations run asynchronously, so a caller awaiting the step does not run its code on
        // the mailbox loop.
        var done = new TaskCompletionSource<RunStepResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Enqueue(new Item(input, done)))
        {
            // A retired actor completes the task with null at once, instead of leaving the caller
            // waiting.
            done.TrySetResult(null);
        }
        return done.Task;
    }

    /// <summary>Completes when nothing is being processed and nothing posted is waiting to be.</summary>
    public Task WhenIdleAsync()
    {
        lock (_idleGate)
        {
            if (_busy == 0)
            {
                return Task.CompletedTask;
            }
            // All callers waiting for idle share one completion source, which Exit replaces with
            // null once it has been signalled.
            _idle ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _idle.Task;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer lets the loop finish what is queued and exit. After that, every
        // Write fails.
        _mailbox.Writer.TryComplete();
        if (_loop is not null)
        {
            await _loop.ConfigureAwait(false);
        }
        lock (_timersGate)
        {
            foreach (var timer in _timers.Values)
            {
                timer.Dispose();
            }
            _timers.Clear();
        }
    }

    private bool Enqueue(Item item)
    {
        // Retirement and the retired actor's last post are both synchronized so that an input cannot be counted after
        // a pass believes the mailbox is empty, and cannot be lost after Post returns true.
        lock (_postGate)
        {
            if (_retired)
            {
                return false;
            }
            return Write(item);
        }
    }

    /// <summary>
    /// Enter it while the caller still counts itself running: a step that only reacts by starting work must not let
    /// "idle" name the instant between them, and the count is what a pass is waiting on before it concludes.
    /// </summary>
    private bool Write(Item item)
    {
        Enter();
        // The busy count is raised before the queued count and before the write, so neither "idle"
        // nor a pass checking _queued can see zero while an item is on its way into the mailbox.
        Interlocked.Increment(ref _queued);
        if (!_mailbox.Writer.TryWrite(item))
        {
            Interlocked.Decrement(ref _queued);
            Exit();
            return false;
        }
        return true;
    }

    private bool IsRetired
    {
        get
        {
            lock (_postGate)
            {
                return _retired;
            }
        }
    }

    private async Task LoopAsync()
    {
        await foreach (var item in _mailbox.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // Decremented as soon as an item is read, so _queued counts only items still waiting
            // behind the one being handled; ArchiveNow relies on this to tell whether anything
            // arrived after the archive request.
            Interlocked.Decrement(ref _queued);
            RunStepResult? result = null;
            try
            {
                if (item.Archive is { } archive)
                {
                    // Reached in mailbox order, so results queued ahead of the request are already
                    // saved. This is the non-drained case.
                    ArchiveNow(archive, drained: false);
                    continue;
                }
                if (item.Input is { } typed)
                {
                    // An outcome of an effect that may still be in flight reports under the latest attempt it was
                    // handed out for.
                    result = Process(item.Effect is { } key ? AttributedToNewest(typed, key) : typed, item.Effect);
                }
            }
            catch (Exception ex)
            {
                // The input is gone, but whatever waits on it (and the actor) does not have to be.
                _logger.LogError(ex, "Run {RunId}: an input could not be processed ({Input})", _run.Id,
                    item.Input?.GetType().Name ?? "archive");
            }
            finally
            {
                // The waiter always gets an answer, null when processing threw, and the busy count
                // always drops, whatever happened above.
                item.Done?.TrySetResult(result);
                Exit();
            }
        }
    }

    private RunStepResult Process(RunInput input, string? effect = null)
    {
        RunStepResult result;
        AutomationRun? saved;
        try
        {
            (result, saved) = StepAndSave(input);
        }
        finally
        {
            // Whatever the engine decided about the outcome, the effect's key is free again.
            if (effect is not null)
            {
                // Released in finally, so an engine or save failure still frees the key for a new
                // attempt.
                ReleaseEffect(effect);
            }
        }
        // An unsaved step, or one with no result, executes none of its commands, so nothing
        // external starts for a decision that was not stored.
        if (saved is null || result is null)
        {
            return result;
        }
        foreach (var command in result.Commands)
        {
            Execute(command, saved);
        }
        // The returned result carries the run as saved, which may differ from what the engine
        // produced (for example, when WithRules has updated its rules).
        return result with { Run = saved };
    }

    /// <summary>
    /// One engine step over the run (with its project's current rules), its journal appended and the new run saved.
    /// The saved run is null when the save failed; then the run stays as it was and nothing of the step is executed.
    /// </summary>
    private (RunStepResult Result, AutomationRun? Saved) StepAndSave(RunInput input)
    {
        var before = _run;
        var result = _engine.Step(WithRules(before), _graph, input);
        foreach (var entry in result.Journal)
        {
            _ports.Store.AppendJournal(before.Id, entry);
        }

        // An input the engine ignored leaves the very same run: there is nothing to store.
        if (ReferenceEquals(result.Run, before))
        {
            return (result, before);
        }

        var run = result.Run with { Revision = before.Revision + 1, UpdatedAt = _ports.Time.GetUtcNow() };
        if (!TrySave(run, out _))
        {
            return (result, null);
        }

        _run = run;
        RaiseSaved(run);
        return (result with { Run = run }, run);
    }

    /// <summary>
    /// Save the run; false when it could not be saved. A run that cannot be stored at all is reported through
    /// <paramref name="tooLarge"/>; an I/O failure is logged and the run stays as it was.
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
    /// The run, with its project's rules carried over when the project has changed them since the run was made.
    /// Nothing changed means the very same record comes back.
    /// </summary>
    private AutomationRun WithRules(AutomationRun run)
    {
        var rules = _ports.Rules.Read(run);
        if (rules is null)
        {
            return run;
        }
        var current = ProjectRulesStore.ToRunValue(rules.Rules);
        var target = run.Target as RunMap ?? RunValue.EmptyMap;
        // Comparing by value and returning the same instance lets a caller tell, by reference,
        // that nothing changed.
        return target["rules"].Equals(current) ? run : run with { Target = target.With("rules", current) };
    }

    private void RaiseSaved(AutomationRun run)
    {
        try
        {
            Saved?.Invoke(run);
        }
        catch (Exception ex)
        {
            // A broken listener must not undo what was already decided and saved.
            _logger.LogWarning(ex, "Run {RunId}: a saved-run listener failed", run.Id);
        }
    }

    private void Execute(RunCommand command, AutomationRun run)
    {
        switch (command)
        {
            case RunCommand.ArmTimer arm:
                Arm(arm.Timer);
                break;
            case RunCommand.CancelTimer cancel:
                Disarm(cancel.TimerId);
                break;
            case RunCommand.Ask ask:
                Once("ask:" + ask.QuestionId, () => AskAsync(ask, run));
                break;
            case RunCommand.MarkAnswered answered when _ports.Conversation is { } markers
                                                       && ExternalRunPolicy.ConversationEnabled(run, _graph)
                                                       && run.Questions.FirstOrDefault(q => q.Id == answered.QuestionId) is { } question:
                Background(() => markers.MarkAnsweredAsync(run, question, _lifetime));
                break;
            case RunCommand.Notify notify:
                Background(() => NotifyAsync(notify, run));
                break;
            case RunCommand.PrepareAgent prepare:
                Background(() => PrepareAsync(prepare, run));
                break;
            case RunCommand.StartAgent start:
                BackgroundTurn(start.Request, start.Attempt, null, null, start.Skills);
                break;
            case RunCommand.ResumeAgent resume:
                BackgroundTurn(resume.Request, resume.Attempt, resume.SessionId, resume.Message, resume.Skills);
                break;
            case RunCommand.InvokeAction act when ClaimEffect(act.EffectKey, act.Attempt):
                // One effect per key at a time; a later claim only raises the attempt its outcome reports under.
                Background(() => ActAsync(act, run));
                break;
            case RunCommand.ProbeExpectation probe:
                Background(() => ProbeAsync(probe.ExpectationId));
                break;
            case RunCommand.StopExecution { Key: var key } when _ports.Agents is { } agents && agents.IsRunning(key):
                Background(() => agents.StopAsync(key));
                break;
            case RunCommand.Archive archive:
                Background(() => ArchiveAsync(run, archive.Status));
                break;
            case RunCommand.ReopenConversation when _ports.Conversation is { } conversation
                                                    && ExternalRunPolicy.ConversationEnabled(run, _graph):
                Background(() => conversation.ReopenAsync(run, _lifetime));
                break;
            case RunCommand.Classify route:
                // The key includes the attempt, so a retry under a new attempt is not blocked by
                // an older call that is still running. A repeat of the same attempt is blocked.
                Once("classify:" + route.Key.ExecId + ":" + route.Attempt.ToString(CultureInfo.InvariantCulture),
                    () => ClassifyAsync(route));
                break;
            case RunCommand.ConfirmRules confirm:
                if (!_ports.Rules.Confirm(run, confirm.ActionKind, confirm.By, _ports.Time.GetUtcNow(), confirm.ExpectedHash))
                {
                    _logger.LogInformation(
                        "Run {RunId}: the rules of question {QuestionId} were not confirmed (changed since it was asked, or not writable)",
                        run.Id, confirm.QuestionId);
                }
                break;
            case RunCommand.EditRules edit:
                Background(() => EditRulesAsync(edit, run));
                break;
            case RunCommand.GrantTool grant when !_ports.Rules.Grant(run, grant.Tool):
                _logger.LogWarning("Run {RunId}: the grant of {Tool} could not be written", run.Id, grant.Tool);
                break;
            case RunCommand.Remember remember:
                Once("remember:" + remember.Key.ExecId + ":" + remember.Attempt.ToString(CultureInfo.InvariantCulture),
                    () => RememberAsync(remember, run));
                break;
            case RunCommand.CollectArtifacts collect:
                Once("collect:" + collect.Key.ExecId + ":" + collect.Attempt.ToString(CultureInfo.InvariantCulture),
                    () => CollectAsync(collect));
                break;
            // Anything else names a host this actor was given without one (no conversation, no agents...).
        }
    }

    /// <summary>A post, an agent turn — work whose answer arrives later and must not be issued twice meanwhile.</summary>
    private bool Once(string key, Func<Task> work)
    {
        // A key already present means the same work is in flight, and this request is dropped, not
        // queued.
        if (!_callsInFlight.TryAdd(key, 0))
        {
            return false;
        }
        Background(work, after: () =>
        {
            // The key is removed after the work finishes, whether it succeeded or failed, so the
            // same request can be made again later.
            _callsInFlight.TryRemove(key, out _);
        });
        return true;
    }

    /// <summary>
    /// Whether an effect for <paramref name="key"/> may be given to a background task now. The first claim on a key
    /// is this one; a later claim while it is in flight is not started, but its attempt is kept, and the outcome is
    /// reported under the newest one (<see cref="AttributedToNewest"/>).
    /// </summary>
    private bool ClaimEffect(string key, int attempt)
    {
        lock (_effectsGate)
        {
            if (_effectsInFlight.TryGetValue(key, out var newest))
            {
                // A later claim on a busy key never starts a second effect. It only raises the
                // recorded attempt. For example, attempt 1 in flight followed by a claim for
                // attempt 3 leaves 3 stored, and the outcome of the first call is reported as
                // attempt 3.
                _effectsInFlight[key] = Math.Max(newest, attempt);
                return false;
            }
            _effectsInFlight[key] = attempt;
            return true;
        }
    }

    private void ReleaseEffect(string key)
    {
        lock (_effectsGate)
        {
            // Removing the entry is what allows the next InvokeAction with this key to start a new
            // background call.
            _effectsInFlight.Remove(key);
        }
    }

    /// <summary>
    /// The same outcome, with its attempt number raised to the newest claim on its key, so that the engine, which
    /// ignores an outcome whose number is not the execution's current attempt, takes it up.
    /// </summary>
    private RunInput AttributedToNewest(RunInput input, string key)
    {
        int newest;
        lock (_effectsGate)
        {
            // With no claim recorded, the input keeps its own attempt number.
            if (!_effectsInFlight.TryGetValue(key, out newest))
            {
                return input;
            }
        }
        return input switch
        {
            RunInput.EffectFinished { Attempt: var a } effect when a < newest => effect with { Attempt = newest },
            RunInput.Gated { Attempt: var a } gated when a < newest => gated with { Attempt = newest },
            _ => input,
        };
    }

    /// <summary>
    /// Work that answers later: runs in the background, counted as busy while it is. A failure is logged, and
    /// <paramref name="after"/> runs either way.
    /// </summary>
    private void Background(Func<Task> work, Action? after = null)
    {
        // Counted as busy before the task is scheduled, so WhenIdleAsync cannot complete between
        // this call and the start of the work.
        Enter();
        _ = Task.Run(async () =>
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                // Shutting down; the work starts again when the actor does.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Run {RunId}: work outside the run failed", _run.Id);
            }
            finally
            {
                after?.Invoke();
                Exit();
            }
        });
    }

    private DateTimeOffset Now => _ports.Time.GetUtcNow();

    /// <summary>
    /// Ask the conversation. Where it went comes back as <see cref="RunInput.ConversationPosted" />.
    /// </summary>
    private async Task AskAsync(RunCommand.Ask ask, AutomationRun run)
    {
        if (_ports.Conversation is not { } conversation)
        {
            return;
        }
        var question = run.Questions.FirstOrDefault(q => q.Id == ask.QuestionId);
        if (question is null)
        {
            return;
        }
        var post = await conversation.AskAsync(run, question, ask.StageName, "ask:" + question.Id, _lifetime)
            .ConfigureAwait(false);
        // A post counts as done when it has either a message id or a topic. Otherwise only the
        // error is logged, and the question stays unposted for RepostUnposted.
        if (post.MessageId is not null || post.Topic is not null)
        {
            Post(new RunInput.ConversationPosted(Now, question.Id, post.MessageId, post.Topic));
        }
        else if (post.Error is { } error)
        {
            _logger.LogWarning("Run {RunId}: question {QuestionId} was not posted: {Error}", run.Id, question.Id, error);
        }
    }

    /// <summary>A notification step: one message, no answers expected.</summary>
    private async Task NotifyAsync(RunCommand.Notify notify, AutomationRun run)
    {
        if (_ports.Conversation is not { } conversation || !ExternalRunPolicy.ConversationEnabled(run, _graph))
        {
            return;
        }

        var post = await conversation.NotifyAsync(run, notify.Text, notify.DedupeKey, _lifetime).ConfigureAwait(false);
        // A notification only reports back when it produced a topic. Its message id is passed
        // along but is not required.
        if (post.Topic is not null)
        {
            Post(new RunInput.ConversationPosted(Now, null, post.MessageId, post.Topic));
        }
    }

    /// <summary>
    /// Move a run that is over out of the live store. When the move fails the run stays active, and the next launch
    /// tries again.
    /// </summary>
    private async Task ArchiveAsync(AutomationRun run, RunStatus status)
    {
        // A completed run's topic is closed with its summary before the move, because once the run is archived it is
        // no longer here to send anything from; a run that failed or was cancelled keeps its topic open.
        // The attempt remembers whether it tried to close the topic, so that a run that comes back to life can have
        // it reopened. The archive itself goes through the queue, so that it follows the results ahead of it.
        var closed = false;
        // The topic is closed only for a completed run whose conversation is enabled. closed is
        // set before trying, so a close that threw is still reopened if the run comes back.
        if (status == RunStatus.Completed && _ports.Conversation is { } conversation
            && ExternalRunPolicy.ConversationEnabled(run, _graph))
        {
            closed = true;
            // A close that throws or times out must not keep the run out of the archive.
            try
            {
                await conversation.CloseAsync(run, SummaryOf(run, _graph, _engine.Texts), CloseKeyOf(run), _lifetime)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Run {RunId}: its topic was not closed", run.Id);
            }
        }

        var request = new ArchiveRequest(closed);
        // Enqueue fails either because the actor is retired, in which case nothing is left to do,
        // or because the mailbox is closed by DisposeAsync. Only in the second case is the archive
        // done here, after the loop has ended.
        if (!Enqueue(new Item(null, null, Archive: request)) && !IsRetired)
        {
            // The actor was not accepting mailbox work. A retired actor has either archived the same run already or
            // has a durable finished journal that the next launch will archive.
            await ArchiveWhenStoppedAsync(request).ConfigureAwait(false);
        }
    }

    private async Task ArchiveWhenStoppedAsync(ArchiveRequest request)
    {
        var loop = _loop;
        if (loop is not null)
        {
            // Waiting for the loop makes sure every item already read has been handled and saved
            // before the run is removed from the live store.
            await loop.ConfigureAwait(false);
        }
        ArchiveNow(request, drained: true);
    }

    private void ArchiveNow(ArchiveRequest request, bool drained)
    {
        var run = _run;
        if (!run.IsFinished)
        {
            // A step that raced the archive left the run alive again; only the close it had already done remains to be
            // undone.
            if (request.TopicClosed && _ports.Conversation is { } conversation)
            {
                Background(() => conversation.ReopenAsync(run, _lifetime));
            }
            return;
        }

        lock (_postGate)
        {
            if (_retired)
            {
                return;
            }
            // A non-drained archive has been processed in mailbox order, so ordinary results ahead of it are already
            // saved. Anything queued since then must be handled ahead of the removal, so the archive goes to the back
            // of the mailbox again, with a waiter so that shutdown cannot lose the move.
            if (!drained && Volatile.Read(ref _queued) > 0)
            {
                // Write fails only when the mailbox writer is complete, meaning the actor is being
                // disposed. The waiter then lets the loop finish and archives from a drained
                // state, so the move is not lost.
                if (!Write(new Item(null, null, Archive: request)))
                {
                    Background(() => ArchiveWhenStoppedAsync(request));
                }
                return;
            }
            var archived = false;
            try
            {
                if (run.External is { Test: false })
                {
                    // The ledger entry goes before the file does.
                    _ports.ExternalRuns?.RecordFinished(run);
                }
                archived = _ports.Store.Archive(run.Id);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _logger.LogWarning(ex, "Run {RunId} could not be archived; it stays active", run.Id);
            }
            // Retired only when the store reports the move succeeded. A failed archive leaves the
            // actor accepting input so a later attempt can archive the run again.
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
    }

    /// <summary>The run's closing line: its subject, its status and its links.</summary>
    public static string SummaryOf(AutomationRun run, WorkflowGraph graph, RunTexts texts)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(texts);
        // For example, key "ABC-1" with title "Fix login" gives "ABC-1 · Fix login". A blank title
        // gives just the key, and a run with no subject falls back to the graph name, then the
        // workflow id.
        var subject = run.Subject is { } s
            ? (string.IsNullOrWhiteSpace(s.Title) ? s.Key : s.Key + " · " + s.Title)
            : graph.Name ?? run.WorkflowId;
        var links = run.Links.PullRequests.Select(p => p.Url).Concat(run.Links.Other.Select(o => o.Url)).ToList();
        // The status is given camel-cased, for example Completed becomes "completed".
        return texts.Summary(subject, JsonNamingPolicy.CamelCase.ConvertName(run.Status.ToString()), links);
    }

    /// <summary>The topic's close is keyed to the run and the cycle: repost-safe, but there again next round.</summary>
    public static string CloseKeyOf(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // For example, run "r1" in cycle 2 gives "close:r1:2". A run that comes back in cycle 3
        // gets a new key and can be closed again.
        return $"close:{run.Id}:{run.Context.Cycle.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Get an agent ready to run: its working directory and its session scope, or finish the attempt with the
    /// reason it cannot happen.
    /// </summary>
    private async Task PrepareAsync(RunCommand.PrepareAgent prepare, AutomationRun run)
    {
        var executionId = prepare.Key.ExecId;

        // An external run is held to narrower ground before an agent is prepared at all.
        if (ExternalRunPolicy.RefuseAgent(run, prepare.Harness, prepare.Permissions, _ports.SandboxAvailable) is { } refusal)
        {
            Post(new RunInput.AgentPrepared(Now, executionId, prepare.Attempt, null, null, refusal.Detail, refusal.Error));
            return;
        }

        // An agent with full access is asked about through the rules gate first.
        if (string.Equals(prepare.Permissions, "fullAccess", StringComparison.Ordinal)
            && _ports.Rules.Check(run, "agent.fullAccess", _engine.Texts) is RuleGateVerdict.Ask ask)
        {
            Post(Gated(executionId, prepare.Attempt, "agent.fullAccess", ask));
            return;
        }

        RunWorkspace? lease = null;
        string worktreePath;
        // A worktree the step already names is used as it is.
        if (prepare.ReuseWorktreePath is { } taskWorktree)
        {
            worktreePath = taskWorktree;
        }
        else if (prepare.WorktreeMode == "scratch")
        {
            try
            {
                worktreePath = Path.Combine(_ports.Store.EnsureExecFolder(prepare.Key), "scratch");
                RunFiles.CreatePrivateDirectory(worktreePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Post(new RunInput.AgentPrepared(Now, executionId, prepare.Attempt, null, null,
                    "Zensavex could not prepare the scratch directory."));
                return;
            }
        }
        else
        {
            if (_ports.Workspaces is not { } workspaces || prepare.Repository is not { } repository)
            {
                var reason = _ports.Workspaces is null
                    ? "No workspace service is available to run the agent in."
                    : "The agent has no repository to work in.";
                Post(new RunInput.AgentPrepared(Now, executionId, prepare.Attempt, null, null, reason));
                return;
            }
            try
            {
                // Not cancelled by shutdown: a workspace that is being prepared is finished, not
                // left half-made.
                lease = await workspaces.EnsureAsync(run, repository, prepare.Branch, prepare.WorktreeMode,
                        prepare.Harness, executionId, CancellationToken.None)
                    .ConfigureAwait(false);
                worktreePath = lease.WorktreePath;
            }
            catch (Exception ex)
            {
                Post(new RunInput.AgentPrepared(Now, executionId, prepare.Attempt, null, null,
                    $"The workspace for “{repository}” could not be prepared: {ex.Message}"));
                return;
            }
        }

        // 16 random bytes give a fresh 32-character lowercase hex scope for each prepared attempt.
        var scopeId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var agent = new RunAgentState(prepare.Harness, null, prepare.Profile, prepare.Effort, worktreePath,
            scopeId, prepare.Model);
        Post(new RunInput.AgentPrepared(Now, executionId, prepare.Attempt, agent, lease));
    }

    private void BackgroundTurn(AgentStepRequest request, int attempt, string? session, string? message,
        ImmutableArray<string> skills)
    {
        var execId = request.Key.ExecId;
        // Held from hand-out to outcome: a host recovering a run must be able to tell the turn was still running.
        _turnsInFlight[execId] = 0;
        Background(() => TurnAsync(WithSkills(request, skills), attempt, session, message), after: () =>
        {
            _turnsInFlight.TryRemove(execId, out _);
        });
    }

    /// <summary>
    /// The run's picked skills, materialised against this runner's harness and handed to it as a plugin directory
    /// or inline skills.
    /// </summary>
    private AgentStepRequest WithSkills(AgentStepRequest request, ImmutableArray<string> skills)
    {
        if (skills.IsDefaultOrEmpty)
        {
            // Covers both a default (uninitialised) array and an empty one.
            return request;
        }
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
            {
                // Lets the operator see which selected skill did not materialise instead of launching without it unseen.
                _logger.LogWarning("Run {RunId}: {Exec} asks for skills Zensavex does not have: {Missing}",
                    _run.Id, request.Key.ExecId, string.Join(", ", material.Missing));
            }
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

    // One turn at a time per agent: a second turn of the same execution waits its turn rather than starting beside it.
    private async Task TurnAsync(AgentStepRequest request, int attempt, string? session, string? message)
    {
        var executionId = request.Key.ExecId;
        if (_ports.Agents is not { } agents)
        {
            Post(new RunInput.AgentFinished(Now, executionId, attempt,
                new AgentTurnResult(AgentTurnOutcome.Failed, session, null, null, [], "No agent runner is available in this host.")));
            return;
        }
        // One semaphore per execution id, created on first use and reused by every later turn of
        // that execution.
        var gate = _turns.GetOrAdd(executionId, _ => new SemaphoreSlim(1, 1));
        // Waiting is cancelled by the app lifetime. The resulting OperationCanceledException is
        // treated by Background as shutdown, and the turn is not reported.
        await gate.WaitAsync(_lifetime).ConfigureAwait(false);
        try
        {
            // The project's grants are added for a run that is not external.
            var grants = ExternalRunPolicy.IsExternal(_run) ? ImmutableArray<string>.Empty : _ports.Rules.GrantsOf(_run);
            if (!grants.IsEmpty)
            {
                request = request with
                {
                    GrantedTools = [.. request.GrantedTools.Concat(grants).Distinct(StringComparer.Ordinal)]
                };
            }
            // The run's origin has the last word, after the project's grants.
            request = ExternalRunPolicy.Apply(request, _run);
            // The last gate before the model: when the server refuses, the turn is not launched and the run stops.
            if (!await MayMakeAsync(ExternalEffect.Model).ConfigureAwait(false))
            {
                return;
            }
            AgentTurnResult result;
            try
            {
                // Resume first, so that a runner that still holds the session keeps it.
                result = session is null
                    ? await agents.StartAsync(request, _lifetime).ConfigureAwait(false)
                    : await agents.ResumeAsync(request, session, message ?? _engine.Texts.AgentRestart, _lifetime)
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                throw; // shutting down; the turn starts again when the host comes back
            }
            catch (Exception ex)
            {
                // A turn that cannot be launched is the turn that failed, said in its own words.
                result = new AgentTurnResult(AgentTurnOutcome.Failed, session, null, null, [], ex.Message);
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
            // Every effect leaves the mailbox with a fact. An accepted fact leaves its key claimed until the engine
            // applies it; only a host that did not accept the handler releases it here for the next attempt.
            if (outcome is null || !Enqueue(new Item(outcome, null, invoke.EffectKey)))
            {
                ReleaseEffect(invoke.EffectKey);
            }
        }
    }

    private async Task<RunInput> OutcomeOfAsync(RunCommand.InvokeAction invoke, AutomationRun run)
    {
        var execId = invoke.Key.ExecId;
        var action = Resolve(invoke.Uses);
        if (action is null)
        {
            return new RunInput.EffectFinished(Now, execId, invoke.Attempt, invoke.EffectKey, null,
                $"No action “{invoke.Uses}” is registered in this version of Zensavex.", false);
        }

        // An external run does not do what a local one may be trusted with — refused before the rules gate, so
        // answering the question cannot get past it.
        if (ExternalRunPolicy.RefuseAction(run, invoke.Uses) is { } action_refusal)
        {
            return new RunInput.EffectFinished(Now, execId, invoke.Attempt, invoke.EffectKey, null, action_refusal, false);
        }

        // A writing action waits for its rules' approval first.
        if (action.Info.Writes && _ports.Rules.Check(run, action.Uses, _engine.Texts) is RuleGateVerdict.Ask rulesAsk)
        {
            return Gated(execId, invoke.Attempt, action.Uses, rulesAsk);
        }

        var request = new ActionRequest(invoke.Key, run, invoke.NodeId, invoke.Uses, invoke.Connection,
            invoke.With, invoke.EffectKey, invoke.Marker);

        // The re-delivery path of an action with a cheaper remote check: did a copy made under this marker already
        // land? When it says yes, the first copy stays the only one.
        if (invoke.ProbeFirst)
        {
            RunValue? already;
            try
            {
                already = await action.ProbeAsync(request, _lifetime).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !_lifetime.IsCancellationRequested)
            {
                return new RunInput.EffectFinished(Now, execId, invoke.Attempt, invoke.EffectKey, null,
                    $"Could not tell whether “{invoke.Uses}” already happened: {ex.Message}", true);
            }
            // A non-null probe result counts as the action's result, and the action is not
            // executed again.
            if (already is not null)
            {
                return new RunInput.EffectFinished(Now, execId, invoke.Attempt, invoke.EffectKey, already, null, false);
            }
        }

        // An action that does not check its own effects asks the server before it acts.
        if (!action.Info.ChecksOwnEffects && !await MayMakeAsync(ExternalEffect.Action).ConfigureAwait(false))
        {
            return new RunInput.EffectFinished(Now, execId, invoke.Attempt, invoke.EffectKey, null,
                $"The Zensavex server no longer lets this run act: “{invoke.Uses}” was not made.", false);
        }

        try
        {
            // Deliberately not tied to the app lifetime: once an action starts, shutdown does not
            // cancel it, so its result can still be recorded.
            var result = await action.ExecuteAsync(request, CancellationToken.None).ConfigureAwait(false);
            return new RunInput.EffectFinished(Now, execId, invoke.Attempt, invoke.EffectKey, result, null, false);
        }
        catch (ExternalEffectRefusedException refused)
        {
            // The server withdrew its permission while the effect was being made: the run does not go on spending
            // more — same as the gate refusing before it starts (MayMakeAsync).
            StopRefused(refused.Reason);
            return new RunInput.EffectFinished(Now, execId, invoke.Attempt, invoke.EffectKey, null, refused.Message, false);
        }
        catch (Exception ex)
        {
            return new RunInput.EffectFinished(Now, execId, invoke.Attempt, invoke.EffectKey, null, ex.Message,
                IsRetryable(ex));
        }
    }

    /// <summary>A refusal by the server cancels the run.</summary>
    private void StopRefused(string reason)
    {
        // Cancellation is a posted input like any other, so it is ordered after whatever is
        // already in the mailbox.
        Post(new RunInput.Cancel(Now, "external.revoked: " + reason));
    }

    private async Task<bool> MayMakeAsync(ExternalEffect effect)
    {
        var run = _run;
        // Only delivery runs ask the server. Every other run is allowed without a call.
        if (!ExternalRunPolicy.IsDelivery(run))
        {
            return true;
        }
        var decision = await _effects.AuthorizeAsync(run, effect, _lifetime).ConfigureAwait(false);
        if (decision.Allowed)
        {
            return true;
        }
        _logger.LogWarning("Run {RunId}: the Zensavex server refused its {Effect} ({Reason}); the run stops",
            run.Id, effect, decision.Reason);
        // A refusal without a reason is still cancelled, with "refused" as the reason.
        StopRefused(decision.Reason ?? "refused");
        return false;
    }

    /// <summary>
    /// The input a step that wants the user's approval becomes: the wording (which is what was judged) and a hash of
    /// it, which is what the eventual answer must name — see <see cref="RunInput.Gated.Hash"/>.
    /// </summary>
    private RunInput.Gated Gated(string execId, int attempt, string actionKind, RuleGateVerdict.Ask ask) =>
        new(Now, execId, attempt, actionKind, ask.Text, ProjectRulesStore.HashOf(ask.Proposed.Rules));

    private IRunAction? Resolve(string uses) =>
        _ports.Actions.FirstOrDefault(a => string.Equals(a.Uses, uses, StringComparison.Ordinal))
        ?? _ports.Actions.FirstOrDefault(a => a.Info.Aliases.Contains(uses, StringComparer.Ordinal))
        ?? _ports.FindAction?.Invoke(uses);

    /// <summary>
    /// Rate limits and unknown failures may be retried. Write failures and argument, unsupported or
    /// invalid-operation errors are treated as final.
    /// </summary>
    private static bool IsRetryable(Exception ex) => ex switch
    {
        ProviderRateLimitedException => true,
        ProviderWriteException => false,
        ArgumentException or NotSupportedException or InvalidOperationException => false,
        _ => true
    };

    /// <summary>
    /// Ask a probe whether an expectation is met; what it saw comes back as an input.
    /// </summary>
    private async Task ProbeAsync(string expectationId)
    {
        var run = _run;
        var expectation = run.Expectations.FirstOrDefault(x => x.Id == expectationId);
        if (expectation is null)
        {
            // An expectation that is already gone, or one no probe handles, ends quietly without
            // an input.
            return;
        }
        var probe = _ports.Probes.FirstOrDefault(p => p.Handles(expectation.Event));
        if (probe is null)
        {
            return;
        }
        ProbeResult result;
        try
        {
            result = await probe.ProbeAsync(run, expectation, _lifetime).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_lifetime.IsCancellationRequested)
        {
            _logger.LogInformation(ex, "Run {RunId}: probing {Event} failed", run.Id, expectation.Event);
            return;
        }
        // A probe that saw nothing, set no baseline and is not satisfied posts no input.
        if (result.Satisfied || result.Baseline is not null || !result.Seen.IsEmpty)
        {
            Post(new RunInput.ExpectationProbed(Now, expectationId, result));
        }
    }

    private async Task ClassifyAsync(RunCommand.Classify classify)
    {
        var executionId = classify.Key.ExecId;
        // A model port without an available engine counts as no model.
        if (_ports.Model is not { AvailableEngine: not null } model)
        {
            Post(new RunInput.Classified(Now, executionId, classify.Attempt, null, 0,
                null, "No model is available to route (Claude Code or Codex is needed)."));
            return;
        }

        // Model execution is an agent execution: a non-local run does not send its input to a model it may not
        // use — the same refusal PrepareAsync applies.
        var external = _run.External is not null;
        // Only an external run names a harness, defaulting to "claude" when the command names none
        // or only whitespace. A local run passes null.
        var harness = external
            ? (string.IsNullOrWhiteSpace(classify.Harness) ? "claude" : classify.Harness.Trim())
            : null;
        if (external && ExternalRunPolicy.RefuseAgent(_run, harness, "readOnly",
                _ports.SandboxAvailable) is { } refused)
        {
            Post(new RunInput.Classified(Now, executionId, classify.Attempt, null, 0, null, refused.Detail));
            return;
        }

        // The answer is paid for like any other model effect.
        if (!await MayMakeAsync(ExternalEffect.Model).ConfigureAwait(false))
        {
            return;
        }

        var text = string.Join("\n", classify.Routes.Select(r =>
            string.IsNullOrWhiteSpace(r.Description) ? "- " + r.Key : "- " + r.Key + ": " + r.Description));
        var system = "You route one input of a Zensavex workflow. Pick exactly one route key from the list, copied verbatim, with your confidence from 0 to 1 and one short reason. If none fits, pick the closest with a low confidence.";
        var request = new HeadlessModelRequest(
            system,
            "Routes:\n" + text + "\n\nInput:\n" + classify.Input,
            // Enforced by the runner when it offers that; the answer is still read defensively below.
            RouterSchema, TimeSpan.FromMinutes(2), "router",
            external, harness, null);
        var response = await model.AskAsync(request, _lifetime).ConfigureAwait(false);
        // A failure, or a success with no JSON, is reported with the runner's detail when it has
        // one, otherwise with the failure kind.
        if (response.Failure != HeadlessModelFailure.None || response.Json is null)
        {
            Post(new RunInput.Classified(Now, executionId, classify.Attempt, null, 0, null,
                response.Detail ?? $"The model gave no answer ({response.Failure})."));
            return;
        }
        try
        {
            using var doc = JsonDocument.Parse(response.Json);
            var root = doc.RootElement;
            // Each field is read on its own. A missing or wrongly typed field becomes null, or 0
            // for confidence, instead of failing the whole answer.
            var route = root.TryGetProperty("route", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            var confidence = root.TryGetProperty("confidence", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : 0;
            var reason = root.TryGetProperty("reason", out var rr) && rr.ValueKind == JsonValueKind.String ? rr.GetString() : null;
            Post(new RunInput.Classified(Now, executionId, classify.Attempt, route, confidence, reason, null));
        }
        catch (JsonException ex)
        {
            Post(new RunInput.Classified(Now, executionId, classify.Attempt, null, 0, null,
                "The model's answer is not JSON: " + ex.Message));
        }
    }

    /// <summary>
    /// Edit the project's rules from a question's answer and re-ask the same gate, which now judges what was just
    /// written. A failed or refused edit is shown along with the rules as they still are (and judged) — the question
    /// is never dropped silently.
    /// </summary>
    private async Task EditRulesAsync(RunCommand.EditRules edit, AutomationRun run)
    {
        string? feedback = null;
        if (_ports.RuleEditor is not { } editor)
        {
            feedback = "No rule editor is available; confirm the rules as shown or stop.";
        }
        else
        {
            // With no stored rules, the edit starts from an empty body.
            var current = _ports.Rules.Read(run)?.Rules ?? ProjectRuleBody.Empty;
            var edited = await editor.ApplyAsync(current, edit.Correction, _engine.Language, _lifetime).ConfigureAwait(false);
            if (edited.Body is not null)
            {
                feedback = _ports.Rules.Replace(run, edited.Body)
                    ? edited.Summary
                    : "The corrected rules could not be written.";
            }
            else
            {
                feedback = edited.Error ?? edited.Summary;
            }
        }
        // Re-judged against _run, not the captured run, so the check sees the state as it is now.
        if (_ports.Rules.Check(_run, edit.ActionKind, _engine.Texts) is RuleGateVerdict.Ask reask)
        {
            var text = string.IsNullOrWhiteSpace(feedback)
                ? reask.Text
                : feedback.Trim() + "\n\n" + reask.Text;
            // The feedback goes above the gate's own wording. The hash still comes from the new
            // proposal, so an answer must name what is asked now.
            Post(Gated(edit.Key.ExecId, edit.Attempt, edit.ActionKind, reask) with { Text = text });
        }
        else
        {
            // The (re-)judged proposal needs nothing anymore; the run's own routing takes over — except that the edit
            // may have added exactly what was refused, and then the action applies without asking again.
            Post(new RunInput.Gated(Now, edit.Key.ExecId, edit.Attempt, edit.ActionKind, string.Empty, null));
        }
    }

    /// <summary>
    /// Apply one memory operation against the workflow's memory and hand back its result. An I/O failure may be
    /// retried; a program error (<see cref="ArgumentException"/>) is not.
    /// </summary>
    private Task RememberAsync(RunCommand.Remember remember, AutomationRun run)
    {
        var executionId = remember.Key.ExecId;
        if (_ports.Memory is not { } memory)
        {
            // Memory and artifact outcomes use an empty effect key and are posted directly, so no
            // effect claim is held or released for them.
            Post(new RunInput.EffectFinished(Now, executionId, remember.Attempt, string.Empty, null,
                "No memory store is available in this host.", false));
            return Task.CompletedTask;
        }
        try
        {
            var result = memory.Apply(run.WorkflowId, remember.Operation, remember.Query, remember.Record,
                remember.Limit, remember.RecordId, Now);
            Post(new RunInput.EffectFinished(Now, executionId, remember.Attempt, string.Empty, result, null, false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Post(new RunInput.EffectFinished(Now, executionId, remember.Attempt, string.Empty, null, ex.Message,
                ex is not ArgumentException));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gather a step's artifacts into the run's artifact folder and hand back what was found. A failure (the folder
    /// cannot be written, a pattern that times out) is reported as retryable.
    /// </summary>
    private Task CollectAsync(RunCommand.CollectArtifacts collect)
    {
        var executionId = collect.Key.ExecId;
        if (_ports.Artifacts is not { } artifacts)
        {
            Post(new RunInput.EffectFinished(Now, executionId, collect.Attempt, string.Empty, null,
                "No artifact collector is available in this host.", false));
            return Task.CompletedTask;
        }
        try
        {
            var store = _ports.Store;
            var folder = Path.Combine(store.RunFolder(collect.Key.RunId), "artifacts");
            var result = artifacts.Collect(folder, collect.Sources);
            Post(new RunInput.EffectFinished(Now, executionId, collect.Attempt, string.Empty, result, null, false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or RegexMatchTimeoutException)
        {
            // Every caught failure here, ArgumentException included, is reported as retryable.
            Post(new RunInput.EffectFinished(Now, executionId, collect.Attempt, string.Empty, null, ex.Message, true));
        }
        return Task.CompletedTask;
    }

    /// <summary>(Re)arm a timer the run owns; a past-due timer posts at once.</summary>
    private void Arm(RunTimer timer)
    {
        var delay = timer.DueAt - Now;
        // A timer already due, for example one restored by Start after a restart, posts
        // immediately instead of being scheduled.
        if (delay <= TimeSpan.Zero)
        {
            Post(new RunInput.TimerDue(Now, timer.Id));
            return;
        }

        // Long waits are cut short and re-armed on the way to firing (see Fire).
        var wait = delay > MaxTimerSpan ? MaxTimerSpan : delay;
        lock (_timersGate)
        {
            if (_timers.Remove(timer.Id, out var previous))
            {
                previous.Dispose();
            }
            _armedTimers[timer.Id] = timer;
            // A one-shot timer (infinite period). Any earlier timer with the same id is disposed
            // first, so each id has at most one live timer.
            _timers[timer.Id] = _ports.Time.CreateTimer(_ => Fire(timer), null, wait, Timeout.InfiniteTimeSpan);
        }
    }

    private void Fire(RunTimer timer)
    {
        lock (_timersGate)
        {
            // Taking the timer out of the table is what decides that this firing counts. A Disarm
            // that got there first leaves nothing to remove, and a re-arm leaves another timer in
            // its place; either way the firing is dropped.
            if (_armedTimers.TryGetValue(timer.Id, out var armed) && Equals(armed, timer)
                && _armedTimers.Remove(timer.Id) && _timers.Remove(timer.Id, out var firing))
            {
                firing.Dispose();
            }
            else
            {
                return; // cancelled in the meantime
            }
        }
        // Reached early only when the wait was capped, or the clock is behind the due time, so the
        // remainder is armed again.
        if (timer.DueAt > Now)
        {
            Arm(timer); // sleep longer (a capped timer)
        }
        else
        {
            Post(new RunInput.TimerDue(Now, timer.Id));
        }
    }

    private void Disarm(string timerId)
    {
        lock (_timersGate)
        {
            _armedTimers.Remove(timerId);
            if (_timers.Remove(timerId, out var timer))
            {
                timer.Dispose();
            }
        }
    }

    private void Enter()
    {
        lock (_idleGate)
        {
            _busy++;
        }
    }

    private void Exit()
    {
        // The waiters are released outside the lock, so code they run cannot re-enter _idleGate
        // while it is held.
        TaskCompletionSource? toSignal = null;
        lock (_idleGate)
        {
            if (--_busy == 0)
            {
                toSignal = _idle;
                _idle = null;
            }
        }
        toSignal?.TrySetResult();
    }
}
