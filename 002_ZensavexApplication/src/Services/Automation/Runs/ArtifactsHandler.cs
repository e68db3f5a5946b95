/*
 * Builds a collect-artifacts command from the node's `collect:` list, queues it on the step
 * context and suspends the node as Running until the effect reports back. Each source pairs a
 * trimmed pattern with the worktree of the newest execution of the named node that has an agent.
 * Resume continues on "next" with the effect's result, or fails with "storage.failed" when the
 * effect carries an error. A Reconcile while still Running queues the request again. When no
 * usable pattern exists, the node continues at once with an empty files list.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>collectArtifacts — gather the files matching the `collect:` patterns, each with the worktree of the node
/// it comes from. The node's output is the collected files.</summary>
internal sealed class ArtifactsHandler : IRunNodeHandler
{
    public static ArtifactsHandler Instance { get; } = new();

    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var request = Request(context, visit);
        // A null request means no item had a usable pattern, so the node passes straight through
        // with `files` set to an empty list.
        if (request is null)
        {
            return new NodeOutcome.Continue("next", RunValue.Map(("files", RunValue.EmptyList)));
        }
        context.Commands.Add(request);
        return new NodeOutcome.Suspend(ExecutionStatus.Running);
    }

    public NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal)
    {
        switch (signal.Input)
        {
            // Case order matters: this case takes only results whose Error is null, so the next
            // case receives every other EffectFinished, where Error is non-null.
            case RunInput.EffectFinished { Error: null } finished:
                // A finished effect without a result still yields a map with an empty `files`
                // list.
                return new NodeOutcome.Continue("next", finished.Result ?? RunValue.Map(("files", RunValue.EmptyList)));

            case RunInput.EffectFinished failed:
                return new NodeOutcome.Fail("storage.failed", failed.Error!, failed.Retryable);

            // Reconcile rebuilds and queues the same request only while the node is still Running,
            // and returns Ignore rather than a new Suspend.
            case RunInput.Reconcile when visit.Execution.Status == ExecutionStatus.Running:
                var request = Request(context, visit);
                if (request is null)
                {
                    return new NodeOutcome.Continue("next", RunValue.Map(("files", RunValue.EmptyList)));
                }
                context.Commands.Add(request);
                return NodeOutcome.Ignore;

            default:
                return NodeOutcome.Ignore;
        }
    }

    /// <summary>Turn `collect:` into a collection pass. Each source records the node it came from, that node's
    /// worktree and the pattern to match.</summary>
    private static RunCommand.CollectArtifacts? Request(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        var sources = ImmutableArray.CreateBuilder<RunArtifactSource>();
        if (node.Get("collect") is YamlSequence collect)
        {
            foreach (var item in collect.Items)
            {
                // Items that are not mappings, or whose pattern is absent or blank, are skipped
                // without error.
                if (item.Value is not YamlMapping mapping
                    || mapping.Get("pattern") is not YamlScalar pattern || pattern.IsAbsent || string.IsNullOrWhiteSpace(pattern.Value))
                {
                    continue;
                }
                // A missing or non-scalar `from` becomes an empty string.
                var from = (mapping.Get("from") as YamlScalar)?.Value?.Trim() ?? "";
                sources.Add(new RunArtifactSource(from, WorktreeOf(context, from), pattern.Value.Trim()));
            }
        }
        if (sources.Count == 0)
        {
            return null;
        }

        var execution = visit.Execution;
        // The command carries the execution's key and attempt, plus the `keepFor` text as given,
        // without parsing it.
        return new RunCommand.CollectArtifacts(context.KeyOf(execution), execution.Attempt, sources.ToImmutable(),
            node.GetText("keepFor"));
    }

    private static string? WorktreeOf(RunStepContext context, string nodeId)
    {
        var executions = context.Run.Executions;
        // The scan runs newest first, so with executions [build with agent A, build with agent B]
        // and from=build, B's worktree is used. Executions of that node with no agent are passed
        // over, and the result is null when none has one.
        for (var index = executions.Length - 1; index >= 0; index--)
        {
            if (string.Equals(executions[index].NodeId, nodeId, StringComparison.Ordinal))
            {
                var agent = executions[index].Agent;
                if (agent is not null)
                {
                    return agent.WorktreePath;
                }
            }
        }
        return null;
    }
}
