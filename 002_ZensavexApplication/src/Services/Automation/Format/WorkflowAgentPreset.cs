namespace Zensavex.Application.Services.Automation.Format;

using System.Collections.Immutable;

/// <summary>The built-in agent starter nodes of the Agents palette.</summary>
/// <param name="Id">Stable preset identifier.</param>
/// <param name="Label">The display label on the palette chiclet.</param>
/// <param name="Description">A one-line summary shown in the palette.</param>
/// <param name="Harness">Default harness: claude or codex.</param>
/// <param name="Permissions">Default permission mode: readOnly or development.</param>
/// <param name="Effort">Default effort.</param>
/// <param name="Skills">Skill names the node loads from shared memory.</param>
/// <param name="Instructions">The default task prompt for the node's instructions.</param>
/// <param name="Output">The node's declared structured output.</param>
public sealed record WorkflowAgentPreset(
    string Id,
    string Label,
    string Description,
    string Harness,
    string Permissions,
    string Effort,
    ImmutableArray<string> Skills,
    string Instructions,
    ImmutableArray<WorkflowOutputField> Output);

/// <summary>The built-in agent starter catalogue and the Custom palette entry.</summary>
public static class WorkflowAgentPresets
{
    /// <summary>The default Custom starter instructions.</summary>
    public const string CustomInstructions =
        "Describe the task. Reference inputs with {{ \"{{\" }}trigger.…}} or {{ \"{{\" }}nodes.<id>.output.<field>}}.";

    private const string Claude = "claude";
    private const string Codex = "codex";
    private const string ReadOnly = "readOnly";
    private const string Development = "development";
    private const string Hard = "high";

    private static readonly ImmutableArray<string> Conventions = ["dotnet-conventions"];
    private static readonly ImmutableArray<string> ConventionsAndMigrations = ["dotnet-conventions", "ef-migrations"];

    /// <summary>The built-in agent starters, in palette order.</summary>
    public static ImmutableArray<WorkflowAgentPreset> All { get; } =
    [
        new(
            "analyze-requirements",
            "Analyze Requirements",
            "Reads the issue and code, lists unknowns",
            Claude,
            ReadOnly,
            Hard,
            Conventions,
            "Read {{trigger.issue.key}} “{{trigger.issue.summary}}” and the code in {{target.project}}.\n"
            + "List what is unclear before anyone writes code. Search shared memory for project conventions.",
            [
                new("summary", "markdown", false),
                new("questions", "string[]", false),
                new("needsClarification", "boolean", false),
            ]),
        new(
            "estimate",
            "Estimate",
            "T-shirt size, risks, confidence",
            Codex,
            ReadOnly,
            Hard,
            Conventions,
            "Estimate {{trigger.issue.key}} using {{nodes.A1.output.summary}}. Return a T-shirt size, hours range, "
            + "risks and your confidence.",
            [
                new("size", "enum(S|M|L|XL)", false),
                new("hours", "string", false),
                new("confidence", "number", false),
                new("risks", "string[]", true),
            ]),
        new(
            "plan",
            "Plan",
            "Step-by-step implementation plan",
            Claude,
            ReadOnly,
            Hard,
            Conventions,
            "Write an implementation plan for {{trigger.issue.key}}.\n"
            + "Use {{nodes.A1.output.summary}} and the reviewer feedback {{nodes.A4.output.findings}} if present. Do not edit files.",
            [
                new("plan", "markdown", false),
                new("files", "string[]", false),
                new("risk", "enum(low|med|high)", true),
            ]),
        new(
            "review-plan",
            "Review Plan",
            "Critiques a plan, returns verdict",
            Codex,
            ReadOnly,
            Hard,
            Conventions,
            "Review {{nodes.A3.output.plan}} against the issue and the codebase. Return verdict approved | changes and "
            + "concrete findings.",
            [
                new("verdict", "enum(approved|changes)", false),
                new("findings", "object[]", false),
            ]),
        new(
            "implement-fix",
            "Implement / Fix",
            "Edits code in a worktree, runs tests",
            Claude,
            Development,
            Hard,
            ConventionsAndMigrations,
            "Implement {{nodes.A3.output.plan}} in the run worktree. Keep commits small; run the affected tests. "
            + "Address {{nodes.A6.output.findings}} if present.",
            [
                new("commits", "string[]", false),
                new("testsRun", "string[]", false),
                new("notes", "markdown", true),
            ]),
        new(
            "review-changes",
            "Review Changes",
            "Reviews a diff, returns findings",
            Codex,
            ReadOnly,
            Hard,
            Conventions,
            "Review the diff on {{run.branch}} against {{nodes.A3.output.plan}}. Return verdict clean | changes and "
            + "findings with file:line.",
            [
                new("verdict", "enum(clean|changes)", false),
                new("findings", "object[]", false),
            ]),
        new(
            "verify-behavior",
            "Verify Behavior",
            "Drives the app, captures screenshots",
            Claude,
            Development,
            Hard,
            Conventions,
            "On {{nodes.X2.output.url}}, reproduce the scenario from {{trigger.issue.key}} and capture before/after screenshots.",
            [
                new("screenshots", "file[]", false),
                new("steps", "string[]", false),
                new("ok", "boolean", false),
            ]),
        new(
            "review-evidence",
            "Review Evidence",
            "Checks evidence against acceptance criteria",
            Codex,
            ReadOnly,
            Hard,
            Conventions,
            "Check {{nodes.R1.output.files}} against the acceptance criteria in {{trigger.issue.description}}. "
            + "Return pass | rejected with reasons.",
            [
                new("verdict", "enum(pass|rejected)", false),
                new("reasons", "string[]", true),
            ]),
        new(
            "draft-reply",
            "Draft Reply",
            "Drafts a message in your tone",
            Claude,
            ReadOnly,
            Hard,
            ["tone-of-voice"],
            "Draft a reply to {{trigger.message.from}} in the same language and tone. Use memory for context about the "
            + "person. Never promise dates.",
            [
                new("draft", "string", false),
                new("language", "string", true),
            ]),
        new(
            "prepare-standup-digest",
            "Prepare Standup Digest",
            "Done / next / blockers / questions",
            Claude,
            ReadOnly,
            Hard,
            Conventions,
            "From {{nodes.X1.output}}, {{nodes.X2.output}} and {{nodes.X3.output}} for {{vars.window}}, write "
            + "Done / Next / Blockers / Questions. Max 6 bullets.",
            [
                new("done", "string[]", false),
                new("next", "string[]", false),
                new("blockers", "string[]", false),
                new("questions", "string[]", true),
            ])
    ];

    /// <summary>The generic Custom palette entry's declared output.</summary>
    public static ImmutableArray<WorkflowOutputField> CustomOutput { get; } = [new("result", "markdown", false)];

    private static readonly ImmutableDictionary<string, WorkflowAgentPreset> ById =
        All.ToImmutableDictionary(p => p.Id, StringComparer.Ordinal);

    /// <summary>Resolves a preset by its Id.</summary>
    public static WorkflowAgentPreset? Find(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return ById.GetValueOrDefault(id);
    }
}
