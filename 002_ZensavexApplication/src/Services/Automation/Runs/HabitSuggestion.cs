/*
 * Immutable record bundling ids, a RunMap answer, a count, three nullable strings and a HabitEdit
 * list.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Record equality compares Edits by underlying array reference, so identical edits held in
/// separate arrays make two suggestions unequal.
/// </summary>
public sealed record HabitSuggestion(
    string                         Id,
    string                         NodeId,
    RunMap                         Answer,
    int                            Count,
    string?                        Option,
    string?                        TargetNodeId,
    string?                        ExecId,
    ImmutableArray<HabitEdit>      Edits);
