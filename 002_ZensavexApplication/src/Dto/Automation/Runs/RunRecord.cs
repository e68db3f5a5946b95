using System.Collections.Immutable;
using System.Globalization;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Immutable description of one serialized automation walk (spec 308). The holder
/// owns the run record; a task-scoped instance is a RUN-INTERFACE.md §6 read-only
/// handle that absorbs no writes. Declared with the DTO idiom so the exact positional
/// record shape (with/Deconstruct/equality) the positional-lambda authoring path relies
/// on holds, and so a carried record stays a pure immutable description.
/// Mirrors the stage host's own run record minus the authoring
/// staging cache (the `!` draft overrides and the cached PLUS RESULT-FALLBACK document),
/// which stay on the holder — a walked action never authors a run (grammar §12 item 8).
/// </summary>
public sealed record RunContext(
    string Branch,
    DateTimeOffset StartedAt,
    int Cycle,
    int HandoffGeneration,
    RunBaseline Handoff,
    ImmutableArray<RunWorktree> Worktrees = default,
    long Sequence = 0,
    bool ConfirmStart = false)
{
    /// <summary>
    /// The positional parameter seeds this backing field, so a defaulted (uninitialized) array is
    /// normalized to empty at construction and readers never see a default ImmutableArray.
    /// </summary>
    private readonly ImmutableArray<RunWorktree> worktrees = RunCollections.OrEmpty(Worktrees);

    public ImmutableArray<RunWorktree> Worktrees
    {
        get => worktrees;
        // A with-expression or initializer goes through this setter, so it normalizes again;
        // without it, `with { Worktrees = default }` would store an uninitialized array.
        init => worktrees = RunCollections.OrEmpty(value);
    }

    /// <summary>
    /// Identifiers the walk mints itself (each request gets a distinct id even at
    /// the same instant) — the holder's identical member, widened to `public` so a
    /// walked action received the SAME whole record (run-interface §1) proves its
    /// own step ids are fresh: a test pins `NextId("~")` on the record a walk carries
    /// and proves the returned increment never collides with an id the walk stamped.
    /// Pure and immutable — advances a copy, mutates no shared state.
    /// </summary>
    public (string Id, RunContext Next) NextId(string prefix)
    {
        // Sequence starts at 0, so the first id ends in 1; e.g. NextId("~") on Sequence 4 returns
        // "~5" and a copy with Sequence 5.
        var next = Sequence + 1;
        // Invariant culture keeps the digits free of locale formatting; the caller must carry Next
        // forward or the same id is minted again.
        return (prefix + next.ToString(CultureInfo.InvariantCulture), this with { Sequence = next });
    }
}
