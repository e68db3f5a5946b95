using System.Collections.Immutable;
using Zensavex.Application.Services.Automation.Authoring;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>The real values a template question's paths are applied to (Economy 14.2c, Agent 8): repositories and
/// statuses come from the CHOSEN connection, issue prefixes from SettingsV2, the timezone from settings.</summary>
public sealed record SetupTemplateContext(IReadOnlyList<string> Repositories, string JiraConnection, IReadOnlyList<string> IssuePrefixes, string? TimeZone, IReadOnlyList<string> Statuses);

/// <summary>One template question, ready for the wizard: its wire tokens AND how its Text argument is parsed in its
/// own answer shape (Single-of-Text for choose ...*one, Multiple-of-Text for choose ...**) plus the two
/// parameter consequences the render pass needs (Agent 8, operator-directed 3.7).</summary>
public sealed record SetupTemplateQuestion(string Id, string Text, ImmutableArray<SetupOption> Options, bool Multi, bool AllowFreeText)
{
    /// <summary>Parses this question's answer to its Text argument. A tag the context does not know reads back as
    /// itself, exactly as preview does: unmatched, never a crash.</summary>
    internal Func<string, string> Parse { get; init; }

    /// <summary>The question to DISPLAY: normal (it is being asked), tagged <c>template</c>.</summary>
    public SetupQuestion ToQuestion() => new(Id, Text, Options, Multi, AllowFreeText, Origin: "template");
}
