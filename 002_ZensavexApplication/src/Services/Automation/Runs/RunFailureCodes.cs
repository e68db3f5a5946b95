/*
 * Holds each run failure code as a const string, mostly in an area.condition form such as
 * agent.idle. Consumers branch on these exact strings, so changing a value changes what they
 * match, while renaming a constant does not.
 */
namespace Zensavex.Application.Services.Automation.Runs;

// Codes a run fails with, so history can say why without parsing a sentence. The sentence stays as
// the human detail; the code is what consumers branch on. New codes earn a name here.
public static class RunFailureCodes
{
    public const string ExpressionInvalid = "expression.invalid";
    public const string ExitMissing = "exit.missing";
    public const string NodeMissing = "node.missing";
    public const string NodeUnsupported = "node.unsupported";
    public const string ConditionMissing = "condition.missing";
    public const string SwitchNoCase = "switch.noCase";
    public const string DelayInvalid = "delay.invalid";
    public const string JoinTimeout = "join.timeout";
    public const string JoinNoSuccess = "join.noSuccess";
    /// <summary>
    /// The only code here without a dotted area prefix; join and wait timeouts have codes of their
    /// own.
    /// </summary>
    public const string Timeout = "timeout";
    public const string LoopLimit = "loop.limit";
    /// <summary>
    /// The constant's name and value differ: Stopped stands for run.stopped.
    /// </summary>
    public const string Stopped = "run.stopped";
    public const string Runaway = "run.runaway";
    public const string NoTrigger = "workflow.noTrigger";
    public const string TooLarge = "run.tooLarge";
    public const string ActionMissing = "action.missing";
    public const string ActionUnknown = "action.unknown";
    public const string ActionFailed = "action.failed";
    /// <summary>
    /// The prefix is rules, plural, while the constant is named RuleRefused.
    /// </summary>
    public const string RuleRefused = "rules.refused";
    public const string AgentInvalid = "agent.invalid";
    public const string AgentWorkspace = "agent.workspace";
    public const string AgentFailed = "agent.failed";
    public const string AgentIdle = "agent.idle";
    public const string AgentInterrupted = "agent.interrupted";
    /// <summary>
    /// The same string the stream parser's exception carries for a line whose shape is not the
    /// harness's documented one.
    /// </summary>
    public const string AgentOutput = "agent.output";
    /// <summary>
    /// Named AgentReported, but the stored string is agent.reportedFailure.
    /// </summary>
    public const string AgentReported = "agent.reportedFailure";
    public const string HumanNoAnswer = "human.noAnswer";
    public const string WaitNoEvent = "wait.noEvent";
    public const string WaitTimeout = "wait.timeout";
    public const string RouterFailed = "router.failed";
    public const string RouterNoRoutes = "router.noRoutes";
    public const string MemoryInvalid = "memory.invalid";
    public const string StorageFailed = "storage.failed";
}
