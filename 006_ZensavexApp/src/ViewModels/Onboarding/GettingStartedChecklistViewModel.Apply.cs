using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;

namespace Zensavex.App.ViewModels.Onboarding;

// Written from Apply's call and the three step appliers beside it: ApplyCore was defined
// nowhere in the first commit.
public sealed partial class GettingStartedChecklistViewModel
{
    /// <summary>
    /// Sets every step from the facts: Agents is done once an agent is chosen, Project once a
    /// target is chosen (and its workspace is not gone), the first agent once its launch is
    /// confirmed. The row shows the first step not done.
    /// </summary>
    private void ApplyCore(GettingStartedChecklistFacts facts)
    {
        var setup = facts.Setup;
        var attempt = setup.Attempt;
        var status = facts.FirstLaunch;

        // Per-apply state starts over; the first-agent step sets what its state needs.
        LaunchLine = null;
        ShowLaunchAnswers = false;
        LaunchHint = "";
        RowLaunchHint = "";
        ShowCheckFailedActions = false;
        StartOverNote = "";
        _rowAttentionNote = null;

        var agentKind = attempt?.AgentKind ?? setup.AgentKind;
        var agentsDone = !string.IsNullOrEmpty(agentKind);
        var agent = agentsDone ? AgentInstallHints.ProductNameFor(agentKind!) : "your agent";
        var gone = status.State == FirstLaunchState.WorkspaceGone;
        var projectDone = (attempt is not null || setup.TargetId is not null) && !gone;
        _madeSession = string.Equals(attempt?.TargetKind ?? setup.TargetKind, "folder", StringComparison.Ordinal);

        ApplyAgents(agentsDone, agentKind, agent, facts.AgentStatuses ?? Array.Empty<ChecklistAgentStatus>());
        ApplyProject(agentsDone, projectDone, gone, facts.TargetName);

        string nextLabel;
        var nextAttention = false;
        var firstAgentDone = status.State == FirstLaunchState.Confirmed
            || attempt?.ConfirmedAtUtc is not null;
        if (firstAgentDone)
        {
            FirstAgentItem.Set(ChecklistItemState.Done, "First agent", facts.TargetName is null ? agent : agent + " in " + facts.TargetName, null, null);
            nextLabel = "Explore what's next";
        }
        else if (!projectDone)
        {
            FirstAgentItem.Set(ChecklistItemState.Pending, "Start the agent", null, "Your task runs in the project", null);
            nextLabel = agentsDone ? "Pick a project" : "Set up an agent";
            nextAttention = agentsDone && gone;
            if (nextAttention)
            {
                _rowAttentionNote = "Your first " + (_madeSession ? "session" : "workspace") + " is gone.";
            }
        }
        else
        {
            (nextLabel, nextAttention) = ApplyFirstAgent(facts,
                attempt is null ? null : status.AttemptId == attempt.Id ? status : null,
                attempt, agent, facts.TargetName);
        }

        if (!agentsDone)
        {
            nextLabel = "Set up an agent";
            nextAttention = false;
        }

        ProgressCount = (AgentsItem.IsDone ? 1 : 0) + (ProjectItem.IsDone ? 1 : 0) + (FirstAgentItem.IsDone ? 1 : 0);
        IsRowNextAttention = nextAttention;
        RowNext = nextLabel;
        ShowOptional = ProgressCount >= StepCount;
        ShowReview = firstAgentDone;
        OnPropertyChanged(nameof(RowAccessibleName));
        OnPropertyChanged(nameof(TaskText));
    }
}
