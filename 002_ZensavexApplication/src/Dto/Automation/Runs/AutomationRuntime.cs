using System.Collections.Immutable;
using Zensavex.Domain;
using Microsoft.Extensions.DependencyInjection;


namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The request for one action execution: the step being run, its run, the node
/// it realizes, the action (<c>uses:</c>), the connection, the node's
/// parameters, and the idempotency facts — the step effect key and the run
/// marker.
/// </summary>
public sealed record ActionRequest(
    StepKey Key,
    AutomationRun Run,
    string NodeId,
    string? Uses,
    string? Connection,
    RunValue With,
    string? EffectKey,
    string? Marker)
{
    /// <summary>The interpolated node parameters, never null.</summary>
    public RunValue With { get; init => field = value ?? RunValue.EmptyMap; } = With ?? RunValue.EmptyMap;
}

/// <summary>
/// The catalog facts an action gives the editor.
/// </summary>
public sealed record RunActionInfo(
    string Uses,
    string Title,
    ImmutableArray<string> Parameters,
    bool Writes = false,
    ImmutableArray<string> Aliases = default)
{
    /// <summary>The action answers its own probe for effects already made (no generic probe needed).</summary>
    public bool ChecksOwnEffects { get; init; }

    /// <summary>The parameters the action documents, in order.</summary>
    public ImmutableArray<string> Parameters { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Parameters);

    /// <summary>
    /// Other <c>uses:</c> names this action answers to.
    /// </summary>
    public ImmutableArray<string> Aliases { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Aliases);
}

/// <summary>
/// A catalog entry for an <c>on:</c> event: the event name
/// (<c>repository.pulled</c>), a short title, the event's System (filter) key
/// if any, and the event parameters a filter or template may name.
/// </summary>
public sealed record RunEventInfo(
    string Id,
    string Title,
    ImmutableArray<string> Parameters,
    string? System = null)
{
    /// <summary>The parameters the event carries, for editor hints (e.g. <c>revision</c>).</summary>
    public ImmutableArray<string> Parameters { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Parameters);
}

/// <summary>
/// The outcome of one observation-source probe: whether it was satisfied,
/// the observed event if any, and the baseline the next probe compares from.
/// </summary>
public sealed record ProbeResult(
    bool Satisfied,
    AutomationEvent? Event,
    RunBaseline? Baseline,
    ImmutableArray<string> Seen = default)
{
    /// <summary>
    /// The events this probe observed but did not accept; never default.
    /// </summary>
    public ImmutableArray<string> Seen { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Seen);

    /// <summary>Not satisfied, with neither an event nor a baseline.</summary>
    public static ProbeResult NotYet { get; } = new(false, null, null);
}

/// <summary>
/// A run's worktree: the repository and its id, the worktree path and id,
/// the branch, and whether the worktree was created.
/// </summary>
public sealed record RunWorkspace(
    string Repository,
    Guid RepositoryId,
    string WorktreePath,
    Guid? WorktreeId,
    string? Branch,
    bool Created);
