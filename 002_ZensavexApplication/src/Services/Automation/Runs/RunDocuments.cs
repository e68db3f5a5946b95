/*
 * Turns an AutomationRun into the bytes of a run file and back. Serialize writes UTF-8 JSON and
 * adds a newline. Parse sorts the bytes into Ok, Corrupt or NewerSchema in a fixed order: it
 * checks the schema number first, then deserializes, then asks Problem whether the run is whole,
 * and last compares the id with the one expected. Problem checks the run part by part and returns
 * the name of the first part that fails.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// How a run file looks on disk: one JSON document, ending in a newline, whose "schema" field
/// is its version.
/// </summary>
internal static class RunDocuments
{
    /// <summary>
    /// Nesting deeper than this limit makes JsonDocument.Parse throw a JsonException, which Parse
    /// reports as Corrupt.
    /// </summary>
    private static readonly JsonDocumentOptions ReadOptions = new() { MaxDepth = 1024 };

    public static byte[] Serialize(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);

        var body = JsonSerializer.SerializeToUtf8Bytes(run, RunJson.File);
        // The array is one byte longer than the body so the newline fits; a 10-byte body becomes
        // 11 bytes.
        var result = new byte[body.Length + 1];
        body.CopyTo(result, 0);
        result[^1] = (byte)'\n';
        return result;
    }

    public static (RunFileState State, AutomationRun? Run) Parse(
        ReadOnlyMemory<byte> content,
        string expectedId)
    {
        try
        {
            using var document = JsonDocument.Parse(content, ReadOptions);
            var root = document.RootElement;

            // The schema must be an integer property of a root object and at least 1. For example,
            // "schema": 1.5 fails TryGetInt32 and "schema": 0 fails the range check, so both give
            // Corrupt.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schemaValue)
                || schemaValue.ValueKind != JsonValueKind.Number
                || !schemaValue.TryGetInt32(out var schema)
                || schema < 1)
            {
                return (RunFileState.Corrupt, null);
            }

            // A schema above 1 is rejected before deserializing, so a file from a newer writer is
            // never judged against the current shape and called Corrupt.
            if (schema > 1)
                return (RunFileState.NewerSchema, null);

            var run = root.Deserialize<AutomationRun>(RunJson.File);
            // A run that deserializes but has a missing fact, or whose id differs from expectedId
            // by ordinal comparison, still counts as Corrupt.
            if (run is null || Problem(run) is not null
                || !string.Equals(run.Id, expectedId, StringComparison.Ordinal))
            {
                return (RunFileState.Corrupt, null);
            }

            return (RunFileState.Ok, run);
        }
        catch (RunJsonUnknownValueException)
        {
            // This exception is reported as NewerSchema rather than Corrupt.
            return (RunFileState.NewerSchema, null);
        }
        catch (Exception exception) when (exception is JsonException
            or NotSupportedException
            or InvalidOperationException
            or ArgumentException
            or FormatException
            or OverflowException)
        {
            return (RunFileState.Corrupt, null);
        }
    }

    /// <summary>
    /// What makes a run not a run: an invalid id, or a required fact that is missing.
    /// Returns the name of the first part that fails, or null when the run is whole.
    /// </summary>
    public static string? Problem(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);

        // The checks run in a fixed order and stop at the first failure, so a run with both a bad
        // id and missing tokens reports "id".
        if (!RunIds.IsValidRunId(run.Id))
            return "id";

        if (string.IsNullOrEmpty(run.WorkflowId) || run.WorkflowHash is null)
            return "workflow";

        if (run.Context is null
            || !All(run.Context.Worktrees, w => w.Repository is not null
                && w.Path is not null
                && w.Mode is not null))
        {
            return "context";
        }

        // Subject is optional and is checked only when it is present.
        if (run.Subject is { } subject && (subject.Kind is null || subject.Key is null))
            return "subject";

        if (!All(run.CorrelationKeys, k => k is not null)
            || !All(run.SeenEvents, k => k is not null))
        {
            return "keys";
        }

        if (!All(run.Tokens, t => t.Id is not null && t.NodeId is not null))
            return "tokens";

        if (!All(run.Executions, ExecutionIsWhole))
            return "executions";

        // Only the keys of LoopCounters are checked; the values are not.
        if (run.LoopCounters.Keys.Any(k => k is null))
            return "loopCounters";

        if (!All(run.Cycles, c => c.Reason is not null && c.StartNodeId is not null))
            return "cycles";

        if (!All(run.Decisions, d => d.Id is not null
            && d.ExecId is not null
            && d.NodeId is not null
            && d.By is not null)) return "decisions";

        if (!All(run.Questions, QuestionIsWhole))
            return "questions";

        if (!All(run.Expectations, x => x.Id is not null
            && x.ExecId is not null
            && x.NodeId is not null
            && x.Event is not null)) return "expectations";

        if (!LinksAreWhole(run.Links))
            return "links";

        if (!All(run.Effects, e => e.Key is not null && e.ExecId is not null && e.Kind is not null))
            return "effects";

        if (!All(run.PendingEvents, e => e.Id is not null
            && e.DedupeKey is not null
            && e.Source is not null)) return "pendingEvents";

        if (!All(run.Timers, t => t.Id is not null && t.Kind is not null))
            return "timers";

        return null;
    }

    /// <summary>
    /// An execution may have no Agent, but when one is present its harness, worktree path and token
    /// must all be set.
    /// </summary>
    private static bool ExecutionIsWhole(NodeExecution execution) =>
        execution.Id is not null
        && execution.NodeId is not null
        && (execution.Agent is null
            || (execution.Agent.Harness is not null
                && execution.Agent.WorktreePath is not null
                && execution.Agent.Token is not null))
        && All(execution.Steps, s => s.Id is not null
            && s.Title is not null
            && s.Kind is not null
            && s.Status is not null
            && s.AddedBy is not null);

    private static bool QuestionIsWhole(RunQuestion question) =>
        question.Id is not null
        && question.ExecId is not null
        && question.NodeId is not null
        && question.Kind is not null
        && question.Text is not null
        && All(question.Options, o => o is not null)
        && (question.Answer is null || (question.Answer.Source is not null && question.Answer.By is not null));

    private static bool LinksAreWhole(RunLinks links) =>
        (links.Ticket is null || links.Ticket.Key is not null)
        && All(links.PullRequests, p => p.Provider is not null
            && p.Repository is not null
            && p.Id is not null
            && p.Url is not null
            && p.State is not null)
        && All(links.Other, o => o.Kind is not null && o.Url is not null);

    /// <summary>
    /// An item must be non-null and also pass the given check, so a single null entry fails the
    /// whole collection. An empty collection passes.
    /// </summary>
    private static bool All<T>(ImmutableArray<T> items, Func<T, bool> isWhole) where T : class =>
        items.All(item => item is not null && isWhole(item));
}
