
using System.Collections.Immutable;

using static Zensavex.Application.Dto.Automation.Runs.RunCollections;

namespace Zensavex.Application.Dto.Automation.Runs {
    // One tuning instruction the user sent to a running agent. DeliveredAt is null until the
    // instruction reaches the agent.
    public sealed record RunInstruction(string Key, string Text, DateTimeOffset At, DateTimeOffset? DeliveredAt = null);

    /// <summary>
    /// Session state of the agent for a run; Model defaults to null when not given.
    /// </summary>
    public sealed record RunAgentState(
        string? Harness,
        string SessionId,
        string? Profile,
        string? Effort,
        string WorktreePath,
        string Token,
        string? Model = null);

    // A checkpoint recorded during a run.
    public sealed record FactStep(
        string Id,
        string Title,
        string Kind,
        string Status,
        string Result,
        string? Url,
        string AddedBy,
        DateTimeOffset At,
        string? Detail = null);

    /// <summary>A run's project rules. <see cref="Confirmed"/> is null while the rules are pending
    /// review. Schema version is <see cref="CurrentSchema"/>.</summary>
    public sealed record ProjectRules(
        int Schema,
        string WorkflowId,
        string Project,
        string Connection,
        long Revision,
        ProjectRuleBody Rules,
        ImmutableArray<string> Grants,
        RuleConfirmation? Confirmed) {
        /// <summary>
        /// Draft always stamps this value into Schema.
        /// </summary>
        public const int CurrentSchema = 1;

        /// <summary>
        /// The init accessor replaces a null Rules with ProjectRuleBody.Empty, both from the
        /// constructor and from a with-expression, so Rules is never null after construction.
        /// </summary>
        public ProjectRuleBody Rules { get; init => field = value ?? ProjectRuleBody.Empty; } = Rules ?? ProjectRuleBody.Empty;

        /// <summary>
        /// A default (uninitialized) Grants array is normalized through OrEmpty on construction and
        /// on every with-expression, so callers can enumerate it without checking IsDefault.
        /// </summary>
        public ImmutableArray<string> Grants { get; init => field = RunCollections.OrEmpty(value); } = RunCollections.OrEmpty(Grants);

        /// <summary>A draft with default contents for the project.</summary>
        public static ProjectRules Draft(string workflowId, string project, string connection, ProjectRuleBody? rules = null) =>
            new(CurrentSchema, workflowId, project, connection, Revision: 0, rules ?? ProjectRuleBody.Empty,
                ImmutableArray<string>.Empty, Confirmed: null);
    }
}
