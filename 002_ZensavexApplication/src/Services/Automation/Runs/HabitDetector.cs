using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Turns a habitual answer into a suggestion to make it the node's default,
/// so the question stops being asked.
///
/// Pure arithmetic: no LLM, no embeddings, no tunable thresholds. Three
/// identical plain answers in a row make a habit.
///
/// <b>The graph below is absorbed, not redirected.</b> Once the answer is a
/// default, the branch the question no longer takes becomes unreachable. A
/// suggestion that removed only the question would leave dead nodes with no
/// in-edges behind, so making the answer a default is a small refactor of the
/// graph around it, and this class is where that refactor is decided.
/// </summary>
public static partial class HabitDetector
{
    /// <summary>How many identical answers in a row make a habit.</summary>
    public const int Threshold = 3;

    /// <summary>The accepted option's id — which is its label.</summary>
    public const string Accept = "Make default";

    /// <summary>How an offer is refused.</summary>
    public const string Dismiss = "Keep asking";

    /// <summary>
    /// The prefix of a suggestion's follow-up question context; the node's id
    /// follows it.
    /// </summary>
    public const string ContextPrefix = "habit:";

    /// <summary>The node's id out of a follow-up's context, else null.</summary>
    public static string HabitIdOf(RunQuestion question)
    {
        ArgumentNullException.ThrowIfNull(question);
        return question.Kind == "habit" && question.Context is { } c
            && c.StartsWith(ContextPrefix, StringComparison.Ordinal)
            ? c[ContextPrefix.Length..]
            : null;
    }

    /// <summary>
    /// The suggestions a run's decisions have earned, if any. Answers in order
    /// per node; only a streak of at least <see cref="Threshold"/> is a habit.
    /// Only answers the user gave themselves count: Zensavex-decided ones are not
    /// the user's intent.
    /// </summary>
    public static ImmutableArray<HabitSuggestion> Detect(
        WorkflowGraph graph, IEnumerable<RunDecision> decisions)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(decisions);

