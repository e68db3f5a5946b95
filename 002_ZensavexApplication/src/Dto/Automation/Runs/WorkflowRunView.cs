/*
 * Holds everything one run view displays. Each collection parameter is redeclared as a property
 * whose initializer and init accessor both pass through RunCollections.OrEmpty. Constructor values
 * and later with-expression assignments therefore go through the same step. NodeStatuses follows
 * the same pattern, with null replaced by an empty dictionary.
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Everything a run view shows; collections are never default.
/// </summary>
public sealed record WorkflowRunView(
    WorkflowRunSummary Summary,
    string WorkflowText,
    ImmutableArray<WorkflowRunStageState> Stages,
    ImmutableArray<WorkflowRunStep> Steps,
    ImmutableArray<WorkflowRunCycle> Cycles,
    ImmutableArray<WorkflowRunQuestion> Questions,
    ImmutableArray<WorkflowRunLink> Links)
{
    /// <summary>
    /// The initializer handles the constructor argument and the init accessor handles
    /// with-expressions.
    /// </summary>
    public ImmutableArray<WorkflowRunStageState> Stages { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Stages);

    public ImmutableArray<WorkflowRunStep> Steps { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Steps);

    public ImmutableArray<WorkflowRunCycle> Cycles { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Cycles);

    public ImmutableArray<WorkflowRunQuestion> Questions { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Questions);

    public ImmutableArray<WorkflowRunLink> Links { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Links);

    public WorkflowRunOrigin? Origin { get; init; }

    public ImmutableDictionary<string, WorkflowNodeRunStatus> NodeStatuses
    {
        get;
        // Null assigned here becomes the empty dictionary, and an unset property also starts
        // empty, so readers never see null.
        init => field = value ?? ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;
    } = ImmutableDictionary<string, WorkflowNodeRunStatus>.Empty;
}
