/*
 * Exercises WorkflowEdits on the document WorkflowDocuments.Blank returns. Each edit returns a
 * result holding the new Document, an IsRefused flag with its Refusal text, and the id of the node
 * or edge it made. The next edit is always applied to the previous result's Document. The blank
 * document already holds a trigger node T1, which edits can attach to.
 */
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;

namespace Zensavex.Tests.Automation;

/// <summary>Canvas edits through WorkflowEdits, on the document a new workflow starts from.</summary>
public class WorkflowEditsTests
{
    [Fact]
    public void A_node_is_added_connected_and_removed()
    {
        var blank = WorkflowDocuments.Blank("Edits");

        // Passing after: "T1" places the agent and also adds the edge from T1 to it, so no
        // separate Connect is needed here.
        var added = WorkflowEdits.AddNode(blank, WorkflowNodeType.Agent, "Do it", after: "T1");
        Assert.False(added.IsRefused, added.Refusal);
        var agent = added.NodeId!;
        Assert.Contains(added.Document.Graph.Edges, e => e.From == "T1" && e.To == agent);

        // Without an after argument the end node stays unconnected until the Connect call below.
        var end = WorkflowEdits.AddNode(added.Document, WorkflowNodeType.End, "Finished");
        var connected = WorkflowEdits.Connect(end.Document, agent, end.NodeId!);
        Assert.False(connected.IsRefused, connected.Refusal);
        Assert.Equal((agent, end.NodeId), (connected.Edge!.From, connected.Edge.To));

        // Removal has to clear the node, every edge that touches it, and its entry in the graph's
        // layout.
        var removed = WorkflowEdits.RemoveNodes(connected.Document, [agent]);
        Assert.False(removed.IsRefused, removed.Refusal);
        Assert.Null(removed.Document.Graph.FindNode(agent));
        Assert.DoesNotContain(removed.Document.Graph.Edges, e => e.From == agent || e.To == agent);
        Assert.False(removed.Document.Graph.Layout.ContainsKey(agent));

        // What the edits leave is a file that reads back as the same nodes.
        var reread = WorkflowDocuments.Parse(WorkflowDocuments.Render(removed.Document)).Document!;
        Assert.Equal(removed.Document.Graph.Nodes.Select(n => n.Id), reread.Graph.Nodes.Select(n => n.Id));
    }

    [Fact]
    public void An_edit_on_a_node_that_is_not_there_is_refused()
    {
        var blank = WorkflowDocuments.Blank("Edits");

        var result = WorkflowEdits.Connect(blank, "T1", "X9");

        Assert.True(result.IsRefused);
        // A refused edit hands back the same document instance, unchanged, so a caller can keep
        // using it.
        Assert.Same(blank, result.Document);
    }
}
