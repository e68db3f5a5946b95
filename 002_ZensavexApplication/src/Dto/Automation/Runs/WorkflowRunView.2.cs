/*
 * Immutable snapshot of one workflow run: its summary, workflow text, stages, steps, cycles,
 * questions and links, plus a per-node status map. Each collection property redeclares its
 * positional one. That way both the constructor argument and any later init or with-expression
 * value pass through RunCollections.OrEmpty. Summary and WorkflowText are stored as given.
 */
using System.Collections.Immutable;
using System.Runtime;

namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record WorkflowRunView(
    WorkflowRunSummary Summary,
    string WorkflowText,
    ImmutableArray<WorkflowRunStageState> Stages,
    ImmutableArray<WorkflowRunStep> Steps,
    ImmutableArray<WorkflowRunCycle> Cycles,
    ImmutableArray<WorkflowRunQuestion> Questions,
    ImmutableArray<WorkflowRunLink> Links
)
{
    #region -- UX --

    public ImmutableArray<WorkflowRunStageState> Stages { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Stages);

    public ImmutableArray<WorkflowRunStep> Steps { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Steps);

    public ImmutableArray<WorkflowRunCycle> Cycles { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Cycles);

    public ImmutableArray<WorkflowRunQuestion> Questions { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Questions);


    public ImmutableArray<WorkflowRunLink> Links { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Links);

    #endregion

    #region -- Data --

    /// <summary>
    /// A null assignment becomes the empty dictionary. Because this is not a constructor parameter,
    /// the property starts empty until an initializer sets it.
    /// </summary>
    public ImmutableDictionary<string, WorkflowNodeRunStatus> NodeStatuses { get; init => field = value ?? ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty; } = ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;

    #endregion

}
