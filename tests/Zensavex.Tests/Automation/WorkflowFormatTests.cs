/*
 * Checks that WorkflowDocuments.Parse and Render round-trip a workflow file. The sample holds a
 * trigger, an agent, a condition, an end node and a loop. It is parsed, rendered, parsed again,
 * and the two graphs are compared through Facts, a text summary of each. Rendering must also be
 * stable: the reread document renders to the same text again. Each built-in template must render
 * back to exactly its stored text, and a schema version above the supported one yields no document
 * at all.
 */
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation;

namespace Zensavex.Tests.Automation;

/// <summary>Reading a workflow file and writing it back (WorkflowDocuments.Parse / Render).</summary>
public class WorkflowFormatTests
{
    /// <summary>
    /// The sample writes the condition's else in its long form, with a label and a back flag, and
    /// puts a comment above A1. The round trip has to keep both.
    /// </summary>
    private const string Workflow = """
        schemaVersion: 1
        name: Nightly check
        description: Checks the build every night.

        nodes:
          T1:
            type: trigger
            name: Every night
            event: schedule
            with:
              at: "02:00"
            next: A1

          # The agent does the work.
          A1:
            type: agent
            name: "42"
            harness: claude
            permissions: readOnly
            worktree: scratch
            skills: [review, tests]
            instructions: "Check the build: {{trigger.at}}"
            output:
              ok: boolean
            strictOutput: true
            next: C1

          C1:
            type: condition
            name: Green?
            if: nodes.A1.output.ok
            then: E1
            else: {to: A1, label: Again, back: true}

          E1:
            type: end
            name: Done
            status: completed

        loops:
          L1:
            name: Retry
            members: [A1, C1]
            maxIterations: 3
            onLimit: ask

        """;

    [Fact]
    public void A_workflow_is_written_back_with_the_same_meaning()
    {
        var parsed = WorkflowDocuments.Parse(Workflow);
        Assert.NotNull(parsed.Document);
        // Only errors fail the test here; warnings may remain on the sample.
        Assert.DoesNotContain(parsed.Document!.Diagnostics, d => d.IsError);

        var written = WorkflowDocuments.Render(parsed.Document);
        var reread = WorkflowDocuments.Parse(written).Document;

        Assert.NotNull(reread);
        Assert.Equal(Facts(parsed.Document.Graph), Facts(reread!.Graph));
        // A quoted number stays text, a bare true stays a boolean, the comment stays with its node.
        Assert.Contains("name: \"42\"", written);
        Assert.Contains("strictOutput: true", written);
        Assert.Contains("# The agent does the work.", written);
        // The first render of the reread document must equal the earlier output, so one pass is
        // enough to reach the canonical text.
        Assert.Equal(written, WorkflowDocuments.Render(reread));
    }

    [Fact]
    public void The_built_in_templates_open_without_problems_and_are_canonical()
    {
        // One more template, found by its id constant, is appended to the All and Starters lists,
        // so it is checked as well.
        foreach (var template in WorkflowBuiltInTemplates.All.Concat(WorkflowBuiltInTemplates.Starters)
                     .Append(WorkflowBuiltInTemplates.Find(WorkflowBuiltInTemplates.JiraFullCycle)))
        {
            var text = WorkflowBuiltInTemplates.Text(template.Id);
            var document = WorkflowDocuments.Parse(text).Document;

            Assert.NotNull(document);
            // Templates must carry no diagnostics at all, not even warnings. Their stored text
            // must already be in rendered form.
            Assert.Empty(document!.Diagnostics);
            Assert.Equal(text, WorkflowDocuments.Render(document));
        }
    }

    [Fact]
    public void A_newer_schema_version_does_not_open()
    {
        // Only the version line changes, so the refusal comes from the version alone.
        var parsed = WorkflowDocuments.Parse(Workflow.Replace("schemaVersion: 1", "schemaVersion: 3"));

        Assert.Null(parsed.Document);
        Assert.True(parsed.IsNewerSchema);
    }

    /// <summary>What the file says: its name, nodes, transitions, loops and texts.</summary>
    private static string Facts(WorkflowGraph graph) => string.Join("\n",
        new[] { graph.SchemaVersion + " " + graph.Name + " " + graph.Description }
            .Concat(graph.Nodes.Select(n => $"node {n.Id} {n.Type} {n.GetText("name")}"))
            .Concat(graph.Edges.Select(e => $"edge {e.From}->{e.To} {e.ExitKey} {e.Label} back={e.IsBack}"))
            .Concat(graph.Loops.Select(l => $"loop {l.Id} {string.Join(",", l.Members)}"))
            .Concat(graph.TextFields.Select(t => $"text {t.NodeId} {t.Path} {t.Kind} {t.Value}")));
}