        var found = ImmutableArray.CreateBuilder<HabitSuggestion>();
        foreach (var byNode in decisions.GroupBy(d => d.NodeId, StringComparer.Ordinal))
        {
            if (graph.FindNode(byNode.Key) is not { Type: WorkflowNodeType.Human } node)
                continue;

            // Ties on time are broken by id with ordinal comparison, so the same decisions always
            // give the same last answer and the same streak whatever order they arrive in.
            var ordered = byNode.OrderBy(d => d.At).ThenBy(d => d.Id, StringComparer.Ordinal).ToList();
            var last = ordered[^1];
            // Free text beyond the answer's own words is the user asking for
            // something out of band, not a habit.
            if (last.Answer is not RunMap answer || !IsPlain(last, answer) || ByZensavex(last))
                continue;

            var count = 0;
            for (var i = ordered.Count - 1; i >= 0; i--)
            {
                // The streak is counted backwards from the newest answer and stops at the first
                // one that differs, carries extra free text or was decided by Zensavex. For answers
                // A, B, B, B that makes a count of three, while B, B, A, B counts one.
                if (!ordered[i].Answer.Equals(answer) || !IsPlain(ordered[i], answer) || ByZensavex(ordered[i]))
                    break;
                count++;
            }

            if (count >= Threshold && For(graph, node.Id, answer, count, last.ExecId) is { } s)
                found.Add(s);
        }
        return found.ToImmutable();
    }

    /// <summary>
    /// The refactor an answer implies, or null when the graph has no such answer
    /// (unknown node, not a human node, no branch the answer leads to, a target
    /// that is missing, an end, a back or failure edge, or no edge into the
    /// question that can carry the default).
    /// </summary>
    public static HabitSuggestion For(
        WorkflowGraph graph, string nodeId, RunMap answer, int count = Threshold, string execId = "")
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(answer);

        // A target that is an end, or a back or failure edge, yields no suggestion: skipping
        // straight to it would make the question's default end the run, repeat a loop or treat
        // failure as the normal path.
        if (graph.FindNode(nodeId) is not { Type: WorkflowNodeType.Human } node
            || RouteOf(graph, node, answer) is not { } route
            || graph.FindNode(route.Edge.To) is not { } target
            || target.Type == WorkflowNodeType.End
            || route.Edge.IsBack
            || route.Edge.IsFailure)
            return null;

        // Every forward edge that reaches the question — entries included, an
        // entry is an edge and a node can have several — now names the default.
        var edits = ImmutableArray.CreateBuilder<HabitEdit>();
        foreach (var into in graph.EdgesTo(node.Id))
        {
            // Back edges are skipped, so an edge that loops back into the question never carries
            // the default; only forward arrivals are rewritten.
            if (into.IsBack || graph.FindNode(into.From) is not { } from)
                continue;
            if (Relative(from, into.ToPath) is { } field)
                edits.Add(new HabitEdit(from.Id, field, target.Id));
        }
        if (edits.Count == 0)
            return null;

        // A reference written outside the question (another node's body)
        // would lose its answer once the ask is gone, so that reference has
        // to carry it.
        var whole = WholeReference(node.Id);
        foreach (var other in graph.Nodes)
        {
            if (string.Equals(other.Id, node.Id, StringComparison.Ordinal))
                continue;
            foreach (var entry in other.Mapping.Entries)
            {
                if (entry.Value is not YamlScalar { IsAbsent: false } scalar
                    || whole.Match(scalar.Value.Trim()) is not { Success: true } match)
                    continue;

                var key = match.Groups["key"].Value;
                // The routing key itself is never written into another node's body, because the
                // branch it selected is now fixed by the rewired edges.
                if (string.Equals(key, route.Key, StringComparison.Ordinal))
                    continue;
                string text;
                // A reference with a non-empty answer gets that literal text. A non-null value
                // that renders as empty text is left untouched. A null value keeps the reference's
                // "??" fallback as a template, or clears the field when there is none.
                if (answer[key].AsText() is { Length: > 0 } value)
                    text = value;
                else if (!answer[key].IsNull)
                    continue;
                else
                    text = match.Groups["fallback"].Value.Trim() is { Length: > 0 } sub ? "{{" + sub + "}}" : null;
                edits.Add(new HabitEdit(other.Id, YamlPath.Of(entry.Key.Value), text));
            }
        }

        return new HabitSuggestion(
            IdOf(node.Id, answer), node.Id, answer, count, route.Option, target.Id, execId, edits.ToImmutable());
    }

    /// <summary>
    /// Make the suggestion real, as one edit of the whole document: the
    /// default at the question, then the nodes that became unreachable, then
    /// the loops no longer closed by a back edge.
    ///
    /// The whole document must still validate without errors — or nothing is
    /// applied and the reason is the one the caller shows.
    /// </summary>
    public static WorkflowEditResult Apply(WorkflowDocument document, string nodeId, RunValue answer)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(answer);

        // The suggestion is rebuilt against the current document rather than taken from when it
        // was offered, because the workflow may have changed since the offer.
        if (answer is not RunMap map || For(document.Graph, nodeId, map) is not { } suggestion)
            return new WorkflowEditResult(document, $"“{nodeId}” can no longer skip its question with that answer.");

        var result = new WorkflowEditResult(document);
        foreach (var edit in suggestion.Edits)
        {
            result = WorkflowEdits.SetField(result.Document, edit.NodeId, edit.Field,
                edit.Value is { } text ? YamlScalar.String(text) : null);
            // Each refusal returns the untouched input document, so a failure at any step leaves
            // nothing half-applied.
            if (result.IsRefused)
                return new WorkflowEditResult(document, result.Refusal);
        }

        // Only nodes this edit cut off are removed; a node no start reached before the edit is
        // left alone, so the refactor never deletes what the user already had dangling.
        var collapsed = Unreachable(result.Document.Graph).Except(Unreachable(document.Graph), StringComparer.Ordinal).ToList();
        if (collapsed.Count > 0)
        {
            result = WorkflowEdits.RemoveNodes(result.Document, collapsed);
            if (result.IsRefused)
                return new WorkflowEditResult(document, result.Refusal);
        }

        // The loop ids are materialised first, and every pass checks against the current document,
        // because removing a loop changes the graph being read.
        foreach (var loop in result.Document.Graph.Loops
                     .Where(l => !ClosesBack(result.Document.Graph, l)).Select(l => l.Id).ToList())
        {
            result = WorkflowEdits.RemoveLoop(result.Document, loop);
            if (result.IsRefused)
                return new WorkflowEditResult(document, result.Refusal);
        }

        // Any error in the final document cancels the whole change, even when every single edit
        // was accepted.
        if (result.Document.Diagnostics.FirstOrDefault(d => d.IsError) is { } error)
            return new WorkflowEditResult(document, "Making it the default would break the workflow: " + error.Message);

        return result;
    }

    private static bool ClosesBack(WorkflowGraph graph, WorkflowLoop loop)
        => graph.Edges.Any(e => e.IsBack
            && loop.Members.Contains(e.From, StringComparer.Ordinal)
            && loop.Members.Contains(e.To, StringComparer.Ordinal));

    /// <summary>
    /// The nodes no start reaches, as an id set, so which ones an edit cut
    /// off is an assertion rather than a belief.
    /// </summary>
    private static HashSet<string> Unreachable(WorkflowGraph graph)
    {
        var reached = new HashSet<string>(StringComparer.Ordinal);
        // Every node whose spec starts a run is a root. A node reached twice is skipped on the
        // second pop, so cycles end the walk.
        var stack = new Stack<string>(graph.Nodes.Where(n => n.Spec?.StartsRun == true).Select(n => n.Id));
        while (stack.Count > 0)
        {
            var at = stack.Pop();
            if (!reached.Add(at))
                continue;
            foreach (var edge in graph.EdgesFrom(at))
                stack.Push(edge.To);
        }
        return graph.Nodes.Select(n => n.Id).Where(id => !reached.Contains(id)).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The answer's identity: the node and a hash of the value, so the
    /// follow-up can name which habit it resolves. Stable across runs,
    /// unlike a run's own ids.
    /// </summary>
    public static string IdOf(string nodeId, RunValue answer)
    {
        ArgumentNullException.ThrowIfNull(nodeId);
        ArgumentNullException.ThrowIfNull(answer);
        // Only ten hex characters of the SHA-256 are kept, which is enough to tell one node's
        // answers apart in a follow-up id. The id depends only on the node and the answer's JSON,
        // so the same answer gives the same id in every run.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(answer.ToJson()));
        return $"{nodeId}-{Convert.ToHexStringLower(hash)[..10]}";
    }

    /// <summary>
    /// The follow-up's prose question, in English or Russian — the sentence
    /// that names what the answer skips. The only variable facts in it are the
    /// node's title and its skip target's.
    /// </summary>
    public static string QuestionText(HabitSuggestion suggestion, WorkflowGraph graph, bool russian)
    {
        ArgumentNullException.ThrowIfNull(suggestion);
        ArgumentNullException.ThrowIfNull(graph);

        var stage = graph.FindNode(suggestion.NodeId) is { } here ? RunStepContext.StageName(here) : suggestion.NodeId;
        var skipped = graph.FindNode(suggestion.TargetNodeId) is { } there ? RunStepContext.StageName(there)
            : suggestion.TargetNodeId;

        // Entries equal to the option text or with empty text are left out, so the sentence names
        // only the extra values the default will carry.
        var rest = string.Join(", ", suggestion.Answer.Entries
            .Where(e => !string.Equals(e.Value.AsText(), suggestion.Option, StringComparison.Ordinal)
                        && e.Value.AsText() is { Length: > 0 })
            .Select(e => e.Key + ": " + e.Value.AsText()));

        // The invariant culture keeps the count in ASCII digits in both languages.
        var count = suggestion.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return russian
            ? $"Ты {count} раза подряд ответил «{suggestion.Option}» на «{stage}»"
              + (rest.Length == 0 ? "" : $" ({rest})")
              + $". Сделать это поведением по умолчанию? Тогда «{stage}» больше не будет спрашивать,"
              + $" и сценарий сразу перейдёт к «{skipped}»"
              + (rest.Length == 0 ? "." : $" с {rest}.")
            : $"You answered “{suggestion.Option}” to “{stage}” {count} times in a row"
              + (rest.Length == 0 ? "" : $" ({rest})")
              + $". Make it the default? “{stage}” will stop asking and the workflow will go"
              + $" straight to “{skipped}”"
              + (rest.Length == 0 ? "." : $" with {rest}.");
    }

    /// <summary>
    /// The branch of the question an answer is about, or null when it routes
    /// nothing for this node.
    /// </summary>
    private static Route RouteOf(WorkflowGraph graph, WorkflowNode node, RunMap answer)
    {
        // A node without a mode counts as an approval. A choice node with no routeBy gives an
        // empty key, so it routes nothing.
        var mode = node.GetText("mode") ?? "approval";
        var key = mode == "choice"
            ? node.GetText("routeBy") ?? ""
            : "decision";
        if (key.Length == 0 || answer[key].AsText() is not { Length: > 0 } option)
            return null;

        var forward = graph.EdgesFrom(node.Id).Where(e => !e.IsFailure).ToList();
        var edge = mode switch
        {
            "choice" => forward.FirstOrDefault(e =>
                e.CaseValue is { Key: "option" } c && string.Equals(c.Value, option, StringComparison.Ordinal)),
            "approval" => forward.FirstOrDefault(e =>
                e.Slot == (string.Equals(option, "reject", StringComparison.OrdinalIgnoreCase)
                    ? "reject" : "approve")),
            "review" => forward.FirstOrDefault(e =>
                e.Slot == (string.Equals(option, "discard", StringComparison.OrdinalIgnoreCase)
                    ? "discard" : "next")),
            _ => null,
        };
        return edge != null ? new Route(key, option, edge) : null;
    }

    private sealed record Route(string Key, string Option, WorkflowEdge Edge);

    // A Zensavex-decided answer is not the user's: counting it would tell the
    // user they habitually do something they never did.
    private static bool ByZensavex(RunDecision decision) => decision.By.StartsWith("zensavex:", StringComparison.Ordinal);

    private static bool IsPlain(RunDecision decision, RunMap answer)
    {
        if (string.IsNullOrWhiteSpace(decision.FreeText))
            return true;

        // Keys and answer values are matched ignoring case, so free text that only repeats the
        // answer, such as "Approve", still counts as plain.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in answer.Entries)
        {
            known.Add(key);
            if (value.AsText() is { Length: > 0 } text)
                known.Add(text);
        }
        return Words().Matches(decision.FreeText).Cast<Match>().All(m => known.Contains(m.Value));
    }

    /// <summary>
    /// The form of a path relative to a node, or null when the path does not
    /// lie below the node.
    /// </summary>
    private static YamlPath Relative(WorkflowNode node, YamlPath toPath)
    {
        var from = node.Path;
        // The path must lie strictly below the node; a path equal to the node's own, or outside
        // it, cannot name one of the node's fields.
        if (toPath.Depth <= from.Depth)
            return null;
        for (var i = 0; i < from.Depth; i++)
            if (!toPath[i].Equals(from[i]))
                return null;
        var built = YamlPath.Root;
        for (var i = from.Depth; i < toPath.Depth; i++)
            built = toPath[i].IsKey ? built.Append(toPath[i].Key) : built.Append(toPath[i].Index);
        return built;
    }

    /// <summary>
    /// A whole-value reference to one of the question's output keys —
    /// <c>{{ nodes.&lt;id&gt;.output.&lt;key&gt;[ ?? fallback ] }}</c>.
    /// </summary>
    private static Regex WholeReference(string nodeId) => new(
        @"^\{\{\s*nodes\." + Regex.Escape(nodeId) +
        @"\.output\.(?<key>[A-Za-z_]\w*)\s*(?:\?\?(?<fallback>[^{}]*))?\}\}$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    [GeneratedRegex(@"[\p{L}\p{N}_\-]+", RegexOptions.CultureInvariant)]
    private static partial Regex Words();
}
