using System.Collections.Concurrent;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Microsoft.Extensions.Logging;
using AutomationRun = Zensavex.Application.Dto.Automation.Runs.AutomationRun;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The lifecycle of live run actors: one actor per non-archived run, the run index that claims each
/// key through a live run, the reconcile sweep, and the load and create and reactivate paths.
/// </summary>
/// <remarks>
/// <para>The index holds the keys of the runs that are alive; reactivation does not take a key back
/// from the run that holds it, so a key another run claimed in the meantime is only logged.</para>
/// </remarks>
public sealed class RunActorRegistry : IAsyncDisposable
{
    private readonly IRunStore _store;
    private readonly RunIndex _index;
    private readonly RunEngine _engine;
    private readonly RunActorPorts _ports;
    private readonly ILogger _logger;
    private readonly CancellationToken _lifetime;
    private readonly ConcurrentDictionary<string, RunActor> _actors = new(StringComparer.Ordinal);
    private readonly ConcurrentBag<Task> _disposals = new();

    public RunActorRegistry(IRunStore store,
        RunIndex index,
        RunEngine engine,
        RunActorPorts ports,
        ILogger? logger = null,
        CancellationToken appLifetime = default)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _ports = ports ?? throw new ArgumentNullException(nameof(ports));
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _lifetime = appLifetime;
    }

    /// <summary>
    /// A run changed and was saved by its actor.
    /// </summary>
    public event Action<AutomationRun>? RunChanged;

    /// <summary>The clock the actors write with.</summary>
    public TimeProvider Time => _ports.Time;

    /// <summary>The actors that are alive.</summary>
    public IReadOnlyList<RunActor> Actors => _actors.Values.ToArray();

    /// <summary>The actor of a run, or null when there is none.</summary>
    public RunActor? Find(string runId) => this._actors.TryGetValue(runId, out var actor) ? actor : null;

    /// <summary>
    /// Load every run that is not archived at startup.
    /// </summary>
    /// <remarks>
    /// A run without a readable pinned workflow is logged and left as it is rather than archived.
    /// A run whose key an older run holds is logged.
    /// </remarks>
    /// <param name="interrupted">The steps the interrupted-step recovery found work for.</param>
    /// <param name="ct">Cancellation when the load is stopped.</param>
    /// <returns>The number of actors that started.</returns>
    public async Task<int> LoadAsync(IReadOnlyList<InterruptedStep> interrupted, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(interrupted);

        var runs = await _store.LoadActiveAsync(ct).ConfigureAwait(false);
        var loaded = new List<(AutomationRun Run, WorkflowGraph Graph)>();
        var unloaded = new List<AutomationRun>();
        foreach (var run in runs)
        {
            // A run that already has an actor is skipped, because Attach would replace the live
            // actor with a second one for the same id.
            if (this._actors.ContainsKey(run.Id))
            {
                continue;
            }

            var graph = await ReadGraphAsync(run.Id, ct).ConfigureAwait(false);
            if (graph is null)
            {
                // A run with no readable graph gets no actor, but it still goes into the index
                // rebuild below, so its keys stay claimed.
                unloaded.Add(run);
            }
            else
            {
                loaded.Add((run, graph));
            }
        }

        // Rebuild before any actor starts: until the index contains the runs, the first queue step
        // of a run this same pass starts would find its own key free and claim it.
        foreach (var (key, otherRunId) in this._index.Rebuild(loaded.Select(l => l.Run).Concat(unloaded).Concat(this._actors.Values.Select(a => a.Run))))
        {
            this._logger.LogWarning("Run {RunId} lost the key {Key} to an older run", otherRunId, key);
        }

        foreach (var (run, graph) in loaded)
        {
            var attached = Attach(run, graph);
            attached.Start();
            attached.Recover(interrupted);
        }

        // Only runs that got an actor are counted. Runs left unloaded are not.
        return loaded.Count;
    }

    /// <summary>
    /// Create the actor of a run that was just posted.
    /// </summary>
    public RunActor Create(AutomationRun run, LibraryWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(workflow);

        // The pin is durable before the actor exists.
        this._store.PinWorkflow(run.Id, workflow.Text);
        this._store.Save(run);
        this._index.Index(run);
        var actor = Attach(run, workflow.Graph);
        actor.Start();
        this.RaiseChanged(run);

        return actor;
    }

    /// <summary>
    /// Reopen an archived run through the store.
    /// </summary>
    public async Task<RunActor?> ReactivateAsync(string runId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(runId);

        // A live run is returned as it is. The store is not touched, so reactivating twice is
        // harmless.
        var live = this.Find(runId);
        if (live is not null)
        {
            return live;
        }

        if (!this._store.Reactivate(runId))
        {
            return null;
        }

        var run = await this._store.ReadAsync(runId, ct).ConfigureAwait(false);
        var graph = run is null ? null : await this.ReadGraphAsync(runId, ct).ConfigureAwait(false);
        if (run is null || graph is null)
        {
            // An active run with no readable pinned graph cannot be opened.
            this._store.Archive(runId);
            return null;
        }

        foreach (var key in this._index.Index(run))
        {
            this._logger.LogWarning("Reopened run {RunId} found its key {Key} taken by another run", runId, key);
        }

        var actor = Attach(run, graph);
        actor.Start();

        return actor;
    }

    /// <summary>
    /// Post a reconcile to every actor whose run is not finished.
    /// </summary>
    /// <returns>The number of actors that took the reconcile.</returns>
    public int ReconcileAll()
    {
        // One instant is read for the whole sweep, so every actor reconciles against the same
        // time.
        var now = this._ports.Time.GetUtcNow();
        var sent = 0;
        foreach (var actor in this._actors.Values)
        {
            // Finished runs are skipped. A Post that returns false is not counted.
            if (!actor.Run.IsFinished && actor.Post(new RunInput.Reconcile(now)))
            {
                sent++;
            }
        }

        return sent;
    }

    /// <summary>
    /// Let the in-flight attempts and disposals settle.
    /// </summary>
    public async Task WhenIdleAsync()
    {
        // An actor that settles may queue more work or a disposal; the later passes wait for what
        // that produced.
        for (var pass = 0; pass < 3; pass++)
        {
            // The actor set is read again on each pass. Work that appears after the third pass is
            // not awaited.
            await Task.WhenAll(this._actors.Values.Select(a => a.WhenIdleAsync())).ConfigureAwait(false);
            // Task.WhenAll snapshots the bag. Finished disposal tasks stay in it and are awaited
            // again at no cost.
            await Task.WhenAll(this._disposals).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var actor in this._actors.Values)
        {
            await actor.DisposeAsync().ConfigureAwait(false);
        }

        this._actors.Clear();
        // This awaits disposals queued by Archived handlers, including any queued while the actors
        // above were being disposed.
        await Task.WhenAll(this._disposals).ConfigureAwait(false);
    }

    private RunActor Attach(AutomationRun run, WorkflowGraph graph)
    {
        RunActor actor = new RunActor(run, graph, this._engine, this._ports, this._lifetime);
        // Keep the run in the index at every save, not only once, and drop it the moment the actor
        // archived the folder.
        actor.Saved += saved =>
        {
            // Index returns the keys another run holds. They are only logged; the save still
            // counts as a change.
            foreach (var key in this._index.Index(saved))
            {
                this._logger.LogWarning("Run {RunId} cannot claim the key {Key}: another run owns it", saved.Id, key);
            }

            this.RaiseChanged(saved);
        };
        actor.Archived += (archivedRun, moved) =>
        {
            // An archive that did not move the folder leaves the actor and its index entry in
            // place.
            if (!moved)
            {
                return;
            }

            this._index.Remove(archivedRun.Id);
            // The actor is disposed on another task, not on its own, and only after it is out of the
            // dictionary.
            if (this._actors.TryRemove(KeyValuePair.Create(archivedRun.Id, actor)))
            {
                // The task is kept so that WhenIdleAsync and DisposeAsync can await it.
                this._disposals.Add(Task.Run(async () => await actor.DisposeAsync().ConfigureAwait(false)));
            }

            this.RaiseChanged(archivedRun);
        };
        // Handlers are wired before the actor is registered or started, so its first save is
        // already indexed. Any earlier entry for the id is overwritten.
        this._actors[run.Id] = actor;

        return actor;
    }

    /// <summary>
    /// The copy of the workflow a run runs against, as the store holds it.
    /// </summary>
    public async Task<WorkflowGraph?> ReadGraphAsync(string runId, CancellationToken ct)
    {
        // A null result means the caller makes no actor. LoadAsync leaves the run as it is, and
        // ReactivateAsync archives it.
        var text = await this._store.ReadPinnedWorkflowAsync(runId, ct).ConfigureAwait(false);
        if (text is null)
        {
            this._logger.LogWarning("Run {RunId} has no readable pinned workflow; it is left as it is", runId);
            return null;
        }

        var parsed = WorkflowDocuments.Parse(text);
        var document = parsed.Document;
        if (document is null)
        {
            this._logger.LogWarning("The pinned workflow of run {RunId} does not open; the run is left as it is",
                runId);

            return null;
        }

        return document.Graph;
    }

    private void RaiseChanged(AutomationRun run)
    {
        try
        {
            // A throwing listener is only logged, so it cannot fail a save or a create. Listeners
            // after it are not called for this run.
            this.RunChanged?.Invoke(run);
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(ex, "Run {RunId}: a run-changed listener failed", run.Id);
        }
    }
}
