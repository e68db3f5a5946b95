using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>The rules body — the project's <c>rules:</c> mapping, copied verbatim. Every tracker action (comment,
/// status transition, mention), every harness invocation, and every branch-mode rule reads from this. It replaces the
/// run's separate board/status/harness/branchmode envelope outputs; per-layer overrides don't exist (rules is one
/// whole-mapping replace).</summary>
/// <param name="Statuses">The tracker's status names for the scheduler's own transitions.</param>
/// <param name="Transitions">The direct status transitions a run makes — to testing and to done.</param>
/// <param name="OnReturn">What happens when a task is returned from QC.</param>
/// <param name="Merge">How a worktree's branch is integrated once the run ends.</param>
/// <param name="Completion">When a worktree becomes ready.</param>
/// <param name="MayComment">Whether aide may post tracker comments (agent beats, question blocks).</param>
/// <param name="MayTransition">Whether aide may transition statuses, including coordination-label flips.</param>
/// <param name="Agent">Per-agent gating — which assignees aide picks up.</param>
/// <param name="PlanApproval">Whether a run pauses for a human plan review.</param>
/// <param name="Review">Which reviewers request a pull-request review.</param>
/// <param name="Deploy">Pre-merge feature deployments.</param>
/// <param name="AllowedActions">Which actions an agent may take this run, in order. Each entry is an action with its own
/// emit contract; the body — the agent's docs block — is built from the project's per-action fragments, spliced in this
/// order. Addressed by <c>id</c> so a custom action can be allowed alongside a built-in one. See
/// <c>agent-actions.md</c> §2.</param>
public sealed record ProjectRuleBody(
    RuleStatuses? Statuses = null,
    RuleTransitions? Transitions = null,
    RuleOnReturn? OnReturn = null,
    RuleMerge? Merge = null,
    RuleCompletion? Completion = null,
    bool MayComment = false,
    bool MayTransition = false,
    RuleAgent? Agent = null,
    RulePlanApproval? PlanApproval = null,
    RuleReview? Review = null,
    RuleDeploy? Deploy = null,
    ImmutableArray<string> AllowedActions = default)
{
    /// <summary>
    /// Both the primary-constructor value and any later init assignment are routed through OrEmpty,
    /// so a default (uninitialized) array, whether from an omitted argument or a with-expression,
    /// is replaced and readers never have to check IsDefault before enumerating.
    /// </summary>
    public ImmutableArray<string> AllowedActions { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(AllowedActions);

    /// <summary>
    /// One shared instance; every property is null, false or an empty array, so callers can use it
    /// in place of a missing rules block without null checks.
    /// </summary>
    public static ProjectRuleBody Empty { get; } = new();
}

/// <summary>The tracker's status names for the scheduler's own transitions.</summary>
public sealed record RuleStatuses(
    ImmutableArray<string> InProgress = default,
    ImmutableArray<string> Testing = default,
    ImmutableArray<string> Returned = default,
    ImmutableArray<string> Done = default)
{
    /// <summary>
    /// Each status list is normalized the same way on construction and on init, so a status
    /// category left out of the mapping reads as empty rather than as a default array that throws
    /// when enumerated.
    /// </summary>
    public ImmutableArray<string> InProgress { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(InProgress);

    public ImmutableArray<string> Testing { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Testing);

    public ImmutableArray<string> Returned { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Returned);

    public ImmutableArray<string> Done { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Done);
}

/// <summary>A named tracker status plus the transition to move to it.</summary>
public sealed record RuleTransition(string Id, string Name);

/// <summary>The direct status transitions a run makes.</summary>
public sealed record RuleTransitions(RuleTransition? ToTesting = null, RuleTransition? ToDone = null);

/// <summary>What happens when a task is returned from QC.</summary>
public sealed record RuleOnReturn(string Action, string? Harness = null, bool CommentInJira = false);

/// <summary>How a worktree's branch is integrated once the run ends.</summary>
public sealed record RuleMerge(string Mode, string? Strategy = null);
