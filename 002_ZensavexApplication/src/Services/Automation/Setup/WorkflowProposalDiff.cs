using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Describes, for the officer's chat turn, what a proposed workflow changes against the document
/// currently in the editor, and which nodes the turn touched.
/// </summary>
public static class WorkflowProposalDiff
{
	/// <summary>
	/// Only these top-level keys are compared; nodes are compared one by one below.
	/// </summary>
	private static readonly ImmutableArray<string> DocumentKeys = [ "name", "description", "loops" ];

	/// <summary>What the proposed document changes against the one currently in the editor; when there is no current document, the whole of the proposal is what will be drawn.</summary>
	public static ImmutableArray<WorkflowProposalChange> Between(WorkflowDocument? before, WorkflowDocument after)
	{
		ArgumentNullException.ThrowIfNull(after);
		ImmutableArray<WorkflowProposalChange>.Builder changes = ImmutableArray.CreateBuilder<WorkflowProposalChange>();
		Zensavex.Application.Services.Automation.Format.YamlMapping root = after.Tree.Root;
		Zensavex.Application.Services.Automation.Format.YamlMapping? oldRoot = before?.Tree.Root;
		// Document-level keys are compared against a missing old root too, but they are only
		// reported when there is a current document; without one, every key would count as
		// changed.
		ImmutableArray<string> documentFields = [.. DocumentKeys.Where(k => !SameValue(oldRoot?.Get(k), root.Get(k)))];
		if (before is not null && !documentFields.IsEmpty)
		{
			changes.Add(new WorkflowProposalChange(WorkflowProposalChangeKind.Changed, NodeId: null, NodeName: null, documentFields));
		}
		// Changes follow the order of the nodes in the proposal, with the document-level change
		// first when there is one.
		foreach (WorkflowNode node in after.Graph.Nodes)
		{
			WorkflowNode? old = before?.Graph.FindNode(node.Id);
			if (old is null)
			{
				changes.Add(new WorkflowProposalChange(WorkflowProposalChangeKind.Added, node.Id, node.Name, ImmutableArray<string>.Empty));
				continue;
			}
			// The keys of both versions are united, so a field that was removed or added shows up
			// as changed just like one whose value differs.
			ImmutableArray<string> fields = [.. old.Mapping.Entries.Select(e => e.Key.Value).Concat(node.Mapping.Entries.Select(e => e.Key.Value)).Distinct(StringComparer.Ordinal).Where(k => !SameValue(old.Mapping.Get(k), node.Mapping.Get(k)))];
			if (!fields.IsEmpty)
			{
				// The proposed name is used first, and the old one only when the proposal leaves
				// the node without a name.
				changes.Add(new WorkflowProposalChange(WorkflowProposalChangeKind.Changed, node.Id, node.Name ?? old.Name, fields));
			}
		}
		if (before is not null)
		{
			// Removed nodes come after every added and changed one, and only when there is a
			// current document to remove them from.
			foreach (WorkflowNode node in before.Graph.Nodes.Where(n => after.Graph.FindNode(n.Id) is null))
			{
				changes.Add(new WorkflowProposalChange(WorkflowProposalChangeKind.Removed, node.Id, node.Name, ImmutableArray<string>.Empty));
			}
		}
		return changes.ToImmutable();
	}

	/// <summary>The nodes a set of changes touches; removed nodes are left out.</summary>
	public static ImmutableHashSet<string> TouchedNodes(ImmutableArray<WorkflowProposalChange> changes) => [.. changes.Where(c => c.NodeId is not null && c.Kind != WorkflowProposalChangeKind.Removed).Select(c => c.NodeId!)];

	/// <summary>A short sentence per change.</summary>
	public static ImmutableArray<string> Describe(ImmutableArray<WorkflowProposalChange> changes) => [.. changes.Select(change => change is { NodeId: null }
		? $"Changed the workflow · {string.Join(", ", change.Fields)}"
		: change.Kind switch
		{
			WorkflowProposalChangeKind.Added => $"Added {Label(change)}",
			WorkflowProposalChangeKind.Removed => $"Removed {Label(change)}",
			_ => $"Changed {Label(change)} · {string.Join(", ", change.Fields)}",
		})];

	/// <summary>
	/// A node without a readable name is labelled by its id alone, for example "A2" instead of "A2
	/// · Review".
	/// </summary>
	private static string Label(WorkflowProposalChange change) => string.IsNullOrWhiteSpace(change.NodeName) ? change.NodeId! : $"{change.NodeId} · {change.NodeName}";

	private static bool SameValue(Zensavex.Application.Services.Automation.Format.YamlNode? left, Zensavex.Application.Services.Automation.Format.YamlNode? right)
	{
		if (left is null && right is null)
		{
			return true;
		}
		if (left is null || right is null)
		{
			return false;
		}
		// Values are equal when the trees have the same content and scalars compare ordinally, so
		// a change of case counts as a change.
		return left.ContentEquals(right, (a, b) => string.Equals(a.Value, b.Value, StringComparison.Ordinal));
	}
}

/// <summary>One thing a proposed change does to the workflow the editor is showing.</summary>
public sealed record WorkflowProposalChange(WorkflowProposalChangeKind Kind, string? NodeId, string? NodeName, ImmutableArray<string> Fields)
{
	/// <summary>The names of the changed fields; a default array is stored as an empty one.</summary>
	public ImmutableArray<string> Fields { get; init { field = RunCollections.OrEmpty(value); } } = RunCollections.OrEmpty(Fields);
}
