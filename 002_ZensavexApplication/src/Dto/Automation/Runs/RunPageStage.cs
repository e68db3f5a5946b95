using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// One stage of the Run page: the graph node's identity (null for <see cref="IsOther"/>), the path's current
/// state word, and the entries (cycle cells, the frame, other steps) under its heading.
/// </summary>
public sealed record RunPageStage(
    string NodeId,
    string Name,
    WorkflowNode Node,
    WorkflowRunStageState State,
    ImmutableArray<RunPageEntry> Entries,
    bool IsOther = false)
{
    /// <summary>
    /// The constructor value goes through RunCollections.OrEmpty here, because this explicit
    /// property replaces the one the record would otherwise generate from the parameter.
    /// </summary>
    private readonly ImmutableArray<RunPageEntry> _entries = RunCollections.OrEmpty(Entries);

    public ImmutableArray<RunPageEntry> Entries
    {
        get => _entries;
        // Without this, a with-expression could set Entries without OrEmpty, and StepCount would
        // read that value.
        init => _entries = RunCollections.OrEmpty(value);
    }

    /// <summary>The number of step rows under the heading: the <c>N steps</c> pill on a finished path.</summary>
    public int StepCount => Entries.Count(e => e.Kind == RunPageEntryKind.Step);
}
