using System.Text.Json;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.Tests.Automation.Setup;

/// <summary>
/// The setup assistant's side of one model turn that builds today: the reply object is read with
/// SetupModelContract.Parse, and the proposed workflow is checked the way a run checks a saved one
/// (WorkflowProposalValidator.Check), with RepairText the message a failed check sends back.
/// </summary>
public class SetupModelAnswerTests
{
    private const string ProposedWorkflow = """
        ```yaml
        name: Release notes
        description: Writes the release notes the history asks for again and again.
        nodes:
          T1:
            type: trigger
            name: Started by hand
            event: zensavex.manual
            next: A1
          A1:
            type: agent
            name: Write the release notes
            harness: claude
            permissions: readOnly
            worktree: scratch
            instructions: "Write release notes for {{trigger.task}}"
            output:
              summary: markdown
            next: E1
          E1:
            type: end
            name: Notes written
            status: completed
            result: nodes.A1.output.summary
        ```
        """;

    private static string Answer(string yaml) => JsonSerializer.Serialize(new
    {
        reply = "Here is a workflow for the release notes you ask for.",
        question = (object?)null,
        proposal = new
        {
            name = "Release notes",
            description = "Writes release notes.",
            yaml,
            changes = new[] { "A manual start and one agent step" },
            evidence = new[] { new { observation = "Asked for release notes in 12 sessions", exampleId = "e1", project = "p1", scope = "project" } },
            elements = Array.Empty<object>(),
            rules = (object?)null,
        },
        connection = (object?)null,
        next = "propose",
    });

    [Fact]
    public void AProposalTheModelAnswersIsReadAndChecksAsAWorkflow()
    {
        var answer = SetupModelContract.Parse(Answer(ProposedWorkflow));

        Assert.NotNull(answer);
        Assert.Equal(SetupModelContract.NextPropose, answer.Next);
        var proposal = Assert.IsType<SetupModelProposal>(answer.Proposal);
        Assert.Equal("project", Assert.Single(proposal.Evidence).Scope);

        var check = WorkflowProposalValidator.Check(proposal.Yaml);

        Assert.True(check.Accepted, string.Join("; ", check.Problems.Select(p => p.Message)));
        Assert.Empty(check.Problems);
        // The fence is gone and the text written back canonically carries the schema version.
        Assert.StartsWith("#", check.Text.TrimStart());
        Assert.Contains("schemaVersion:", check.Text);
        Assert.Equal(3, check.Document.Graph.Nodes.Count());
    }

    [Fact]
    public void AnAnswerThatCannotBeReadGivesNothingAndABrokenWorkflowComesBackWithTheRepairToSend()
    {
        Assert.Null(SetupModelContract.Parse("I would suggest a workflow that writes release notes."));
        Assert.Null(SetupModelContract.Parse("[\"not\", \"an object\"]"));

        // A reply that is an object but whose workflow has no trigger and no end is refused, and
        // the repair paragraph names both problems for the next attempt.
        var answer = SetupModelContract.Parse(Answer("""
            name: Half a workflow
            nodes:
              A1:
                type: agent
                name: Write
                harness: claude
                instructions: "Write"
            """));
        var check = WorkflowProposalValidator.Check(answer!.Proposal!.Yaml);

        Assert.False(check.Accepted);
        var repair = WorkflowProposalValidator.RepairText(check.Problems);
        Assert.StartsWith("Zensavex did not accept the YAML.", repair);
        Assert.Contains("The workflow has no trigger.", repair);
        Assert.Contains("The workflow has no end node.", repair);
    }
}
