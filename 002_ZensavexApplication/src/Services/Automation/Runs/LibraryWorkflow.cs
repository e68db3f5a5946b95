/*
 * Pairs a parsed workflow graph with its id, source text and content hash, and exposes its
 * run-starting nodes as triggers.
 */
using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Immutable graph plus its disk-rooted durable identity.
/// </summary>
public sealed record LibraryWorkflow(string Id, string Text, string Hash, WorkflowGraph Graph)
{
    /// <summary>
    /// Recomputed on every enumeration; nodes whose Spec is null never count as triggers.
    /// </summary>
    public IEnumerable<WorkflowTrigger> Triggers => Graph.Nodes
        .Where(n => n.Spec?.StartsRun == true)
        .Select(n => new WorkflowTrigger(this, n));
}

public sealed record WorkflowTrigger(LibraryWorkflow Workflow, WorkflowNode Node)
{
    /// <summary>
    /// A missing event text becomes an empty string, while a blank connection below becomes null.
    /// </summary>
    public string Event => Node.GetText("event")?.Trim() ?? "";
    public string? Connection
    {
        get
        {
            var value = Node.GetText("connection");
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
