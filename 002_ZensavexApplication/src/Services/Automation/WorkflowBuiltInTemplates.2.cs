using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation;

/// <summary>One template that ships in the application.</summary>
/// <param name="Id">The stable name a workflow records as its origin.</param>
/// <param name="Name">The name shown wherever templates are offered. Built-in templates bring theirs.</param>
/// <param name="Summary">What picking the template produces, in a line.</param>
public sealed record WorkflowBuiltInTemplate(string Id, string Name, string Summary);

/// <summary>
/// The templates the application ships. They are plain workflow documents kept as embedded
/// resources, not code.
/// </summary>
public static class WorkflowBuiltInTemplates
{
    /// <summary>A ticket assigned to you, worked to a merged PR and accepted by QA.</summary>
    public const string JiraFullCycle = "jira-full-cycle";

    /// <summary>Done / next / blockers before every standup, reviewed, then sent.</summary>
    public const string StandupDigest = "standup-digest";

    // The embedded name of a template; the rest of the name is the template's id.
    private const string ResourcePrefix = "Zensavex.Automation.Templates.";

    /// <summary>The templates, in the order the setup offers them.</summary>
    public static ImmutableArray<WorkflowBuiltInTemplate> All { get; } = ImmutableArray.Create(
        new WorkflowBuiltInTemplate(JiraFullCycle, "Jira ticket full cycle",
            "From a ticket assigned to you to a merged PR accepted by QA."),
        new WorkflowBuiltInTemplate(StandupDigest, "Standup digest",
            "Done / next / blockers before every standup, reviewed, then sent."));

    /// <summary>The template with that id, or null for an id that is not one of them.</summary>
    public static WorkflowBuiltInTemplate? Find(string id)
    {
        // Ordinal match, so ids are case-sensitive and must match exactly.
        return All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// The raw text of a built-in template, as it ships, with line endings normalized to LF.
    /// </summary>
    /// <param name="id">The template's id.</param>
    /// <exception cref="ArgumentException">The id is not a built-in template.</exception>
    public static string Text(string id)
    {
        // Checked against the list first so an unknown id fails as an argument error, before any
        // resource lookup.
        if (Find(id) is null)
        {
            throw new ArgumentException("That is not a built-in template.", nameof(id));
        }

        // The resource name is the prefix, the id and ".workflow.yaml"; a listed id with no such
        // resource is a build problem, so it throws InvalidOperationException.
        using var stream = typeof(WorkflowBuiltInTemplates).Assembly.GetManifestResourceStream(ResourcePrefix + id + ".workflow.yaml")
            ?? throw new InvalidOperationException("A built-in template is missing from the assembly.");
        // UTF-8 with no BOM emitted; the reader still detects a BOM at the start of the stream.
        using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false));
        // Normalized so the text compares and diffs the same whichever line endings the resource
        // was built with.
        return reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal);
    }
}
