namespace Zensavex.Application.Services.Automation.Runs;

using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;

/// <summary>What governs one node's runs, drawn together from the global default and the node.</summary>
public sealed record RunPolicy(
    int RetryMax,
    TimeSpan RetryDelay,
    bool DoubleBackoff,
    TimeSpan? Timeout,
    TimeSpan? IdleTimeout,
    RunFailureAction OnFailure,
    WorkflowEdge? FailureEdge)
{
    /// <summary>The ceiling on any single retry wait, so a wide backoff earns a long wait not an unbounded one.</summary>
    public static readonly TimeSpan MaxRetryDelay = TimeSpan.FromDays(1);

    /// <summary>What a run with no policy and no failure edge gets.</summary>
    public static RunPolicy None { get; } = new(0, TimeSpan.Zero, false, null, null, RunFailureAction.Ask, null);

    /// <summary>
    /// A node's effective policy: what the node writes, else the level's default.
    /// </summary>
    public static RunPolicy Of(WorkflowNode node, WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(graph);
        var defaults = node.Spec?.Policy;
        // Only the first failure edge from this node is used.
        var failureEdge = graph.EdgesFrom(node.Id).FirstOrDefault(edge => edge.IsFailure);
        // A graph routing a failure elsewhere is the policy, and asking over it would leave it
        // unrun on every node that failed.
        var onFailure = failureEdge is not null
            ? RunFailureAction.Target
            : (node.GetText("onFailure") ?? defaults?.OnFailure) == "fail"
                ? RunFailureAction.Fail
                : RunFailureAction.Ask;
        // Without a level policy, retries, delays and timeouts stay off, but a failure edge or
        // written onFailure still applies.
        if (defaults is null)
        {
            return None with { OnFailure = onFailure, FailureEdge = failureEdge };
        }

        var @record = node.Get("retry") as YamlMapping;
        // A retry max that is not plain, not an integer or negative falls back to the default
        // rather than failing.
        var maximum = @record?.Get("max") is YamlScalar max && max.IsPlain
            && WorkflowValueGrammar.TryParseInteger(max.Value, out var parsed) && parsed >= 0
            ? parsed
            : defaults.RetryMax;
        // The node's own value first, the level's default after — the same precedence
        // `onFailure` has, and the same for every limit below.
        var delay = Duration(@record, "delay") ?? Duration(defaults.RetryDelay) ?? TimeSpan.Zero;
        // Any backoff other than "double" or "fixed" is ignored in favour of the default.
        var backoff = @record?.Get("backoff") is YamlScalar { Value: "double" or "fixed" } shape
            ? shape.Value
            : defaults.RetryBackoff;
        return new RunPolicy(
            maximum,
            delay,
            string.Equals(backoff, "double", StringComparison.Ordinal),
            Limit(node.GetText("timeout"), defaults.Timeout),
            defaults.IdleTimeout is null ? null : Limit(node.GetText("idleTimeout"), defaults.IdleTimeout),
            onFailure,
            failureEdge);
    }

    /// <summary>Whether a failed attempt is to be followed by another.</summary>
    public bool MayRetry(int failedAttempt) => failedAttempt <= RetryMax;

    /// <summary>The wait before the attempt after a failed one, fixed or doubling.</summary>
    public TimeSpan RetryDelayAfter(int failedAttempt)
    {
        if (!DoubleBackoff || failedAttempt <= 1)
        {
            return RetryDelay > MaxRetryDelay ? MaxRetryDelay : RetryDelay;
        }
        // From the delay written, doubling once per earlier failure — so each wait is twice
        // the one before, until the ceiling.
        var delay = RetryDelay;
        // Stopping at the ceiling keeps the doubling from overflowing: 1m after the fourth failure
        // waits 8m.
        for (var attempted = 1; attempted < failedAttempt && delay < MaxRetryDelay; attempted++)
        {
            delay += delay;
        }
        return delay > MaxRetryDelay ? MaxRetryDelay : delay;
    }

    /// <summary>
    /// A written value the grammar rejects counts as unwritten, so the level's value applies.
    /// </summary>
    private static TimeSpan? Limit(string? written, string? fallback)
        => RunDurations.TryParse(written, out var own)
            ? own
            : RunDurations.TryParse(fallback, out var level)
                ? level
                : null;

    private static TimeSpan? Duration(YamlMapping? @record, string key)
        => @record?.Get(key) is YamlScalar { IsAbsent: false } text && RunDurations.TryParse(text.Value, out var value)
            ? value
            : null;

    private static TimeSpan? Duration(string? text)
        => RunDurations.TryParse(text, out var value) ? value : null;
}
