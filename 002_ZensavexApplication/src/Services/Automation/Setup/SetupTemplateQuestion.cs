/*
 * Holds a template setup question; ToQuestion turns it into a SetupQuestion marked "template".
 */
using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

public sealed record SetupTemplateQuestion(
    string Id,
    string Text,
    ImmutableArray<SetupOption> Options,
    bool Multi,
    bool AllowFreeText)
{
    /// <summary>
    /// Internal and optional; ToQuestion drops it.
    /// </summary>
    internal Func<string, string?>? Parse { get; init; }

    public SetupQuestion ToQuestion() =>
        new(Id, Text, Options, Multi, AllowFreeText, "template");
}
