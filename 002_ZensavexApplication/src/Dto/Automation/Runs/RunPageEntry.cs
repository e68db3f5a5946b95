namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// One row of a stage's <c>Step execution</c> table: a per-cycle cell or a whole step, with the
/// <see cref="WorkflowRunStep"/> the row's affordances act on.
/// </summary>
public sealed record RunPageEntry(RunPageEntryKind Kind, int Cycle, string Text, WorkflowRunStep? Step = null);
