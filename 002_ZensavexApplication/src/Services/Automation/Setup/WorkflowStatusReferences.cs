using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// A place in a workflow that names an issue's status: an event filter, a
/// wait list, a transition target, a router switch.
/// </summary>
public sealed record WorkflowStatusReference(string NodeId, string Field, string Name);

/// <summary>
/// The status references in a workflow's graph, and those among them that
/// match no known status name.
/// </summary>
public static partial class WorkflowStatusReferences
{
    private static readonly ImmutableArray<string> WaitKeys = ["statuses", "orStatuses"];
    private static readonly ImmutableArray<string> TransitionKeys = ["to", "status", "statuses"];

    private const string StatusChanged = "jira.issue.statusChanged";
    private const string Transition = "jira.transitionIssue";

    /// <summary>
    /// The references in <paramref name="graph"/>: a statusChanged event filter
    /// on a trigger or wait node (its statuses and orStatuses), a transition
    /// action's to, status and statuses arguments, and a switch on a status
    /// another node of the same graph reports, whose case values are then names.
    /// </summary>
    public static ImmutableArray<WorkflowStatusReference> Of(WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var references = ImmutableArray.CreateBuilder<WorkflowStatusReference>();
        // Only ids of trigger or wait nodes that filter on statusChanged go in here; a switch
        // counts as naming statuses only when it reads one of these nodes.
        var deciders = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in graph.Nodes)
        {
            switch (node.Type)
            {
                case WorkflowNodeType.Trigger or WorkflowNodeType.Wait:
                    foreach (var source in StatusSourcesOf(node))
                    {
                        // Added once per filter found, which is harmless because the set ignores
                        // duplicates; a node whose event is not statusChanged is never added.
                        deciders.Add(node.Id);

                        foreach (var key in WaitKeys)
                            Add(references, node.Id, $"with.{key}", source.Get(key));
                    }

                    break;

                // The uses text is trimmed and compared exactly, so an action naming the
                // transition in another case is not read as a transition.
                case WorkflowNodeType.Action when string.Equals(node.GetText("uses")?.Trim(), Transition, StringComparison.Ordinal):
                    if (node.Get("with") is YamlMapping arguments)

                        foreach (var key in TransitionKeys)
                            Add(references, node.Id, $"with.{key}", arguments.Get(key));

                    break;
            }
        }

        // A switch whose value is the status output of a node that filters on
        // statuses compares that status against its cases' equals values,
        // which are then status names. A switch over any other expression is
        // left alone.
        foreach (var node in graph.Nodes.Where(n => n.Type == WorkflowNodeType.Switch))
        {
            var value = node.GetText("value");
            // Group 1 is the decider's node id, for example "w1" in "{{ nodes.w1.output.status
            // }}".
            if (value is null || OutputStatus().Match(value) is not { Success: true } subject || !deciders.Contains(subject.Groups[1].Value))
                continue;

            if (node.Get("cases") is not YamlSequence cases)
                continue;

            // The index goes into the field, so each reference points at its own arm, such as
            // "cases[2].equals".
            for (var i = 0; i < cases.Items.Length; i++)
                if (cases.Items[i].Value is YamlMapping arm)
                    Add(references, node.Id, $"cases[{i}].equals", arm.Get("equals"));
        }

        return references.ToImmutable();
    }

    /// <summary>
    /// The distinct names of <paramref name="references"/> that match nothing in
    /// <paramref name="knownNames"/>, compared trimmed and ignoring case.
    /// </summary>
    public static ImmutableArray<string> Unknown(IEnumerable<WorkflowStatusReference> references, IEnumerable<string> knownNames)
    {
        ArgumentNullException.ThrowIfNull(references);
        ArgumentNullException.ThrowIfNull(knownNames);

        // Known names are trimmed here, and reference names were already trimmed in AddName, so "
        // Done " and "done" match.
        var known = knownNames.Select(n => n.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Distinct ignores case, so "Done" and "DONE" give one entry: whichever comes first in
        // references.
        return [..references
            .Select(r => r.Name)
            .Where(n => !known.Contains(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// The status filters of a node: its own `with` when its event is
    /// statusChanged, and the `with` of each statusChanged entry in a list of
    /// events.
    /// </summary>
    private static IEnumerable<YamlMapping> StatusSourcesOf(WorkflowNode node)
    {
        // A single event text and a list of events are handled in turn; the first check is skipped
        // when event is a list, because GetText then yields no text.
        if (node.GetText("event")?.Trim() == StatusChanged && node.Get("with") is YamlMapping filter)
            yield return filter;

        if (node.Get("event") is not YamlSequence events)
            yield break;

        foreach (var entry in events.Items)
        {
            // A list entry counts only when it is a mapping whose event scalar, once trimmed, is
            // exactly statusChanged.
            if (entry.Value is not YamlMapping mapping || mapping.Get("event") is not YamlScalar kind || !string.Equals(kind.Value.Trim(), StatusChanged, StringComparison.Ordinal))
                continue;

            if (mapping.Get("with") is YamlMapping inner)
                yield return inner;
        }
    }

    private static void Add(ImmutableArray<WorkflowStatusReference>.Builder references, string nodeId, string field, YamlNode? value)
    {
        // A mapping or any other node adds nothing; within a sequence only scalar items count, so
        // nested lists are skipped.
        switch (value)
        {
            case YamlScalar scalar:
                AddName(references, nodeId, field, scalar);
                break;

            case YamlSequence sequence:
                foreach (var item in sequence.Items)
                    if (item.Value is YamlScalar entry)
                        AddName(references, nodeId, field, entry);
                break;
        }
    }

    private static void AddName(ImmutableArray<WorkflowStatusReference>.Builder references, string nodeId, string field, YamlScalar scalar)
    {
        if (scalar.IsAbsent)
            return;

        var name = scalar.Value.Trim();

        // Not names: empty, still a template, a status id (ASCII digits only),
        // or a category filter.
        if (name.Length == 0 || name.Contains("{{", StringComparison.Ordinal) || name.All(char.IsAsciiDigit) || name.StartsWith(IssueStatusVocabulary.CategoryPrefix, StringComparison.OrdinalIgnoreCase))
            return;

        references.Add(new WorkflowStatusReference(nodeId, field, name));
    }

    /// <summary>
    /// A switch reads a decider when its value is that decider's status output,
    /// referenced whole. A longer expression does not match.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:\{\{\s*)?nodes\.([A-Za-z][A-Za-z0-9_]*)\.output\.status\s*(?:\}\}\s*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex OutputStatus();
}
