using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Zensavex.Application.Dto.Ipc;

namespace Zensavex.Application.Dto.Automation.Runs;

// Creation verbs (P5, design section 5). Every verb carries the full
// origin tuple; `{cwd}` is a reserved placeholder the runtime expands to
// the owning run's working directory before executing — this is how a
// verb's own output becomes its follow-up verb's run id.
//
// `Open`  (P1): Id, Title, Kind, On — opens a card in `Needed`.
// `Start` (P1): a bare Id — the card left begins running.
// `UpdateCard` (P2): a bare Id plus exactly one field — the runtime proves
//     the caller owns the card's run before applying it.
// `Close` (P3): Id plus an optional `Result` file of link labels/URLs —
//     the runtime proves ownership, then closes the card and emits a
//     `card.closed` bus event.
// `When`  (P3): On `RunBus` event `Event`, when the event payload matches
//     every `Match` predicate, spawn `Exec` with `{cwd}`/`origin.*`
//     substituted — a demand-driven (tag-reference) subscription.
// `Ask` (P4): Question plus optional `Options`/`Recommendation`/`Context`
//     — demands the user's choice before the calling card completes,
//     opening an `Actions needed` card titled by the question and
//     completing it once the user answers and the bus heartbeat fires.
// `Change` (P4): Id plus a prose `Change` request and an optional guiding
//     `Reason` — the runtime proves ownership, flags the card's run to
//     finish once its runner returns rather than after any pending decision,
//     and converts the revised prompt into a regular `run.prepare`.
// `Complete` (P5): Id plus optional `Summary` and either `OutputJson`
//     (inline payload) or `Result` (file path) — the runtime proves
//     ownership, evaluates and persists the card's output contract before
//     closing, refusing the close (with the failing validation errors) when
//     any declared field is missing or the payload does not satisfy its
//     declared JSON Schema.
//
// Ownership is a single questioned place (design section 5): the runtime
// resolves every verb's `RunId` through the run store and rejects the whole
// request unless the caller owns that run — no correlation id is trusted on
// its own. A run that has already exited is also rejected: only a
// currently-registered run owns a card. `Open` carries `RunId` too even
// though it only names the card's owner — the run it stores
// `OpenedByRunId` is always the calling run's own `RunId`, never any other
// value (design section 5).
public sealed record RunVerb(
    string Op,
    string RunId,
    string Exec,
    string Token,
    string Cwd,
    string? SessionId = null,
    string? Id = null,
    string? Title = null,
    string? Kind = null,
    string? Status = null,
    string? Detail = null,
    string? Result = null,
    string? Url = null,
    string? Event = null,
    string? On = null,
    ImmutableSortedDictionary<string, string>? Match = null,
    string? Question = null,
    ImmutableArray<string> Options = default,
    string? Recommendation = null,
    string? Context = null,
    string? Change = null,
    string? Reason = null,
    string? Summary = null,
    string? OutputJson = null,
    string? ClientId = null)
{
    /// <summary>
    /// The positional Options argument is normalized here, since the explicit Options property
    /// below replaces the one the record would generate; a default array becomes empty.
    /// </summary>
    private readonly ImmutableArray<string> _options = RunCollections.OrEmpty(Options);

    // Options is additionally range-checked by the ingress boundary (design
    // section 8: a non-array `options` is a runtime validation error) before
    // this type is ever constructed.
    public ImmutableArray<string> Options
    {
        // Reading the backing field means a default(ImmutableArray) never reaches callers, so
        // IsEmpty and enumeration never hit an uninitialized array.
        get => _options;
        // Object initializers and `with` expressions also pass through OrEmpty, so the non-default
        // rule holds for copies as well as construction.
        init => _options = RunCollections.OrEmpty(value);
    }

    // The origin the runtime uses to stamp what it creates (design section
    // 5) — the caller's run, never an inherited value.
    [JsonIgnore]
    public RunVerbOrigin Origin => new(RunId, Exec, Token, Cwd, SessionId);

    // Seam translation (see RunDescription.FromCommand) — the one shared
    // pair of boundary methods both the stdio and the HTTP hosts use to
    // cross into and out of the additive IpcRunVerbParams.
    public static RunVerb FromIpc(IpcRunVerbParams p)
    {
        // A null parameter set throws ArgumentNullException at the boundary. Null individual
        // fields pass through unchanged.
        ArgumentNullException.ThrowIfNull(p);
        // Match is re-sorted with ordinal comparison whatever the incoming dictionary's comparer,
        // so key order and lookup stay culture-independent and two equal predicate sets compare
        // alike.
        return new RunVerb(
            p.Op, p.RunId, p.Exec, p.Token, p.Cwd, p.SessionId, p.Id, p.Title,
            p.Kind, p.Status, p.Detail, p.Result, p.Url, p.Event, p.On,
            p.Match is null ? null : p.Match.ToImmutableSortedDictionary(StringComparer.Ordinal),
            p.Question,
            p.Options is null ? ImmutableArray<string>.Empty : [.. p.Options],
            p.Recommendation, p.Context, p.Change, p.Reason, p.Summary,
            p.OutputJson, p.ClientId);
    }

    /// <summary>
    /// An empty Options list is sent as null, so the transport cannot distinguish "no options" from
    /// "empty options"; a round trip through FromIpc yields an empty array either way.
    /// </summary>
    public IpcRunVerbParams ToIpc() => new(
        Op, RunId, Exec, Token, Cwd, SessionId, Id, Title, Kind, Status,
        Detail, Result, Url, Event, On,
        Match, Question,
        Options.IsEmpty ? null : (IReadOnlyList<string>)Options,
        Recommendation, Context, Change, Reason, Summary, OutputJson,
        ClientId);
}

/// <summary>
/// Accepted false with Error or FieldErrors set marks a rejected request. Id is the created or
/// targeted card when the runtime returns one.
/// </summary>
public sealed record RunVerbResult(
    bool Accepted,
    string? Id = null,
    string? Error = null,
    IReadOnlyList<string>? FieldErrors = null,
    // `Forbidden` (P7, `specs/permission-constitution.md`) is true only when
    // the request was `Accepted` but the runtime-held constitution forbids
    // what would otherwise run — `FieldErrors` carries the offending
    // invocation token. A request-shape or delivery problem instead sets
    // `Error`/`FieldErrors` with `Accepted` false — `Forbidden`
    // distinguishes the two honestly.
    bool Forbidden = false)
{
    /// <summary>
    /// Forbidden is not part of the transport result, so it exists only inside the process and is
    /// lost once the result crosses to the IPC hosts.
    /// </summary>
    public IpcRunVerbResult ToIpc() => new(Accepted, Id, Error, FieldErrors);
}
