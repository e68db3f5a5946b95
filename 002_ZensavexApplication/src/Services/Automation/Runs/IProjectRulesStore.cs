using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The workflow's standing project rules: the user-owned command source a run gathers only when a
// step names a rules operation.
// Per project within a workflow; the optimistic revision makes a setup save and an open editor a
// conflict rather than a silent overwrite.
public interface IProjectRulesStore
{
    /// <summary>
    /// Rules are keyed by workflow and project together.
    /// </summary>
    ProjectRules Read(string workflowId, string project);
    IReadOnlyList<ProjectRules> List(string workflowId);
    /// <summary>
    /// Write fails as a conflict when the stored revision differs from expectedRevision, rather
    /// than overwriting.
    /// </summary>
    ProjectRulesWriteResult Write(ProjectRules rules, long expectedRevision);

    /// <summary>
    /// Habits are per workflow and WriteHabits replaces the whole list.
    /// </summary>
    IReadOnlyList<HabitRecord> ListHabits(string workflowId);
    void WriteHabits(string workflowId, IReadOnlyList<HabitRecord> habits);
}
