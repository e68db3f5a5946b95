using System;
using System.Collections.Immutable;
using System.Linq;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The resolved Run page: its stages in order, the id of the current stage, and the workflow graph the
/// stages belong to.
/// </summary>
public sealed record RunPageModel(ImmutableArray<RunPageStage> Stages, string CurrentStageId, WorkflowGraph Graph)
{
    /// <summary>
    /// As in RunPageStage, the constructor value goes through RunCollections.OrEmpty before Find
    /// reads it.
    /// </summary>
    private readonly ImmutableArray<RunPageStage> _stages = RunCollections.OrEmpty(Stages);

    public ImmutableArray<RunPageStage> Stages
    {
        get => _stages;
        // This setter covers with-expressions, so every path that sets Stages uses OrEmpty.
        init => _stages = RunCollections.OrEmpty(value);
    }

    /// <summary>The stage by its graph node id, or null.</summary>
    public RunPageStage? Find(string nodeId) => Stages.FirstOrDefault(s => !s.IsOther && string.Equals(s.NodeId, nodeId, StringComparison.Ordinal));
}
