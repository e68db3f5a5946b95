using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Automation.Runs;

// The complete state of one run of one workflow.
//
// Takes ownership of every array and dictionary it is given, and replaces a null one with its empty value
// (RunCollections.OrEmpty) rather than refusing it.
public sealed record AutomationRun(
    int Schema,
    string Id,
    string WorkflowId,
    string WorkflowHash,
    RunStatus Status,
    RunSubject Subject,
    ImmutableArray<string> CorrelationKeys,
    RunValue Trigger,
    RunValue Vars,
    RunValue Target,
    RunContext Context,
    ImmutableArray<RunToken> Tokens,
    ImmutableArray<NodeExecution> Executions,
    ImmutableDictionary<string, int> LoopCounters,
    ImmutableArray<RunCycle> Cycles,
    ImmutableArray<RunDecision> Decisions,
    ImmutableArray<RunQuestion> Questions,
    ImmutableArray<RunExpectation> Expectations,
    RunLinks Links,
    ImmutableArray<RunEffect> Effects,
    ImmutableArray<string> SeenEvents,
    ImmutableArray<AutomationEvent> PendingEvents,
    ImmutableArray<RunTimer> Timers,
    DateTimeOffset UpdatedAt,
    long Revision)
{
    public const int CurrentSchema = 1;

    /// <summary>
    /// A default ImmutableArray, such as the omitted correlationKeys in Start, is replaced here by
    /// an empty one, so callers can enumerate without checking IsDefault.
    /// </summary>
    public ImmutableArray<string> CorrelationKeys { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(CorrelationKeys);

    // The report that started the run, as JSON, or JSON null when nobody has reported it.
    public RunValue Trigger { get; init => field = value ?? RunValue.Null; } = Trigger ?? RunValue.Null;

    // The run's variables, kept as JSON, not 'ImmutableDictionary<string,string>' — a serialised step result
    // is input to a later step and may itself be structured.
    public RunValue Vars { get; init => field = value ?? RunValue.EmptyMap; } = Vars ?? RunValue.EmptyMap;

    /// <summary>
    /// Target defaults to an empty map rather than JSON null, unlike Trigger.
    /// </summary>
    public RunValue Target { get; init => field = value ?? RunValue.EmptyMap; } = Target ?? RunValue.EmptyMap;

    public ImmutableArray<RunToken> Tokens { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(Tokens);

    public ImmutableArray<NodeExecution> Executions { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(Executions);

    public ImmutableDictionary<string, int> LoopCounters { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(LoopCounters);

    public ImmutableArray<RunCycle> Cycles { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(Cycles);

    public ImmutableArray<RunDecision> Decisions { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(Decisions);

    public ImmutableArray<RunQuestion> Questions { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(Questions);

    public ImmutableArray<RunExpectation> Expectations { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(Expectations);

    public RunLinks Links { get; init => field = value ?? RunLinks.Empty; } = Links ?? RunLinks.Empty;

    public ImmutableArray<RunEffect> Effects { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(Effects);

    public ImmutableArray<string> SeenEvents { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(SeenEvents);

    public ImmutableArray<AutomationEvent> PendingEvents { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(PendingEvents);

    public ImmutableArray<RunTimer> Timers { get; init => field = RunCollections.OrEmpty(value); } =
        RunCollections.OrEmpty(Timers);

    /// <summary>
    /// Parked counts as finished along with the three terminal outcomes, so a parked run reports
    /// true even though it is not Succeeded, Failed or Canceled.
    /// </summary>
    [JsonIgnore]
    public bool IsFinished =>
        this.Status is RunStatus.Completed or RunStatus.Failed or RunStatus.Cancelled or RunStatus.Skipped;

    /// <summary>
    /// Builds a fresh run at Running with every collection empty, revision 0, and UpdatedAt equal
    /// to now; omitted trigger, vars and target get the same defaults the properties apply.
    /// </summary>
    /// <summary>The delivery a run started from outside came with; null for a local run.</summary>
    public RunExternal? External { get; init; }

    /// <summary>The schema a run file is written in: 2 for a run started from outside, else <see cref="CurrentSchema"/>.</summary>
    public static int SchemaFor(RunExternal? external) => external is null ? CurrentSchema : 2;

    public static AutomationRun Start(
        string id,
        string workflowId,
        string workflowHash,
        DateTimeOffset now,
        RunValue? trigger = null,
        RunSubject? subject = null,
        RunValue? vars = null,
        RunValue? target = null,
        ImmutableArray<string> correlationKeys = default,
        RunExternal? external = null) =>
        new(SchemaFor(external), id, workflowId, workflowHash, RunStatus.Running, subject!, correlationKeys, trigger ?? RunValue.Null,
            vars ?? RunValue.EmptyMap, target ?? RunValue.EmptyMap,
            new RunContext(null, now, 1, 0, null, default, 0L, false),
            ImmutableArray<RunToken>.Empty, ImmutableArray<NodeExecution>.Empty,
            ImmutableDictionary<string, int>.Empty, ImmutableArray<RunCycle>.Empty, ImmutableArray<RunDecision>.Empty,
            ImmutableArray<RunQuestion>.Empty, ImmutableArray<RunExpectation>.Empty, RunLinks.Empty,
            ImmutableArray<RunEffect>.Empty, ImmutableArray<string>.Empty, ImmutableArray<AutomationEvent>.Empty,
            ImmutableArray<RunTimer>.Empty, now, 0L) { External = external };

    /// <summary>
    /// The key pairs the run id with the execution id, so the same execution id in two runs gives
    /// distinct keys.
    /// </summary>
    public StepKey KeyOf(NodeExecution execution) => new(this.Id, execution.Id);

    /// <summary>
    /// Returns the first execution whose id matches exactly, case-sensitive; with duplicate ids,
    /// later ones are never found. Returns null when none match, including for an empty run.
    /// </summary>
    public NodeExecution? FindExecution(string execId)
    {
        foreach (var execution in this.Executions)
        {
            if (string.Equals(execution.Id, execId, StringComparison.Ordinal))
            {
                return execution;
            }
        }

        return null;
    }

    /// <summary>
    /// Lazily filtered, so it reflects this record's Questions at enumeration time; the record
    /// itself never changes.
    /// </summary>
    public IEnumerable<RunQuestion> PendingQuestions() => this.Questions.Where(q => q.IsPending);
}
