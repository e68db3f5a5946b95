using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Setup;

/// <param name="Fields">Top-level changed keys for a document, a node's authored fields for a node, none otherwise.</param>
public sealed record WorkflowProposalChange(
    WorkflowProposalChangeKind Kind,
    string? NodeId,
    string? NodeName,
    ImmutableArray<string> Fields)
{
    /// <summary>
    /// A default ImmutableArray passed to the constructor becomes empty, so Fields can always be
    /// enumerated.
    /// </summary>
    private readonly ImmutableArray<string> fields = RunCollections.OrEmpty(Fields);

    public ImmutableArray<string> Fields
    {
        get => fields;
        // The init accessor normalises values set through `with` expressions the same way.
        init => fields = RunCollections.OrEmpty(value);
    }
}

/// <summary>
/// What the latest candidate changed relative to the saved version, by value:
/// comments, quotes, ordering and string styles do not count as changes, nor does
/// layout, which lives outside the YAML and has its own bookkeeping.
/// </summary>
public static class WorkflowProposalDiff
{
    /// <param name="before">The saved document; <c>null</c> for a candidate of a draft.</param>
    /// <param name="after">The normalized candidate.</param>
    public static ImmutableArray<WorkflowProposalChange> Between(WorkflowDocument? before, WorkflowDocument after)
    {
        ArgumentNullException.ThrowIfNull(after);
        ImmutableArray<WorkflowProposalChange>.Builder changes = ImmutableArray.CreateBuilder<WorkflowProposalChange>();
        YamlMapping root = after.Tree.Root;
        YamlMapping? oldRoot = before?.Tree.Root;

        // Without a saved version, oldRoot is null, so every key present in the candidate counts
        // as differing. The guard below keeps such a draft from reporting a document change.
        ImmutableArray<string> documentFields = [.. DocumentKeys.Where(key => !SameValue(oldRoot?.Get(key), root.Get(key)))];
        if (before is not null && !documentFields.IsEmpty)
        {
            changes.Add(new WorkflowProposalChange(WorkflowProposalChangeKind.Changed, NodeId: null, NodeName: null, documentFields));
        }

        foreach (WorkflowNode node in after.Graph.Nodes)
        {
            // Nodes are matched only by id. A renamed id shows up as one removal plus one
            // addition.
            WorkflowNode? old = before?.Graph.FindNode(node.Id);
            if (old is null)
            {
                changes.Add(new WorkflowProposalChange(WorkflowProposalChangeKind.Added, node.Id, node.Name, []));
                continue;
            }

            // Keys from both sides are merged, so a key dropped from the node is reported as
            // changed just like one that was added.
            ImmutableArray<string> fields = [.. old.Mapping.Entries.Select(entry => entry.Key.Value)
                .Concat(node.Mapping.Entries.Select(entry => entry.Key.Value))
                .Distinct(StringComparer.Ordinal)
                .Where(key => !SameValue(old.Mapping.Get(key), node.Mapping.Get(key)))];
            if (!fields.IsEmpty)
            {
                // If the candidate node has no name, the saved name is used so the chat line still
                // shows one.
                changes.Add(new WorkflowProposalChange(WorkflowProposalChangeKind.Changed, node.Id, node.Name ?? old.Name, fields));
            }
        }

        // For a draft nothing exists to be removed, so removals are computed only against a saved
        // version.
        if (before is not null)
        {
            foreach (WorkflowNode removed in before.Graph.Nodes.Where(n => after.Graph.FindNode(n.Id) is null))
            {
                changes.Add(new WorkflowProposalChange(WorkflowProposalChangeKind.Removed, removed.Id, removed.Name, []));
            }
        }

        return changes.ToImmutable();
    }

    /// <summary>The nodes the designer highlights on the canvas: the changed ones that survive in the candidate.</summary>
    public static ImmutableHashSet<string> TouchedNodes(ImmutableArray<WorkflowProposalChange> changes)
    {
        // Document-level changes (null NodeId) and removed nodes are excluded, since neither has a
        // node on the candidate canvas.
        return [.. changes
            .Where(c => c.NodeId is not null && c.Kind != WorkflowProposalChangeKind.Removed)
            .Select(c => c.NodeId!)];
    }

    /// <summary>One line per change for the designer chat: what the agent changed.</summary>
    public static ImmutableArray<string> Describe(ImmutableArray<WorkflowProposalChange> changes)
    {
        // A null NodeId means a document-level change, which lists the changed top-level keys
        // instead of a node label.
        return [.. changes.Select(change => (change?.NodeId, change?.Kind) switch
        {
            (null, _) => "Changed the workflow · " + string.Join(", ", change!.Fields),
            (_, WorkflowProposalChangeKind.Added) => $"Added {Label(change!)}",
            (_, WorkflowProposalChangeKind.Removed) => $"Removed {Label(change!)}",
            _ => $"Changed {Label(change!)} · " + string.Join(", ", change!.Fields),
        })];
    }

    private static string Label(WorkflowProposalChange change)
    {
        // Falls back to the id alone when the name is blank.
        return string.IsNullOrWhiteSpace(change.NodeName) ? change.NodeId! : $"{change.NodeId} · {change.NodeName}";
    }

    private static bool SameValue(YamlNode? left, YamlNode? right)
    {
        // Scalars are compared by ordinal value only, so differing quoting or string styles of the
        // same text count as equal.
        return left is null ? right is null : right is not null && left.ContentEquals(right, (a, b) => string.Equals(a.Value, b.Value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Only these top-level keys are compared. Nodes are diffed one by one above, and schemaVersion
    /// is not compared.
    /// </summary>
    private static readonly ImmutableArray<string> DocumentKeys = ["name", "description", "loops"];
}
